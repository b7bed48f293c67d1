using System;
using System.Linq;
using Avalonia;

namespace ElneRel
{
    /// <summary>
    /// Entry point; the test switch is read before Avalonia starts so the flag is set before any
    /// window code reads it.
    /// </summary>
    class Program
    {
        // Debug flag to test .NET missing scenario
        public static bool TestMode { get; private set; } = false;

        // Initialization code. Don't use any Avalonia, third-party APIs or any
        // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
        // yet and stuff might break.
        [STAThread]
        public static void Main(string[] args)
        {
            // Check for test mode argument
            TestMode = args.Contains("--test-mode") || args.Contains("/test-mode");
            
            // Either "--test-mode" or "/test-mode" enables it; matching is exact and
            // case-sensitive.
            if (TestMode)
            {
                Console.WriteLine("=== TEST MODE ENABLED ===");
                Console.WriteLine("- .NET Framework detection will be simulated as missing");
                Console.WriteLine("- This allows testing the auto-restart feature");
            }
            
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }

        // Avalonia configuration, don't remove; also used by visual designer.
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
