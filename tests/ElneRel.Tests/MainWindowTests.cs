/*
 * Opens MainWindow in the headless platform with a view model built the way App builds it. The
 * tests check the window through the texts of its visible TextBlocks and through named controls.
 * The last test checks that PackageDisplayInfo compares by value and reads its revision from its
 * notes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ElneRel.Services;
using ElneRel.ViewModels;

namespace ElneRel.Tests;

public class MainWindowTests
{
    private static MainWindow OpenWindow(out MainWindowViewModel vm)
    {
        var env = EnvironmentProfiles.Current;
        vm = new MainWindowViewModel(env.InstallerUrl, true, env.Insecure);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Runs the queued dispatcher jobs so that layout and bindings have settled before anything
        // is read.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Text inside hidden parents is excluded, so only what a user could see is compared.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    [AvaloniaFact]
    public void WindowOpensWithTheViewModelThatAppGivesIt()
    {
        var window = OpenWindow(out _);

        Assert.NotNull(window.Icon);
        Assert.NotNull(window.FindControl<Grid>("MainGrid"));
        Assert.Contains(".NET Runtime Required", Texts(window));
    }

    [AvaloniaFact]
    public void WindowBindsToTheViewModelsMembers()
    {
        var window = OpenWindow(out var vm);

        vm.Status = "Status from the view model";
        // The Status change reaches the TextBlock through the dispatcher, so the queue is drained
        // again before reading.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Status from the view model", Texts(window));
        Assert.Contains("Demo", Texts(window));
        Assert.Contains(vm.DotNetStatus, Texts(window));
        Assert.True(window.FindControl<Expander>("LogExpander")!.IsExpanded);
        // The packages section starts hidden, even though it exists in the window.
        Assert.False(window.FindControl<Expander>("PackagesExpander")!.IsEffectivelyVisible);

        vm.BradaRens.Add(new PackageDisplayInfo { Id = "elvatia-release-meta", Version = "2.0.0", ReleaseNotes = """{"revision":"r42"}""" });
        vm.BradaRens.Add(new PackageDisplayInfo { Id = "elvatia-release-meta", Version = "1.0.0" });
        // The filter "2.0" is expected to leave only the 2.0.0 entry of the two added.
        vm.FilterText = "2.0";
        var list = window.GetLogicalDescendants().OfType<ListBox>().First();
        var entry = Assert.Single(list.Items);
        // The item template is built by hand for the single entry and given that entry as its
        // DataContext, so its texts can be read directly.
        var shown = list.ItemTemplate!.Build(entry)!;
        shown.DataContext = entry;
        Assert.Contains("elvatia-release-meta 2.0.0", Texts(shown));
        // The revision comes from the JSON in ReleaseNotes and is shown with a "Rev: " prefix.
        Assert.Contains("Rev: r42", Texts(shown));
    }

    [Fact]
    public void RevisionComesFromTheNotesTheEntryHolds()
    {
        PackageDisplayInfo Entry(string notes) => new() { Id = "elvatia-release-meta", Version = "2.0.0", ReleaseNotes = notes };
        var read = Entry("""{"revision":"r20"}""");

        Assert.Equal("r20", read.RevisionDisplay);
        // Two entries built from equal values compare equal, which means equality goes by value.
        Assert.Equal(Entry("""{"revision":"r20"}"""), read);
        // The copy made with new notes reports r21, so the revision follows the notes the copy
        // holds.
        Assert.Equal("r21", (read with { ReleaseNotes = """{"revision":"r21"}""" }).RevisionDisplay);
    }
}
