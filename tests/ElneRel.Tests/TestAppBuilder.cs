using Avalonia;
using Avalonia.Headless;
using ElneRel;
using ElneRel.Tests;

// The tests share process-wide environment variables (ChocolateyInstall), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace ElneRel.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
