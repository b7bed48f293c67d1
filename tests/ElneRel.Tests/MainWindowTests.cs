using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ElneRel.Services;
using ElneRel.ViewModels;

namespace ElneRel.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void WindowOpensWithTheViewModelThatAppGivesIt()
    {
        var env = EnvironmentProfiles.Current;
        var window = new MainWindow { DataContext = new MainWindowViewModel(env.InstallerUrl, true, env.Insecure) };
        window.Show();

        Assert.NotNull(window.Icon);
        Assert.NotNull(window.FindControl<Grid>("MainGrid"));
        var banner = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == ".NET Runtime Required");
        Assert.True(banner.IsEffectivelyVisible);
    }
}
