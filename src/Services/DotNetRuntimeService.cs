/*
 * Detects which .NET Framework 4.x release is present by reading the registry Release value,
 * mapping it to a version, and comparing that version against 4.8.0. It can also download the
 * offline installer, run it elevated, and turn the installer's exit code into an
 * InstallationResult. The check runs CheckDotNetRuntimeAsync, then
 * GetDotNetFrameworkVersionFromRegistry, then MapReleaseToVersion. The install runs
 * InstallDotNetRuntimeAsync, then DownloadFileAsync, then the installer process, and it never
 * consults a check result itself. The only shared state is the static log file and the lock
 * guarding it, so every method can log from any thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ElneRel.Services
{
    /// <summary>
    /// Instance methods keep no per-instance state, so several instances behave the same and share
    /// one log file.
    /// </summary>
    public class DotNetRuntimeService
    {
        private const string DOTNET_FRAMEWORK_DOWNLOAD_URL = "https://download.visualstudio.microsoft.com/download/pr/2d6bb6b2-226a-4baa-bdec-798822606ff1/8494001c276a4b96804cde7829c04d7f/ndp48-x86-x64-allos-enu.exe"; // .NET Framework 4.8 
        private const string DOTNET_FRAMEWORK_OFFICIAL_URL = "https://dotnet.microsoft.com/en-us/download/dotnet-framework/net48";
        /// <summary>
        /// Every version MapReleaseToVersion returns has three components, like this one. Version
        /// treats a missing build number as -1, so a two-part 4.8 would compare lower than 4.8.0
        /// and would wrongly demand installation.
        /// </summary>
        private static readonly Version REQUIRED_FRAMEWORK_VERSION = new Version(4, 8, 0);
        /// <summary>
        /// Static so that writes from any instance and from the thread-pool registry read are
        /// serialised into one file.
        /// </summary>
        private static readonly object _logLock = new object();
        
        /// <summary>
        /// Recomputed on every access from the current temp folder, so the log follows the temp
        /// directory if it changes while the process runs.
        /// </summary>
        private static string DetailedLogPath => Path.Combine(Path.GetTempPath(), "elvatia.log");
        
        /// <summary>
        /// Each line gets a round-trip "O" timestamp and a fixed prefix so these entries can be
        /// told apart in a shared log.
        /// </summary>
        private static void AppendDetailed(string text)
        {
            try
            {
                lock (_logLock)
                {
                    File.AppendAllText(DetailedLogPath, $"[{DateTime.Now:O}] DotNetRuntime: {text}{Environment.NewLine}");
                }
            }
            catch {}
        }

        /// <summary>
        /// On success IsInstalled and RequiresInstallation are opposites. On an exception both can
        /// be false-then-true: IsInstalled stays at its default false while RequiresInstallation is
        /// set.
        /// </summary>
        public class RuntimeCheckResult
        {
            public bool IsInstalled { get; set; }
            public bool RequiresInstallation { get; set; }
            public string StatusMessage { get; set; } = string.Empty;
            public Version? HighestVersion { get; set; }
            /// <summary>
            /// Holds at most one entry, because only a single version is ever read from the
            /// registry.
            /// </summary>
            public List<Version> InstalledVersions { get; set; } = new List<Version>();
        }

        /// <summary>
        /// Never throws. Any exception becomes a result with RequiresInstallation set and the
        /// exception message in StatusMessage.
        /// </summary>
        public async Task<RuntimeCheckResult> CheckDotNetRuntimeAsync()
        {
            var result = new RuntimeCheckResult();
            
            try
            {
                AppendDetailed("Starting .NET Framework check...");

                // Test mode returns before touching the registry, so every install flow can be
                // exercised on a machine that already meets the requirement.
                if (Program.TestMode)
                {
                    AppendDetailed("⚠ TEST MODE: Simulating .NET Framework not installed");
                    result.IsInstalled = false;
                    result.RequiresInstallation = true;
                    result.StatusMessage = "TEST MODE: .NET Framework 4.8.1+ not detected (simulated for testing)";
                    return result;
                }
                
                // Normal check for .NET Framework installation
                Version? frameworkVersion = null;
                
                if (OperatingSystem.IsWindows())
                {
                    // The registry read is synchronous, so it is moved onto the thread pool to
                    // keep the caller's thread responsive.
                    frameworkVersion = await Task.Run(() => GetDotNetFrameworkVersionFromRegistry());
                }
                else
                {
                    // Off Windows the version stays null and falls through to the "not found"
                    // branch below, so RequiresInstallation ends up true.
                    AppendDetailed("⚠ .NET Framework detection only supported on Windows");
                }
                
                result.InstalledVersions = frameworkVersion != null ? new List<Version> { frameworkVersion } : new List<Version>();
                result.HighestVersion = frameworkVersion;

                // Check if .NET Framework installed and version meets requirements
                bool requiresInstall = frameworkVersion == null || frameworkVersion < REQUIRED_FRAMEWORK_VERSION;
                
                // Example: a Release value mapped to 4.7.2 is below 4.8.0 and takes the second
                // branch with its version shown. A null version takes the third branch. 4.8.0 or
                // 4.8.1 passes here.
                if (!requiresInstall)
                {
                    result.IsInstalled = true;
                    result.StatusMessage = $".NET Framework {result.HighestVersion} is installed (meets requirement for .NET Framework {REQUIRED_FRAMEWORK_VERSION}+)";
                    AppendDetailed($"✓ .NET Framework check passed. Version: {result.HighestVersion}");
                }
                else if (frameworkVersion != null)
                {
                    result.IsInstalled = false;
                    result.RequiresInstallation = true;
                    result.StatusMessage = $".NET Framework {result.HighestVersion} is installed, but .NET Framework {REQUIRED_FRAMEWORK_VERSION}+ is required";
                    AppendDetailed($"⚠ .NET Framework check failed. Version: {result.HighestVersion}, Required: {REQUIRED_FRAMEWORK_VERSION}+");
                }
                else
                {
                    result.IsInstalled = false;
                    result.RequiresInstallation = true;
                    result.StatusMessage = $".NET Framework not found. .NET Framework {REQUIRED_FRAMEWORK_VERSION}+ is required";
                    AppendDetailed("⚠ .NET Framework not found on system");
                }
            }
            catch (Exception ex)
            {
                AppendDetailed("Error checking .NET Framework: " + ex.Message);
                result.StatusMessage = "Error checking .NET Framework: " + ex.Message;
                result.RequiresInstallation = true;
            }

            return result;
        }

        /// <summary>
        /// The attribute tells the platform analyzer this may only be called on Windows, which is
        /// why the caller guards it with OperatingSystem.IsWindows.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private Version? GetDotNetFrameworkVersionFromRegistry()
        {
            try
            {
                AppendDetailed("Checking .NET Framework version from registry...");
                
                // Check registry for .NET Framework version
                // Try both 64-bit and 32-bit registry views
                var registryViews = new[] { RegistryView.Registry64, RegistryView.Registry32 };
                
                // The 64-bit view is tried first and the 32-bit view second. The first view that
                // yields a Release value wins, so a missing key in one view is only a reason to
                // try the next.
                foreach (var registryView in registryViews)
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
                    {
                        if (key == null)
                        {
                            AppendDetailed($"⚠ .NET Framework registry key not found in {registryView}");
                            continue;
                        }
                        var releaseValue = key.GetValue("Release");
                        if (releaseValue == null)
                        {
                            AppendDetailed($"⚠ .NET Framework Release value not found in registry ({registryView})");
                            continue;
                        }
                        // The unboxing cast assumes the value is stored as a DWORD. Any other
                        // stored type throws here, and the outer catch then logs it and returns
                        // null.
                        int releaseNum = (int)releaseValue;
                        AppendDetailed($"Found .NET Framework Release value: {releaseNum} ({registryView})");
                        
                        // Map release number to version
                        var frameworkVersion = MapReleaseToVersion(releaseNum);
                        // MapReleaseToVersion always returns a version, so once a Release value is
                        // read the loop ends on this view.
                        if (frameworkVersion != null)
                        {
                            AppendDetailed($"Mapped to .NET Framework version: {frameworkVersion}");
                            return frameworkVersion;
                        }
                    }
                }
                
                AppendDetailed("⚠ Could not determine .NET Framework version from registry");
                return null;
            }
            catch (Exception ex)
            {
                AppendDetailed("Error reading .NET Framework version from registry: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps .NET Framework registry Release value to version number.
        /// </summary>
        private Version MapReleaseToVersion(int releaseValue)
        {
            // Mapping of .NET Framework Release numbers to version numbers
            
            if (releaseValue >= 533320) return new Version(4, 8, 1);
            // Thresholds are checked from highest to lowest, so the first match is the newest
            // release the value reaches. Example: 530000 fails 533320, passes 528040 and gives
            // 4.8.0. Reordering these lines would return older versions.
            if (releaseValue >= 528040) return new Version(4, 8, 0);
            if (releaseValue >= 461808) return new Version(4, 7, 2);
            if (releaseValue >= 461308) return new Version(4, 7, 1);
            if (releaseValue >= 460798) return new Version(4, 7, 0);
            if (releaseValue >= 394802) return new Version(4, 6, 2);
            if (releaseValue >= 394254) return new Version(4, 6, 1);
            if (releaseValue >= 393295) return new Version(4, 6, 0);
            if (releaseValue >= 379893) return new Version(4, 5, 2);
            if (releaseValue >= 378675) return new Version(4, 5, 1);
            if (releaseValue >= 378389) return new Version(4, 5, 0);
            
            // Any value below the 4.5 threshold still counts as an installed 4.x, which is then
            // reported as too old rather than as missing.
            return new Version(4, 0, 0); // Base .NET Framework 4
        }

        /// <summary>
        /// Progress values follow a fixed scale: 0 when preparing, 10 when the download starts, up
        /// to 75 during the download, 80 while the installer runs, 100 at the end, and null on
        /// failure. A consumer can therefore draw one continuous bar.
        /// </summary>
        public async Task<InstallationResult> InstallDotNetRuntimeAsync(IProgress<(string action, int? progress)>? progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var result = new InstallationResult();
            
            try
            {
                progress?.Report(("Preparing to download .NET Framework 4.8...", 0));
                AppendDetailed("Starting .NET Framework 4.8 installation...");

                // Download .NET Framework Installer
                string tempDir = Path.Combine(Path.GetTempPath(), "DotNetFrameworkInstaller", Path.GetRandomFileName());
                // A fresh random subfolder per call keeps concurrent or repeated runs from
                // overwriting each other's installer file.
                Directory.CreateDirectory(tempDir);
                
                string installerPath = Path.Combine(tempDir, "NDP481-Web.exe");
                result.InstallerPath = installerPath;

                progress?.Report(("Downloading .NET Framework 4.8 installer...", 10));
                
                await DownloadFileAsync(DOTNET_FRAMEWORK_DOWNLOAD_URL, installerPath, progress, cancellationToken);
                
                // Covers cancellation that is requested after the download returns normally.
                // Cancellation during the download throws instead and is reported by the catch
                // block below.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Success = false;
                    result.Message = "Installation cancelled by user";
                    return result;
                }

                // Guards against reaching the process launch without a file, which would otherwise
                // fail with a less specific shell error.
                if (!File.Exists(installerPath))
                {
                    throw new FileNotFoundException("Downloaded installer not found at " + installerPath);
                }

                progress?.Report(("Running .NET Framework 4.8 installer...", 80));
                
                // Run .NET Framework installer
                AppendDetailed("Running installer: " + installerPath);
                
                var installerProcess = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/norestart", // Avoid automatic restart
                    // The "runas" verb asks for elevation, and verbs are used only through the shell
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = false
                };

                // Cancelling the token during WaitForExitAsync throws out of this block, so the
                // result then comes from the outer catch and the installer process is left
                // running.
                using (var process = new Process { StartInfo = installerProcess })
                {
                    // Hold a read-only handle so the installer file cannot be modified or replaced while it starts and runs
                    using (new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        process.Start();
                        await process.WaitForExitAsync(cancellationToken);
                    }

                    // .NET Framework installer return codes: 0 (success), 3010 (reboot required), etc.
                    switch (process.ExitCode)
                    {
                        // Only 0 and 3010 count as success. Every other code, including the named
                        // ones, leaves Success false and so keeps the installer on disk.
                        case 0:
                            result.Success = true;
                            result.Message = ".NET Framework 4.8 installed successfully";
                            AppendDetailed("✓ .NET Framework 4.8 installation completed successfully");
                            break;
                        case 3010:
                            result.Success = true;
                            result.RequiresReboot = true;
                            result.Message = ".NET Framework 4.8 installed successfully. A system reboot is required to complete the installation.";
                            AppendDetailed("✓ .NET Framework 4.8 installation completed. Reboot required.");
                            break;
                        case 1602:
                            result.Success = false;
                            result.Message = "Installation was cancelled by user or system policy";
                            AppendDetailed("⚠ .NET Framework installation cancelled by user/policy");
                            break;
                        case 1618:
                            result.Success = false;
                            result.Message = "Another installation is in progress. Please wait and try again.";
                            AppendDetailed("⚠ .NET Framework installation failed - another installer running");
                            break;
                        case 5100:
                            result.Success = false;
                            result.Message = ".NET Framework 4.8 cannot be installed on this system. This may indicate an incompatible Windows version or a newer .NET Framework is already installed.";
                            AppendDetailed("⚠ .NET Framework 4.8 installation failed - system incompatibility (exit code 5100)");
                            break;
                        default:
                            result.Success = false;
                            result.Message = $".NET Framework 4.8 installation failed with exit code {process.ExitCode}";
                            AppendDetailed($"⚠ .NET Framework installation failed with exit code {process.ExitCode}");
                            break;
                    }

                    // Cleanup
                    if (result.Success)
                    {
                        // Cleanup problems are only logged, so a successful install is never
                        // turned into a failure because its temporary files could not be removed.
                        try
                        {
                            File.Delete(installerPath);
                            // The recursive delete removes the random subfolder as well. The
                            // shared parent folder is left in place.
                            Directory.Delete(tempDir, true);
                            AppendDetailed("Cleaned up installer files");
                        }
                        catch (Exception cleanupEx)
                        {
                            AppendDetailed("Warning: Could not cleanup installer files: " + cleanupEx.Message);
                        }
                    }
                    else
                    {
                        // If installation failed, keep installer for diagnostics or manual retry
                        AppendDetailed("Installation failed - installer kept at: " + installerPath);
                        AppendDetailed("You can run this installer manually if needed");
                        result.InstallerPath = installerPath; // Update to show where installer is
                    }

                    // Reported after both success and a non-zero exit code, so 100 means the
                    // installer finished, not that the install succeeded. Consumers must read
                    // Success.
                    progress?.Report(("Installation complete", 100));
                }
            }
            catch (Exception ex)
            {
                // Reached for download errors, non-success HTTP status, cancellation and any
                // exception thrown when starting the elevated process. Error is set only on this
                // path.
                result.Success = false;
                result.Error = ex;
                result.Message = "Failed to install .NET Framework 4.8: " + ex.Message;
                AppendDetailed($"⚠ .NET Framework installation failed with exception: {ex}");
                progress?.Report(("Installation failed", null));
            }

            return result;
        }

        /// <summary>
        /// Streams the response straight to disk instead of buffering the whole installer in
        /// memory, and reports progress in megabytes.
        /// </summary>
        private async Task DownloadFileAsync(string url, string filePath, IProgress<(string action, int? progress)>? progress, System.Threading.CancellationToken cancellationToken)
        {
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromMinutes(15); // .NET Framework installer is large file
                httpClient.DefaultRequestHeaders.Add("User-Agent", "ElneRel/1.0 (.NET Installer)");

                AppendDetailed("Downloading from " + url + " to " + filePath);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // incrementally below rather than loaded whole.
                using (var response = await httpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    // A non-success status throws here, before any file is created, so a failed
                    // request leaves no partial installer.
                    response.EnsureSuccessStatusCode();

                    // ContentLength is null when the server sends no length. Progress then falls
                    // back to an indeterminate report without a percentage.
                    var totalBytes = response.Content.Headers.ContentLength;
                    using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920]; // 80KB buffer
                        long totalRead = 0;
                        int bytesRead;
                        // The timer starts at download begin, so the first report appears only
                        // after half a second of transfer.
                        var lastProgressUpdate = DateTime.Now;

                        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                            totalRead += bytesRead;

                            // Update progress every 500ms to avoid excessive UI updates
                            if (DateTime.Now - lastProgressUpdate > TimeSpan.FromMilliseconds(500))
                            {
                                if (totalBytes.HasValue && totalBytes > 0)
                                {
                                    // Example: 52,428,800 bytes read of 125,829,120 gives
                                    // 5,242,880,000 / 125,829,120 = 41, shown as "50.0 MB / 120.0
                                    // MB". The long multiplication keeps the product from
                                    // overflowing for large files.
                                    var progressPercent = (int)((totalRead * 100) / totalBytes.Value);
                                    // Capping at 75 keeps the download below the 80 that
                                    // InstallDotNetRuntimeAsync reports for the installer step, so
                                    // the bar never moves backwards.
                                    progress?.Report(($"Downloading .NET installer... ({totalRead / 1048576.0:F1} MB / {totalBytes.Value / 1048576.0:F1} MB)", Math.Min(progressPercent, 75)));
                                }
                                else
                                {
                                    progress?.Report(($"Downloading .NET installer... ({totalRead / 1048576.0:F1} MB)", null));
                                }
                                lastProgressUpdate = DateTime.Now;
                            }
                        }
                        
                        AppendDetailed($"Download completed successfully. File size: {totalRead:N0} bytes");
                    }
                }
            }
        }

        /// <summary>
        /// Gives callers the page address to display, for example as a manual fallback when the
        /// automatic install fails.
        /// </summary>
        public string GetOfficialDownloadUrl()
        {
            return DOTNET_FRAMEWORK_OFFICIAL_URL;
        }

        /// <summary>
        /// Failures to launch the default handler are only logged, so this never throws to the
        /// caller.
        /// </summary>
        public void OpenDotNetDownloadPage()
        {
            try
            {
                // UseShellExecute is needed for a URL to be opened by the system's default handler
                // instead of being treated as an executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = DOTNET_FRAMEWORK_OFFICIAL_URL,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendDetailed("Error opening .NET Framework download page: " + ex.Message);
            }
        }

        /// <summary>
        /// RequiresReboot is set only for exit code 3010. InstallerPath points to a deleted file
        /// after a successful install and to the kept installer after a failed one.
        /// </summary>
        public class InstallationResult
        {
            public bool Success { get; set; }
            public bool RequiresReboot { get; set; }
            public string Message { get; set; } = string.Empty;
            public Exception? Error { get; set; }
            public string InstallerPath { get; set; } = string.Empty;
        }
    }
}
