/*
 * Builds the visual tree for one package-list entry in code rather than in markup, with each text
 * bound by name to a property of whatever data context the returned control inherits.
 * BuildPackageItem puts a bordered two-column grid together, and its tags list uses BuildTagsPanel
 * as the items panel and BuildTagChip as the template for each tag. Colors are looked up as
 * dynamic resources by key. Each call returns a new, unshared tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ElneRel;

public partial class MainWindow {
  private static class PackageListItem {
    /// <summary>
    /// Builds one package-list entry, with the name and description on the left and the tags over
    /// the revision and published time on the right.
    /// </summary>
    public static Control BuildPackageItem() {
      // The border is the root that is returned, and the grid is its only child.
      var border = new Border {
        Padding = new Thickness(12.0, 4.0, 12.0, 2.0),
        Margin = new Thickness(2.0, 2.0, 2.0, 2.0)
      };

      // Column 0 sizes to the title panel and column 1 takes the remaining width; the two Auto
      // rows stack the tags above the revision and time.
      var grid = new Grid {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        RowDefinitions = new RowDefinitions("Auto,Auto")
      };
      border.Child = grid;

      // With the 16 right margin, these limits keep the Auto column between 296 and 566 wide,
      // whatever the name or description length.
      var titlePanel = new StackPanel {
        Margin = new Thickness(0.0, 0.0, 16.0, 0.0),
        MinWidth = 280.0,
        MaxWidth = 550.0
      };
      Grid.SetColumn(titlePanel, 0);
      Grid.SetRow(titlePanel, 0);
      // Spanning both rows keeps the name and description beside the two stacked rows in column 1.
      Grid.SetRowSpan(titlePanel, 2);
      grid.Children.Add(titlePanel);

      var nameText = new TextBlock {
        FontWeight = FontWeight.SemiBold,
        FontSize = 14.0,
        Margin = new Thickness(0.0, 0.0, 0.0, 2.0)
      };
      // Paths such as "Display" resolve against the data context set on or inherited by the
      // returned control, not against MainWindow.
      nameText.Bind(TextBlock.TextProperty, new Binding("Display"));
      // A dynamic resource is looked up by key and reapplied if the resource under that key
      // changes.
      nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate800Brush"));
      titlePanel.Children.Add(nameText);

      // Wrapped text may grow to 40 units tall, and anything beyond that is cut off with a
      // trailing ellipsis.
      var descriptionText = new TextBlock {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12.0,
        MaxHeight = 40.0,
        MaxWidth = 550.0,
        TextTrimming = TextTrimming.CharacterEllipsis
      };
      descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
      descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate500Brush"));
      titlePanel.Children.Add(descriptionText);

      var tagsPanel = new StackPanel {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0.0, 0.0, 0.0, 2.0)
      };
      Grid.SetColumn(tagsPanel, 1);
      Grid.SetRow(tagsPanel, 0);
      grid.Children.Add(tagsPanel);

      var tagsLabel = new TextBlock {
        Text = "Tags: ",
        FontSize = 11.0,
        FontWeight = FontWeight.Medium,
        Margin = new Thickness(0.0, 0.0, 6.0, 0.0),
        VerticalAlignment = VerticalAlignment.Center
      };
      tagsLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate500Brush"));
      tagsPanel.Children.Add(tagsLabel);

      // The items panel template gives each list its own WrapPanel, so long tag lists wrap instead
      // of running off in one row.
      var tagsList = new ItemsControl {
        ItemsPanel = new FuncTemplate<Panel?>(BuildTagsPanel),
        ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTagChip())
      };
      tagsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
      tagsPanel.Children.Add(tagsList);

      var infoPanel = new StackPanel {
        Orientation = Orientation.Horizontal
      };
      Grid.SetColumn(infoPanel, 1);
      Grid.SetRow(infoPanel, 1);
      grid.Children.Add(infoPanel);

      var revisionText = new TextBlock {
        FontSize = 11.0,
        FontWeight = FontWeight.Medium,
        Margin = new Thickness(0.0, 0.0, 12.0, 0.0)
      };
      // For example, a RevisionDisplay of "3" is shown as "Rev: 3".
      revisionText.Bind(TextBlock.TextProperty, new Binding("RevisionDisplay") { StringFormat = "Rev: {0}" });
      revisionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate800Brush"));
      // The "Rev: " line is hidden unless HasRevision is true, so an item with no revision shows
      // only the published time and no bare "Rev: " label.
      revisionText.Bind(Visual.IsVisibleProperty, new Binding("HasRevision"));
      infoPanel.Children.Add(revisionText);

      var statusText = new TextBlock {
        FontSize = 11.0,
        Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
      };
      statusText.Bind(TextBlock.TextProperty, new Binding("PublishedDisplay"));
      statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate500Brush"));
      infoPanel.Children.Add(statusText);

      return border;
    }

    public static Panel BuildTagsPanel() {
      var wrapPanel = new WrapPanel();
      // Setting this at template priority instead of as a local value lets a local value set on
      // the panel later take precedence.
      wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
      return wrapPanel;
    }

    public static Control BuildTagChip() {
      var border = new Border {
        CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0),
        Padding = new Thickness(6.0, 2.0, 6.0, 2.0),
        Margin = new Thickness(0.0, 0.0, 4.0, 2.0)
      };
      // Each chip is filled with the card border brush so it stands out against the entry.
      border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ElvatiaCardBorderBrush"));

      var tagText = new TextBlock {
        FontSize = 10.0,
        FontWeight = FontWeight.Normal
      };
      // A binding with no path binds to the data context itself, which here is the single tag
      // item.
      tagText.Bind(TextBlock.TextProperty, new Binding());
      tagText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate800Brush"));
      border.Child = tagText;

      return border;
    }
  }
}
