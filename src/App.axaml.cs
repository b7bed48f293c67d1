using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ElneRel.Services;
using ElneRel.ViewModels;

namespace ElneRel;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The main window gets the installer URL and certificate setting of the environment that
    /// ELVATIA_INSTALLER_TEST_ENVIRONMENT selects; the user may pick any listed version.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var env = EnvironmentProfiles.Current;
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(env.InstallerUrl, true, env.Insecure)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
