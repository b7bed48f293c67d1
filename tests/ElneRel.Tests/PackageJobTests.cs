/*
 * Drives MainWindowViewModel and ChocoService against the shared StandIns fixture, which provides
 * a local feed and a seeded Chocolatey folder. The view model searches asynchronously, so each
 * test polls Status or IsSearching before it asserts. The last test points ChocolateyInstall at
 * other seeded folders and puts the fixture's Root back at the end.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using ElneRel.Services;
using ElneRel.ViewModels;

namespace ElneRel.Tests;

[Collection("Stand-ins")]
public class PackageJobTests(StandIns standIns)
{
    /// <summary>
    /// Polls up to 300 times at 100 ms intervals, about 30 seconds in total. It then asserts once
    /// more, so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(done());
    }

    private static async Task<MainWindowViewModel> StartedViewModel()
    {
        // Nothing here starts a search, so the constructor is expected to start one. The helper
        // waits for either a "Found " status or "Search error".
        var vm = new MainWindowViewModel("", true, false);
        await Until(() => vm.Status.StartsWith("Found ") || vm.Status == "Search error");
        return vm;
    }

    /// <summary>
    /// Progress reports can come from the threads that read the process output, so Add is locked.
    /// </summary>
    private sealed class Lines : List<string>, IProgress<(string message, int? percent)>
    {
        public void Report((string message, int? percent) value)
        {
            lock (this) Add(value.message);
        }
    }

    [AvaloniaFact]
    public async Task StartUpSearchFillsTheListsFromTheFeed()
    {
        var vm = await StartedViewModel();

        // Three release-meta versions are seeded, but only 1.0.0 and 2.0.0 carry mode:demo, giving
        // 2 Bradarens. The other-software count of 2 is tool-a at its latest version 1.1.0 and
        // tool-b 3.0.0.
        Assert.Equal("Found 2 Bradaren(s), 2 other software", vm.Status);
        Assert.Equal(new[] { "elvatia-release-meta 2.0.0", "elvatia-release-meta 1.0.0" }, vm.BradaRens.Select(p => p.Display));
        Assert.Equal(new[] { "r20", "r10" }, vm.BradaRens.Select(p => p.RevisionDisplay));
        Assert.Equal(new[] { "tool-a 1.1.0", "tool-b 3.0.0" }, vm.OtherPackages.Select(p => p.Display));
    }

    [AvaloniaFact]
    public async Task ChangingTheBranchSearchesWithItsTags()
    {
        var vm = await StartedViewModel();

        vm.SelectedBranch = BranchConfiguration.Development;
        // Switching to the Installed tab during the search does not start its refresh.
        vm.SelectedTabIndex = 2;
        // The status changes as soon as the branch is set, before the search finishes.
        Assert.Equal("Searching packages...", vm.Status);
        await Until(() => !vm.IsSearching);

        // Only the one seeded package tagged branch:development remains.
        Assert.Equal(new[] { "elvatia-dev-meta 2.1.0-dev.3" }, vm.BradaRens.Select(p => p.Display));
        Assert.Contains("Switched to Development branch", vm.LogText);
    }

    [AvaloniaFact]
    public async Task InstalledPackageShowsInTheInstalledList()
    {
        var choco = new ChocoService();
        var lines = new Lines();

        // A successful install returns exit code 0. An unknown id returns a non-zero code.
        Assert.Equal(0, await choco.InstallPackageAsync("tool-b", lines, CancellationToken.None));
        Assert.Contains(lines, line => line.Contains("tool-b v3.0.0"));
        Assert.NotEqual(0, await choco.InstallPackageAsync("no-such-package", lines, CancellationToken.None));

        var vm = await StartedViewModel();
        vm.SelectedTabIndex = 2;
        await Until(() => !vm.IsSearching);
        // The failed install adds nothing, so tool-b is the only installed package listed.
        Assert.Equal(new[] { "tool-b 3.0.0" }, vm.InstalledPackages.Select(p => p.Display));
    }

    [AvaloniaFact]
    public async Task ClosedPortEndsInSearchErrorOnlyWhenNoOtherFeedAnswers()
    {
        // Port 0 makes the system pick a free port. Stopping the listener right away leaves a URL
        // on which nothing answers.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v3/index.json";
        listener.Stop();
        Environment.SetEnvironmentVariable("ChocolateyInstall", standIns.Seed("closed", closed));
        try
        {
            var vm = await StartedViewModel();

            Assert.Equal("Search error", vm.Status);
            Assert.Contains("Unable to load the service index", vm.LogText);

            // This folder lists the closed feed first and the working feed second. The search
            // still succeeds because one feed answers.
            Environment.SetEnvironmentVariable("ChocolateyInstall", standIns.Seed("closed-and-open", closed, standIns.FeedUrl));
            vm = await StartedViewModel();

            Assert.Equal("Found 2 Bradaren(s), 2 other software", vm.Status);
        }
        finally
        {
            // Restores the fixture's default folder so that later tests in the collection see the
            // working feed.
            Environment.SetEnvironmentVariable("ChocolateyInstall", standIns.Root);
        }
    }
}
