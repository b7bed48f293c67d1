using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Input.Platform;
using Avalonia;
using ElneRel.Services;
using ElneRel.ViewModels;

namespace ElneRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Used only to look up the package manager's log path for OpenPackageLog.
        /// </summary>
        private readonly ChocoService _chocoService = new();
        private MainWindowViewModel? _vm;

        // The layout is built in code (MainWindow.Layout.axaml.cs), which registers both expanders by name.
        private void InitializeComponent() => InitializeLayout();
        private Expander LogExpander => this.FindControl<Expander>("LogExpander")!;
        private Expander PackagesExpander => this.FindControl<Expander>("PackagesExpander")!;

        public MainWindow()
        {
            InitializeComponent();

            // Bind to DataContext when it's set
            DataContextChanged += OnDataContextChanged;

            // Initialize row heights based on current state
            UpdateRowHeights(false);
        }

        /// <summary>
        /// Detaches the handler from the previous view model first, so a replaced DataContext does
        /// not keep raising log-scroll or row-height updates on this window.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unbind previous VM if any
            if (_vm is not null)
                _vm.PropertyChanged -= VmOnPropertyChanged;

            // A DataContext of any other type leaves _vm null, and the window then ignores
            // property changes.
            _vm = DataContext as MainWindowViewModel;

            if (_vm is not null)
            {
                _vm.PropertyChanged += VmOnPropertyChanged;
                // The indicator colour is set only when the DataContext is assigned; a later
                // change to IsTestEnvironment does not repaint it.
                UpdateEnvironmentIndicator(_vm);
            }
        }

        private void VmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.LogText))
            {
                // Auto-scroll log when it's expanded and LogText changes
                if (LogExpander.IsExpanded)
                {
                    // Scrolling is best effort: a failure while locating or scrolling the
                    // ScrollViewer must not break the property-change notification.
                    try
                    {
                        // The ScrollViewer is looked up on each change rather than cached, so it
                        // may be absent before the expander's template is applied.
                        var scrollViewer = LogExpander.FindDescendantOfType<ScrollViewer>();
                        scrollViewer?.ScrollToEnd();
                    }
                    catch
                    {
                        // Ignore scroll errors
                    }
                }
            }
            else if (e.PropertyName == nameof(MainWindowViewModel.PackagesEnabled))
            {
                // Update row heights when PackagesEnabled changes
                if (_vm is not null)
                    UpdateRowHeights(_vm.PackagesEnabled);
            }
        }

        private void UpdateEnvironmentIndicator(MainWindowViewModel viewModel)
        {
            var indicator = this.FindControl<Border>("EnvironmentIndicator");
            if (indicator is not null)
            {
                indicator.Background = viewModel.IsTestEnvironment ? 
                    new SolidColorBrush(Color.Parse("#E74C3C")) :  // Red for test
                    new SolidColorBrush(Color.Parse("#27AE60"));   // Green for production
            }
        }

        private void LogExpander_Expanded(object? sender, RoutedEventArgs e)
        {
            // Collapse packages when log is expanded
            if (PackagesExpander is not null && PackagesExpander.IsVisible)
            {
                // Setting IsExpanded raises PackagesExpander_Collapsed, which sets
                // LogExpander.IsExpanded to true again; the log is already expanded, so the chain
                // stops there.
                PackagesExpander.IsExpanded = false;
            }
            
            // Update row heights: expanded section gets Star, collapsed gets Auto
            UpdateRowHeights(false);
        }

        private void LogExpander_Collapsed(object? sender, RoutedEventArgs e)
        {
            // Expand packages only if it's visible
            if (PackagesExpander is not null && PackagesExpander.IsVisible)
            {
                // When the packages section is hidden it stays collapsed, yet its row still
                // receives Star below.
                PackagesExpander.IsExpanded = true;
            }
            
            // Update row heights: expanded section gets Star, collapsed gets Auto
            UpdateRowHeights(true);
        }

        private void PackagesExpander_Expanded(object? sender, RoutedEventArgs e)
        {
            // Collapse log when packages is expanded
            if (LogExpander is not null)
            {
                LogExpander.IsExpanded = false;
            }
            UpdateRowHeights(true);
        }

        private void PackagesExpander_Collapsed(object? sender, RoutedEventArgs e)
        {
            // Expand log when packages are collapsed
            if (LogExpander is not null)
            {
                LogExpander.IsExpanded = true;
            }
            UpdateRowHeights(false);
        }

        /// <summary>
        /// Exactly one of the two rows gets Star and takes the remaining height; the other shrinks
        /// to its content. Indices 3 and 4 must match the row order of MainGrid in the XAML.
        /// </summary>
        private void UpdateRowHeights(bool packagesExpanded)
        {
            var grid = this.FindControl<Grid>("MainGrid");
            if (grid is not null)
            {
                // Row 3 = Packages section (index 3)
                // Row 4 = Log section (index 4)
                if (packagesExpanded)
                {
                    grid.RowDefinitions[3].Height = GridLength.Star;
                    grid.RowDefinitions[4].Height = GridLength.Auto;
                }
                else
                {
                    grid.RowDefinitions[3].Height = GridLength.Auto;
                    grid.RowDefinitions[4].Height = GridLength.Star;
                }
            }
        }

        private async void CopyLogToClipboard(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // An empty log is not copied, so the clipboard keeps its previous contents.
                if (clipboard != null && !string.IsNullOrEmpty(viewModel.LogText))
                {
                    await clipboard.SetTextAsync(viewModel.LogText);
                }
            }
        }

        private void OpenElvatiaLog(object? sender, RoutedEventArgs e)
        {
            // If TEMP is unset, the path becomes the relative "elvatia.log" and is resolved against
            // the current directory.
            var logPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP") ?? "", "elvatia.log");
            if (File.Exists(logPath))
            {
                // UseShellExecute opens the file with the program associated with its extension
                // instead of running it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = logPath,
                    UseShellExecute = true
                });
            }
        }

        private void OpenPackageLog(object? sender, RoutedEventArgs e)
        {
            var logPath = _chocoService.GetChocolateyLogPath();
            // A missing log file is ignored silently, with no message shown.
            if (File.Exists(logPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = logPath,
                    UseShellExecute = true
                });
            }
        }
    }
}
