using System.Diagnostics;
using System.Net.Http;
using System.Xml.Linq;

namespace ElneRel.Services;

/// <summary>
/// Runs the Chocolatey command line found under the ChocolateyInstall folder, else under
/// "chocolatey" in the common application data folder, and reads its config and log paths.
/// </summary>
public class ChocoService
{
    /// <summary>
    /// The script that installs the vendor's Chocolatey when none is found.
    /// </summary>
    public string InstallerUrl { get; set; } = string.Empty;

    /// <summary>
    /// Turns off server certificate checks for the installer download.
    /// </summary>
    public bool Insecure { get; set; }

    private static string ChocolateyRoot
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("ChocolateyInstall");
            return string.IsNullOrEmpty(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "chocolatey")
                : root;
        }
    }

    public string? ResolveExistingChocoExe()
    {
        var exe = Path.Combine(ChocolateyRoot, "bin", "choco.exe");
        return File.Exists(exe) ? exe : null;
    }

    public string GetChocolateyLogPath() => Path.Combine(ChocolateyRoot, "logs", "chocolatey.log");

    /// <summary>
    /// The value of each source in chocolatey.config that is not disabled; none when the file is
    /// missing.
    /// </summary>
    public IEnumerable<string> GetEnabledNuGetSources()
    {
        var configPath = Path.Combine(ChocolateyRoot, "config", "chocolatey.config");
        if (!File.Exists(configPath))
        {
            return Array.Empty<string>();
        }

        return XDocument.Load(configPath).Descendants("source")
            .Where(s => (string?)s.Attribute("disabled") != "true")
            .Select(s => (string?)s.Attribute("value"))
            .OfType<string>()
            .ToList();
    }

    public Task ClearCacheAsync(CancellationToken ct) => RunChocoAsync(new[] { "cache", "remove", "-y" }, null, ct);

    /// <summary>
    /// One (id, version) per "id|version" line that choco prints.
    /// </summary>
    public async Task<IReadOnlyList<(string, string)>> ListInstalledPackagesAsync(CancellationToken ct)
    {
        var lines = new List<string>();
        await RunChocoAsync(new[] { "list", "--limit-output" }, lines.Add, ct);
        return lines
            .Select(line => line.Split('|'))
            .Where(parts => parts.Length >= 2)
            .Select(parts => (parts[0], parts[1]))
            .ToList();
    }

    /// <summary>
    /// Each output line is reported with no percent, so the progress bar goes indeterminate and
    /// the line reaches the log. Returns choco's exit code.
    /// </summary>
    public Task<int> InstallPackageAsync(string id, IProgress<(string message, int? percent)> progress, CancellationToken ct, string? version = null)
    {
        var args = new List<string> { "install", id, "-y" };
        if (!string.IsNullOrEmpty(version))
        {
            args.Add("--version");
            args.Add(version);
        }
        return RunChocoAsync(args, line => progress.Report((line, null)), ct);
    }

    /// <summary>
    /// Downloads the installer script to a temporary .cmd file and runs it with cmd.exe, unless
    /// choco is already there. True when the script exited 0 and choco.exe is found afterwards.
    /// </summary>
    public async Task<bool> EnsureCustomChocoAsync(IProgress<(string message, int? percent)> progress, CancellationToken ct)
    {
        if (ResolveExistingChocoExe() != null)
        {
            return true;
        }

        using var handler = new HttpClientHandler();
        if (Insecure)
        {
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        }
        using var http = new HttpClient(handler);
        progress.Report(($"Downloading {InstallerUrl}", null));
        var script = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cmd");
        await File.WriteAllBytesAsync(script, await http.GetByteArrayAsync(InstallerUrl, ct), ct);

        var code = await RunAsync("cmd.exe", new[] { "/c", script }, line => progress.Report((line, null)), ct);
        return code == 0 && ResolveExistingChocoExe() != null;
    }

    /// <summary>
    /// Points choco at the feed of the test or production environment and waits for it.
    /// </summary>
    public void ReconfigureChocolateyEnvironment(bool isTest)
    {
        var env = isTest ? EnvironmentProfiles.Test : EnvironmentProfiles.Production;
        RunChocoAsync(new[] { "source", "add", "--name=elvatia", $"--source={env.SourceUrl}" }, null, CancellationToken.None)
            .GetAwaiter().GetResult();
    }

    private Task<int> RunChocoAsync(IEnumerable<string> args, Action<string>? onLine, CancellationToken ct)
    {
        var exe = ResolveExistingChocoExe() ?? throw new FileNotFoundException("choco.exe not found", Path.Combine(ChocolateyRoot, "bin", "choco.exe"));
        return RunAsync(exe, args, onLine, ct);
    }

    /// <summary>
    /// Starts the program without a shell or window, hands each line of its output and error to
    /// onLine, and returns its exit code.
    /// </summary>
    private static async Task<int> RunAsync(string fileName, IEnumerable<string> args, Action<string>? onLine, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(fileName, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = new Process { StartInfo = startInfo };
        var gate = new object();
        DataReceivedEventHandler handler = (_, e) =>
        {
            if (e.Data == null) return;
            lock (gate) onLine?.Invoke(e.Data);
        };
        process.OutputDataReceived += handler;
        process.ErrorDataReceived += handler;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return process.ExitCode;
    }
}
