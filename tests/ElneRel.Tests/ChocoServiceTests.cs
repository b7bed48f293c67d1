/*
 * Each test gets an empty temporary folder as ChocolateyInstall. Dispose puts back the earlier
 * value and deletes the folder. Nothing but a config file is ever written there.
 */
using ElneRel.Services;

namespace ElneRel.Tests;

public class ChocoServiceTests : IDisposable
{
    private readonly string? _savedRoot = Environment.GetEnvironmentVariable("ChocolateyInstall");
    private readonly string _root = Directory.CreateTempSubdirectory("choco-").FullName;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test sees its own fresh folder.
    /// </summary>
    public ChocoServiceTests() => Environment.SetEnvironmentVariable("ChocolateyInstall", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ChocolateyInstall", _savedRoot);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void EnabledSourcesSkipDisabledOnesAndAreEmptyWithoutConfig()
    {
        var choco = new ChocoService();
        // The config folder does not exist yet, so the missing-file branch returns an empty list.
        Assert.Empty(choco.GetEnabledNuGetSources());

        Directory.CreateDirectory(Path.Combine(_root, "config"));
        File.WriteAllText(Path.Combine(_root, "config", "chocolatey.config"), """
            <?xml version="1.0" encoding="utf-8"?>
            <chocolateyConfiguration>
              <sources>
                <source id="old" value="http://127.0.0.1:1/old/index.json" disabled="true" />
                <source id="elvatia" value="http://127.0.0.1:1/v3/index.json" disabled="false" />
              </sources>
            </chocolateyConfiguration>
            """);
        // Only the entry marked disabled="true" is dropped. disabled="false" counts as enabled, so
        // one value remains.
        Assert.Equal(new[] { "http://127.0.0.1:1/v3/index.json" }, choco.GetEnabledNuGetSources());
    }

    [Fact]
    public void NoChocoExeResolvesToNull()
    {
        // No bin\choco.exe is ever created under the temporary root.
        Assert.Null(new ChocoService().ResolveExistingChocoExe());
    }
}
