using System.Diagnostics;

namespace ElneRel.Tests;

[CollectionDefinition("Stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns>;

/// <summary>
/// Starts stubs/feed.py with a small feed of the tests' own and points ChocolateyInstall at a
/// Chocolatey folder seeded as stubs/start.sh seeds it.
/// </summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Read in the field initializer, before the constructor overwrites the variable.
    /// </summary>
    private readonly string? _savedRoot = Environment.GetEnvironmentVariable("ChocolateyInstall");
    private readonly string _work = Directory.CreateTempSubdirectory("elnerel-").FullName;
    private readonly Process _feed;

    public string Root { get; }

    public string FeedUrl { get; }

    public StandIns()
    {
        var feed = Directory.CreateDirectory(Path.Combine(_work, "feed")).FullName;
        // Tags shared by every release-branch metapackage. The mode tags added per version decide
        // which versions the tests expect to see.
        const string release = "elvatia-installer elvatia-metapackage branch:release";
        Nuspec(feed, "elvatia-release-meta", "1.0.0", $"{release} mode:demo", """{"revision": "r10"}""");
        Nuspec(feed, "elvatia-release-meta", "1.5.0", $"{release} mode:normal", "");
        Nuspec(feed, "elvatia-release-meta", "2.0.0", $"{release} mode:demo mode:normal", """{"revision": "r20"}""");
        Nuspec(feed, "elvatia-dev-meta", "2.1.0-dev.3", "elvatia-installer elvatia-metapackage branch:development mode:demo", "");
        Nuspec(feed, "tool-a", "1.0.0", "tools", "");
        Nuspec(feed, "tool-a", "1.1.0", "tools", "");
        Nuspec(feed, "tool-b", "3.0.0", "", "");

        // Standard output is redirected so that the next line can read the URL the script prints.
        // ReadLine blocks until that line arrives.
        _feed = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Stub("feed.py"), feed, "0" }, RedirectStandardOutput = true })!;
        FeedUrl = _feed.StandardOutput.ReadLine()!;
        Root = Seed("chocolatey", FeedUrl);
        Environment.SetEnvironmentVariable("ChocolateyInstall", Root);
        // Points the NuGet HTTP cache into the work folder, so cached responses are deleted with
        // it and cannot leak between runs.
        Environment.SetEnvironmentVariable("NUGET_HTTP_CACHE_PATH", Path.Combine(_work, "http-cache"));
    }

    /// <summary>
    /// A Chocolatey folder with the stand-in choco.exe, whose enabled sources are sourceUrls.
    /// </summary>
    public string Seed(string name, params string[] sourceUrls)
    {
        var root = Path.Combine(_work, name);
        var choco = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "bin")).FullName, "choco.exe");
        // File.Copy throws if the target already exists, so each name can be seeded only once per
        // fixture.
        File.Copy(Stub("chocolatey/bin/choco.exe"), choco);
        for (var i = 0; i < sourceUrls.Length; i++)
        {
            // Sources are named elvatia0, elvatia1 and so on in argument order. ChocolateyInstall
            // is set only for the child process, so the process-wide value stays unchanged.
            var add = new ProcessStartInfo(choco) { ArgumentList = { "source", "add", $"--name=elvatia{i}", $"--source={sourceUrls[i]}" } };
            add.Environment["ChocolateyInstall"] = root;
            // Waits for each add so the config is written before the folder is returned. The exit
            // code is not checked.
            Process.Start(add)!.WaitForExit();
        }
        return root;
    }

    public void Dispose()
    {
        _feed.Kill();
        Environment.SetEnvironmentVariable("ChocolateyInstall", _savedRoot);
        Directory.Delete(_work, true);
    }

    /// <summary>
    /// Files are named id.version.nuspec. Tags and release notes are inserted verbatim, so JSON
    /// notes become the element's text.
    /// </summary>
    private static void Nuspec(string folder, string id, string version, string tags, string releaseNotes) =>
        File.WriteAllText(Path.Combine(folder, $"{id}.{version}.nuspec"), $"""
            <?xml version="1.0" encoding="utf-8"?>
            <package><metadata>
              <id>{id}</id><version>{version}</version><description>{id} for tests</description>
              <tags>{tags}</tags><releaseNotes>{releaseNotes}</releaseNotes>
            </metadata></package>
            """);

    private static string Stub(string path)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it reaches a folder that contains "stubs".
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
        {
            folder = folder.Parent!;
        }
        return Path.Combine(folder.FullName, "stubs", path);
    }
}
