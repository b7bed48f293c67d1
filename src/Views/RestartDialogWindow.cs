/*
 * Builds a fixed-width dialog in code with two buttons. "Restart Later" only closes it. "Restart
 * Now" does three things in order on Windows: it writes a per-user Run entry holding the quoted
 * path of the running executable, sets a PostRebootStartup flag under its own key, and then starts
 * an immediate restart. It closes the dialog on every platform.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Win32;

namespace ElneRel.Views;

/// <summary>
/// Offers to restart Windows after the .NET Framework install. Built in code, as MainWindow is.
/// Restarting registers the program to start again once, which
/// MainWindowViewModel.CheckAndCleanupPostRebootStartup notices and undoes.
/// </summary>
public class RestartDialogWindow : Window
{
    public RestartDialogWindow()
    {
        Title = "Restart Required";
        Width = 460;
        // The width is fixed and only the height follows the content, so the wrapped message
        // decides how tall the window is.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var laterButton = new Button { Content = "Restart Later" };
        laterButton.Click += (_, _) => Close();
        var nowButton = new Button { Content = "Restart Now" };
        nowButton.Classes.Add("elvatia-primary");
        nowButton.Click += (_, _) => RestartNow();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock
                {
                    Text = "The .NET Framework setup completes after a restart. The Package Manager starts again afterwards.",
                    TextWrapping = TextWrapping.Wrap
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { laterButton, nowButton }
                }
            }
        };
    }

    private void RestartNow()
    {
        // The Registry API and the shutdown command are Windows-only. Elsewhere, "Restart Now"
        // behaves like "Restart Later".
        if (OperatingSystem.IsWindows())
        {
            using (var runKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                // The path is wrapped in quotes so that a path containing spaces is read as one
                // command when the entry runs at sign-in.
                runKey.SetValue("BradaRenManager_PostReboot", $"\"{Environment.ProcessPath}\"");
            }
            using (var flagKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\BradaRenManager"))
            {
                flagKey.SetValue("PostRebootStartup", "true");
            }
            // This comes after both registry writes so that the Run entry and the flag are stored
            // before the restart begins. /r restarts rather than shutting down, and /t 0 removes
            // the delay.
            Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
        }
        Close();
    }
}
