/*
 * Builds the window's footer entirely in code as a Border around a grid of two columns and two
 * rows. The left column holds a vertical stack with a prominent status line above a smaller,
 * wrapping package line. The right column holds a horizontal row with a revision label and a
 * footer note. Text and visibility come from data bindings, while colours come from named brush
 * resources looked up on each control. The finished Border is returned for the caller to place in
 * the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElneRel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the footer status bar in code. Every binding is by name against the DataContext
        /// inherited from the window, so the data context must expose StatusMessage,
        /// CurrentPackage, ElvatiaVersion, IsElvatiaVersionVisible and FooterText.
        /// </summary>
        private static Control BuildStatusBar()
        {
            var border = new Border
            {
                Padding = new Thickness(12.0, 4.0, 12.0, 2.0),
                Margin = new Thickness(2.0, 2.0, 2.0, 2.0)
            };

            // Column 0 sizes to its content, so the status panel's width limits set its width;
            // column 1 takes all remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };
            border.Child = grid;

            var statusPanel = new StackPanel();
            grid.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 0);
            Grid.SetRow(statusPanel, 0);
            // Spanning both rows means the status panel's height is not tied to the first row,
            // which the info panel shares.
            Grid.SetRowSpan(statusPanel, 2);
            statusPanel.Margin = new Thickness(0.0, 0.0, 16.0, 0.0);
            // Because column 0 is Auto, these limits keep the whole left column between 280 and
            // 550 units wide.
            statusPanel.MinWidth = 280.0;
            statusPanel.MaxWidth = 550.0;

            var statusMessageText = new TextBlock();
            statusPanel.Children.Add(statusMessageText);
            statusMessageText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            statusMessageText.FontWeight = FontWeight.SemiBold;
            statusMessageText.FontSize = 14.0;
            statusMessageText.Margin = new Thickness(0.0, 0.0, 0.0, 2.0);
            // GetResourceObservable looks the key up through this control's resource scope and
            // pushes a new brush whenever that resource changes.
            statusMessageText.Bind(TextBlock.ForegroundProperty, statusMessageText.GetResourceObservable("ElvatiaSlate800Brush"));

            var currentPackageText = new TextBlock();
            statusPanel.Children.Add(currentPackageText);
            currentPackageText.Bind(TextBlock.TextProperty, new Binding("CurrentPackage"));
            currentPackageText.TextWrapping = TextWrapping.Wrap;
            currentPackageText.Bind(TextBlock.ForegroundProperty, currentPackageText.GetResourceObservable("ElvatiaSlate500Brush"));
            currentPackageText.FontSize = 12.0;
            // Wrapping lets long package text grow downward, and MaxHeight caps that growth; any
            // text beyond it is cut off with a character ellipsis.
            currentPackageText.MaxHeight = 40.0;
            currentPackageText.MaxWidth = 550.0;
            currentPackageText.TextTrimming = TextTrimming.CharacterEllipsis;

            var infoPanel = new StackPanel();
            grid.Children.Add(infoPanel);
            Grid.SetColumn(infoPanel, 1);
            Grid.SetRow(infoPanel, 0);
            infoPanel.Orientation = Orientation.Horizontal;

            var versionText = new TextBlock();
            infoPanel.Children.Add(versionText);
            // Shows "Rev: 1.2.3" for a ElvatiaVersion of 1.2.3.
            versionText.Bind(TextBlock.TextProperty, new Binding("ElvatiaVersion") { StringFormat = "Rev: {0}" });
            versionText.FontSize = 11.0;
            versionText.FontWeight = FontWeight.Medium;
            versionText.Bind(TextBlock.ForegroundProperty, versionText.GetResourceObservable("ElvatiaSlate800Brush"));
            versionText.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
            // When the bound flag is false, the label is hidden and takes no space, so the footer
            // text moves to the start of the row.
            versionText.Bind(Visual.IsVisibleProperty, new Binding("IsElvatiaVersionVisible"));

            var footerText = new TextBlock();
            infoPanel.Children.Add(footerText);
            footerText.Bind(TextBlock.TextProperty, new Binding("FooterText"));
            footerText.FontSize = 11.0;
            footerText.Bind(TextBlock.ForegroundProperty, footerText.GetResourceObservable("ElvatiaSlate500Brush"));
            footerText.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);

            return border;
        }
    }
}
