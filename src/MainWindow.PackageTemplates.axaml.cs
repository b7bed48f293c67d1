/*
 * Builds in code the visual tree for one package-list entry: a bordered card with a two-column
 * grid whose text, tags and visibility bind to the item's Title, Description, Tags, Version,
 * HasVersion and Authors. BuildPackageCard hosts an ItemsControl whose panel comes from
 * BuildTagsPanel and whose per-tag controls come from BuildTagChip. Colours are looked up by
 * resource key through observables, so they follow later changes to those resources. Each call
 * returns a new, independent tree, with no state shared between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElneRel;

/// <summary>
/// Main window for the package installer.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Item layouts used by the package list.
    /// </summary>
    private static partial class PackageTemplates
    {
        /// <summary>
        /// Builds the card for one package: name and description on the left,
        /// tags, version and authors on the right.
        /// </summary>
        public static Control BuildPackageCard()
        {
            var card = new Border
            {
                Padding = new Thickness(12, 4, 12, 2),
                Margin = new Thickness(2, 2, 2, 2)
            };

            // The Auto column takes the width of the name panel (280 to 550 plus its 16 right
            // margin), and the star column gets the rest for tags and version info. The two Auto
            // rows hold the tags row above the info row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            card.Child = grid;

            // Name and description.
            var namePanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 16, 0),
                MinWidth = 280,
                MaxWidth = 550
            };
            Grid.SetColumn(namePanel, 0);
            Grid.SetRow(namePanel, 0);
            // Spanning both rows puts the name block beside the tags and info rows together rather
            // than only beside the tags.
            Grid.SetRowSpan(namePanel, 2);
            grid.Children.Add(namePanel);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // A binding with only a path and no source resolves against the DataContext, which the
            // hosting list sets to the package item for this card.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // The brush is looked up by key from the control's place in the logical tree, so it
            // resolves once the card is attached under the resources and updates if the resource
            // changes.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("ElvatiaSlate800Brush"));
            namePanel.Children.Add(title);

            // MaxHeight limits how many wrapped lines show, and text that overflows is cut with an
            // ellipsis instead of growing the card.
            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                MaxHeight = 40,
                MaxWidth = 550,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("ElvatiaSlate500Brush"));
            namePanel.Children.Add(description);

            // Tags.
            var tagsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 2)
            };
            Grid.SetColumn(tagsRow, 1);
            Grid.SetRow(tagsRow, 0);
            grid.Children.Add(tagsRow);

            var tagsLabel = new TextBlock
            {
                Text = "Tags: ",
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            tagsLabel.Bind(TextBlock.ForegroundProperty, tagsLabel.GetResourceObservable("ElvatiaSlate500Brush"));
            tagsRow.Children.Add(tagsLabel);

            // Both templates are factories, so every card gets its own panel and chips. The item
            // template ignores its arguments; the items control gives each chip the tag as
            // DataContext, which BuildTagChip's pathless binding then reads.
            var tags = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(BuildTagsPanel),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTagChip())
            };
            tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
            tagsRow.Children.Add(tags);

            // Version and authors.
            var infoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            Grid.SetColumn(infoRow, 1);
            Grid.SetRow(infoRow, 1);
            grid.Children.Add(infoRow);

            var version = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // StringFormat prefixes the value, so a Version of 1.2 is shown as Rev: 1.2.
            version.Bind(TextBlock.TextProperty, new Binding("Version") { StringFormat = "Rev: {0}" });
            version.Bind(TextBlock.ForegroundProperty, version.GetResourceObservable("ElvatiaSlate800Brush"));
            // When HasVersion is false the block is hidden, and the horizontal StackPanel reserves
            // no space for it, so the authors text moves to the start of the row.
            version.Bind(Visual.IsVisibleProperty, new Binding("HasVersion"));
            infoRow.Children.Add(version);

            var authors = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 0)
            };
            authors.Bind(TextBlock.TextProperty, new Binding("Authors"));
            authors.Bind(TextBlock.ForegroundProperty, authors.GetResourceObservable("ElvatiaSlate500Brush"));
            infoRow.Children.Add(authors);

            return card;
        }

        /// <summary>
        /// Panel that lays the tag chips out side by side, wrapping as needed.
        /// </summary>
        public static Panel BuildTagsPanel()
        {
            // Horizontal orientation places the chips left to right in the order of the Tags
            // collection.
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        /// <summary>
        /// Small rounded chip that shows a single tag.
        /// </summary>
        public static Control BuildTagChip()
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(3, 3, 3, 3),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 2)
            };
            // The chip fill reuses the card border brush key, so chips pick up the same colour as
            // that resource.
            chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("ElvatiaCardBorderBrush"));

            var text = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Normal
            };
            // A binding with no path binds to the DataContext itself, so the text is the whole tag
            // item rather than one of its properties.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("ElvatiaSlate800Brush"));
            chip.Child = text;

            return chip;
        }
    }
}
