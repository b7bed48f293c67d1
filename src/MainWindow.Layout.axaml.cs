/*
 * Builds the whole main window in code: a six-row grid holding a header with Mode and Branch
 * selectors, a .NET warning banner, an action card, a tabbed package browser, an installation log
 * and a status bar. InitializeLayout calls one factory per row, and each factory places its own
 * control with Grid.SetRow, builds its children and wires them to the window's DataContext through
 * path bindings and to theme brushes through dynamic resource keys. The factories that name
 * controls all register them in one shared NameScope, which is attached to the window and
 * completed only after every factory has run. Most visibility and enabled state follows the
 * PackagesEnabled and PackagesDisabled flags, so the layout reacts to those values rather than
 * switching controls on or off itself.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace ElneRel;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shown as the hint in every "unavailable" notice built by CreatePackageListArea, so all three
    /// package tabs name the same prerequisites.
    /// </summary>
    private const string PrerequisiteHint = "Please install .NET Framework 4.8.1+ and Chocolatey first";

    /// <summary>
    /// Builds the visual tree in code, so the named controls exist and can be looked up only after
    /// this method has run.
    /// </summary>
    private void InitializeLayout()
    {
        // The same scope is passed to every factory that names a control. Setting Name on a
        // control built in code does not on its own make it findable, so each named control is
        // also registered explicitly.
        var nameScope = new NameScope();

        Title = "ElneRel";
        // Height equals MinHeight, so the window opens at its smallest allowed height and can only
        // grow taller; the width of 900 starts above the 750 minimum.
        MinWidth = 750;
        MinHeight = 700;
        Width = 900;
        Height = 700;
        // The avares scheme reads an asset embedded in the ElneRel assembly, so the icon file has
        // to be built into the application as an Avalonia resource.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElneRel/Assets/Icons/LanneTec - Logo_BlueAndCharcoal.ico")));

        // Rows: 0 header, 1 .NET warning, 2 action card, 3 packages card, 4 log card, 5 status
        // bar. Only row 3 is star-sized, so the package list takes all spare height, the Auto rows
        // shrink when their content is hidden, and the last row is fixed at 55.
        var mainGrid = new Grid
        {
            Name = "MainGrid",
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,55"),
            ColumnDefinitions = new ColumnDefinitions("*")
        };
        nameScope.Register("MainGrid", mainGrid);
        BindResource(mainGrid, Panel.BackgroundProperty, "ElvatiaOffWhiteBrush");
        // Children are added after Content is set, and their order in Children does not decide
        // where they appear, because each factory sets its own Grid.Row.
        Content = mainGrid;

        mainGrid.Children.Add(CreateHeader(nameScope));
        mainGrid.Children.Add(CreateDotNetWarning());
        mainGrid.Children.Add(CreateActionCard());
        mainGrid.Children.Add(CreatePackagesCard(nameScope));
        mainGrid.Children.Add(CreateLogCard(nameScope));
        mainGrid.Children.Add(CreateStatusBar());

        // Attaching and completing the scope come after every factory has registered its controls,
        // so the set of names is final when the scope is marked complete.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binds through DynamicResourceExtension instead of copying a brush, so the value is looked up
    /// by key in the resources reachable from the target and follows later changes to that key.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }

    /// <summary>
    /// In the header grid, the title block stretches in the star column, while the Mode selector,
    /// the Branch selector and the environment badge each take only the width they need in columns
    /// 1 to 3.
    /// </summary>
    private static Border CreateHeader(NameScope nameScope)
    {
        var header = new Border { Padding = new Thickness(20, 14) };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "ElvatiaCharcoalBrush");

        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        header.Child = headerGrid;

        var titlePanel = new StackPanel { Spacing = 6 };
        Grid.SetColumn(titlePanel, 0);
        var title = new TextBlock { Text = "ELNEREL" };
        title.Classes.Add("elvatia-header");
        titlePanel.Children.Add(title);

        var subtitlePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var subtitle = new TextBlock { Text = "Professional CNC Control Solutions" };
        subtitle.Classes.Add("elvatia-subtitle");
        subtitlePanel.Children.Add(subtitle);
        var versionText = new TextBlock { Opacity = 0.7 };
        // The binding has no Source, so AppVersion is read from the DataContext the header
        // inherits from the window, as are the other path bindings in this file.
        versionText.Bind(TextBlock.TextProperty, new Binding("AppVersion"));
        versionText.Classes.Add("elvatia-subtitle");
        subtitlePanel.Children.Add(versionText);
        titlePanel.Children.Add(subtitlePanel);
        headerGrid.Children.Add(titlePanel);

        headerGrid.Children.Add(CreateSelector(1, "Mode", "AvailableModes", "SelectedMode"));
        headerGrid.Children.Add(CreateSelector(2, "Branch", "AvailableBranches", "SelectedBranch"));

        // The badge sets no background here. It is registered by name so it can be found later,
        // and its text follows CurrentEnvironment.
        var environmentIndicator = new Border
        {
            Name = "EnvironmentIndicator",
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6)
        };
        Grid.SetColumn(environmentIndicator, 3);
        nameScope.Register("EnvironmentIndicator", environmentIndicator);
        var environmentText = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontSize = 12
        };
        environmentText.Bind(TextBlock.TextProperty, new Binding("CurrentEnvironment"));
        environmentIndicator.Child = environmentText;
        headerGrid.Children.Add(environmentIndicator);

        return header;
    }

    /// <summary>
    /// Builds a labelled ComboBox in the given header column, where itemsPath names the collection
    /// property and selectedPath the property that receives the choice. For example, column 1 with
    /// "AvailableModes" and "SelectedMode" gives the Mode picker. The right margin of 16 separates
    /// it from the next column.
    /// </summary>
    private static StackPanel CreateSelector(int column, string label, string itemsPath, string selectedPath)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 16, 0)
        };
        Grid.SetColumn(panel, column);

        panel.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brushes.White,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(0, 0, 0, 4)
        });

        var comboBox = new ComboBox { MinWidth = 120, ItemTemplate = PackageNameTemplate };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // SelectedItem binds two-way by default, so picking an entry writes it to the selectedPath
        // property, and a change to that property moves the selection.
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        BindResource(comboBox, TemplatedControl.BackgroundProperty, "ElvatiaWhiteBrush");
        BindResource(comboBox, TemplatedControl.ForegroundProperty, "ElvatiaSlate800Brush");
        panel.Children.Add(comboBox);

        return panel;
    }

    /// <summary>
    /// The banner is visible only while ShowDotNetWarning is true. When hidden it takes no layout
    /// space, so the Auto row 1 collapses and the rows below move up. It offers two commands, one
    /// to check for .NET again and one to install it.
    /// </summary>
    private static Border CreateDotNetWarning()
    {
        var warning = new Border
        {
            Background = Brushes.Orange,
            Padding = new Thickness(20, 12),
            BorderThickness = new Thickness(0, 1),
            BorderBrush = Brushes.DarkOrange
        };
        Grid.SetRow(warning, 1);
        warning.Bind(Visual.IsVisibleProperty, new Binding("ShowDotNetWarning"));

        // The icon and the two buttons size to their content, and the message stack takes the
        // remaining width between them.
        var warningGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        warning.Child = warningGrid;

        var icon = new TextBlock
        {
            Text = "⚠",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(icon, 0);
        warningGrid.Children.Add(icon);

        var messagePanel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(messagePanel, 1);
        messagePanel.Children.Add(new TextBlock
        {
            Text = ".NET Runtime Required",
            FontWeight = FontWeight.SemiBold,
            FontSize = 14,
            Foreground = Brushes.White
        });
        var message = new TextBlock { FontSize = 12, Foreground = Brushes.White, Opacity = 0.9 };
        // The headline above is fixed text, while the detail line under it comes from
        // DotNetStatus.
        message.Bind(TextBlock.TextProperty, new Binding("DotNetStatus"));
        messagePanel.Children.Add(message);
        warningGrid.Children.Add(messagePanel);

        var checkAgainButton = new Button
        {
            Content = "CHECK AGAIN",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 6),
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Background = Brushes.White,
            Foreground = Brushes.DarkOrange,
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(checkAgainButton, 2);
        checkAgainButton.Bind(Button.CommandProperty, new Binding("CheckDotNetCommand"));
        warningGrid.Children.Add(checkAgainButton);

        var installDotNetButton = new Button
        {
            Content = "INSTALL .NET",
            Padding = new Thickness(12, 6),
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Background = Brushes.DarkOrange,
            Foreground = Brushes.White,
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(installDotNetButton, 3);
        installDotNetButton.Bind(Button.CommandProperty, new Binding("InstallDotNetCommand"));
        warningGrid.Children.Add(installDotNetButton);

        return warning;
    }

    /// <summary>
    /// The two primary buttons follow a pair of opposite flags: the manager button shows on
    /// PackagesDisabled, the package button on PackagesEnabled, so exactly one of them is visible.
    /// </summary>
    private static Border CreateActionCard()
    {
        var card = new Border();
        Grid.SetRow(card, 2);
        card.Classes.Add("elvatia-card");

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        card.Child = actions;

        var installManagerButton = new Button { Content = "INSTALL PACKAGE MANAGER" };
        installManagerButton.Classes.Add("elvatia-primary");
        installManagerButton.Bind(Button.CommandProperty, new Binding("InstallPackageManagerCommand"));
        // Enabled and visible state are bound separately: visibility decides which of the two
        // buttons appears, and CanInstallPackageManager decides whether the shown one can be
        // pressed.
        installManagerButton.Bind(InputElement.IsEnabledProperty, new Binding("CanInstallPackageManager"));
        installManagerButton.Bind(Visual.IsVisibleProperty, new Binding("PackagesDisabled"));
        actions.Children.Add(installManagerButton);

        var installPackageButton = new Button { Content = "INSTALL SELECTED PACKAGE" };
        installPackageButton.Classes.Add("elvatia-primary");
        installPackageButton.Bind(Button.CommandProperty, new Binding("InstallCommand"));
        // CanInstallApp controls only whether the visible package button can be pressed,
        // independently of which of the two buttons is shown.
        installPackageButton.Bind(InputElement.IsEnabledProperty, new Binding("CanInstallApp"));
        installPackageButton.Bind(Visual.IsVisibleProperty, new Binding("PackagesEnabled"));
        actions.Children.Add(installPackageButton);

        return card;
    }

    /// <summary>
    /// This is an instance method because it attaches the window's PackagesExpander_Expanded and
    /// PackagesExpander_Collapsed handlers. The card sits in row 3, the only star-sized row, so it
    /// fills the spare height.
    /// </summary>
    private Border CreatePackagesCard(NameScope nameScope)
    {
        var card = new Border();
        Grid.SetRow(card, 3);
        card.Classes.Add("elvatia-card");
        // The card, its expanded state and the refresh button all follow PackagesEnabled.
        // The panel therefore opens by itself once .NET Framework and the package manager are both
        // ready and closes when either stops being ready.
        card.Bind(Visual.IsVisibleProperty, new Binding("PackagesEnabled"));

        var packagesExpander = new Expander { Name = "PackagesExpander" };
        packagesExpander.Bind(Expander.IsExpandedProperty, new Binding("PackagesEnabled"));
        nameScope.Register("PackagesExpander", packagesExpander);
        packagesExpander.AddHandler(Expander.ExpandedEvent, PackagesExpander_Expanded);
        packagesExpander.AddHandler(Expander.CollapsedEvent, PackagesExpander_Collapsed);
        packagesExpander.Classes.Add("elvatia-expander");
        card.Child = packagesExpander;

        // Title in column 0 and an empty star column 1 that pushes the Refresh button in column 2
        // to the right edge.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var headerText = new TextBlock
        {
            Text = "AVAILABLE PACKAGES",
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(headerText, 0);
        BindResource(headerText, TextBlock.ForegroundProperty, "ElvatiaSlate800Brush");
        headerGrid.Children.Add(headerText);

        var refreshButton = new Button
        {
            Content = "Refresh",
            Padding = new Thickness(8, 4),
            FontSize = 12,
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(refreshButton, 2);
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshPackagesCommand"));
        BindResource(refreshButton, TemplatedControl.BackgroundProperty, "ElvatiaSlate300Brush");
        BindResource(refreshButton, TemplatedControl.ForegroundProperty, "ElvatiaSlate800Brush");
        refreshButton.Bind(InputElement.IsEnabledProperty, new Binding("PackagesEnabled"));
        headerGrid.Children.Add(refreshButton);
        packagesExpander.Header = headerGrid;

        var contentGrid = new Grid();
        packagesExpander.Content = contentGrid;

        var tabs = new TabControl
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        // The selected tab is two-way bound through SelectedTabIndex, whose values follow the
        // Items order below: 0 Elvatia, 1 Other Software, 2 Installed Packages.
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTabIndex"));
        // The styles go into this TabControl's own Styles collection, so they apply only to this
        // control and its tab items, not to other tab controls in the window.
        AddTabStyles(tabs);

        // All three filter boxes bind to the same FilterText property, so text typed on one tab
        // also appears in the others. The three lists likewise share one SelectedPackage.
        tabs.Items.Add(CreatePackageTab(
            "Elvatia",
            CreateFilterBox("Filter packages...", new Thickness(0, 0, 0, 8)),
            CreatePackageListArea("FilteredBradaRens", "Package Installation Not Available", "Searching packages...")));

        tabs.Items.Add(CreatePackageTab(
            "Other Software",
            CreateFilterBox("Filter other software...", new Thickness(0, 0, 0, 8)),
            CreatePackageListArea("FilteredOtherPackages", "Package Installation Not Available", "Searching packages...")));

        // The installed tab puts its filter and a second refresh button side by side. The 8-pixel
        // bottom margin sits on this row, so the filter box gets a right margin instead, to keep
        // it apart from the button.
        var installedFilterRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var installedFilter = CreateFilterBox("Filter installed packages...", new Thickness(0, 0, 8, 0));
        Grid.SetColumn(installedFilter, 0);
        installedFilterRow.Children.Add(installedFilter);
        var refreshInstalledButton = new Button
        {
            Content = "Refresh Installed Packages List",
            Padding = new Thickness(12, 5),
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(refreshInstalledButton, 1);
        refreshInstalledButton.Bind(Button.CommandProperty, new Binding("RefreshInstalledCommand"));
        BindResource(refreshInstalledButton, TemplatedControl.BackgroundProperty, "ElvatiaCardBorderBrush");
        BindResource(refreshInstalledButton, TemplatedControl.ForegroundProperty, "ElvatiaSlate800Brush");
        refreshInstalledButton.Bind(InputElement.IsEnabledProperty, new Binding("PackagesEnabled"));
        installedFilterRow.Children.Add(refreshInstalledButton);

        // This list area uses its own texts, "Package Information Not Available" and "Loading
        // packages...", but the same IsSearching overlay as the other two tabs.
        tabs.Items.Add(CreatePackageTab(
            "Installed Packages",
            installedFilterRow,
            CreatePackageListArea("FilteredInstalledPackages", "Package Information Not Available", "Loading packages...")));

        contentGrid.Children.Add(tabs);

        return card;
    }

    /// <summary>
    /// Overrides the look of the tab strip. When several styles match the same control, the one
    /// added later wins, so the :selected style, added after :pointerover, keeps a hovered selected
    /// tab in its selected colors.
    /// </summary>
    private static void AddTabStyles(TabControl tabs)
    {
        tabs.Styles.Add(new Style(x => x.OfType<TabControl>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
            }
        });

        // Pulling the tab strip's presenter down by one pixel makes the tab headers overlap the
        // top edge of the content border and hides the seam between them.
        tabs.Styles.Add(new Style(x => x.OfType<TabControl>().Child().OfType<ItemsPresenter>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, -1))
            }
        });

        tabs.Styles.Add(new Style(x => x.OfType<TabControl>().Child().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(ContentPresenter.PaddingProperty, new Thickness(0))
            }
        });

        // FontSize and MinHeight are double properties, so their setter values are written as
        // doubles (12d, 28d). ZIndex further down is an int, so 1 is used there. The corner radius
        // rounds only the top corners, so the tabs sit on the content like folder tabs.
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 5)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ElvatiaCardBorderBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate500Brush")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6, 6, 0, 0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });

        // Hover changes only the text color; the background stays the same card-border brush as in
        // the unselected state.
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ElvatiaCardBorderBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate800Brush"))
            }
        });

        // The selected tab takes the content's white background, moves down one more pixel through
        // the -1 bottom margin, and gets ZIndex 1 so it draws over the content's top edge and
        // looks joined to it.
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ElvatiaWhiteBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("ElvatiaOrangeBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, -1)),
                new Setter(Visual.ZIndexProperty, 1)
            }
        });

        // The Template() step reaches inside each selected TabItem's control template to the
        // presenter named PART_ContentPresenter, so that inner presenter is painted white as well,
        // not only the TabItem.
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ElvatiaWhiteBrush"))
            }
        });
    }

    /// <summary>
    /// Wraps a filter row and a list area in a white, padded border under one tab header. It puts
    /// the filter row in grid row 0 itself but relies on listArea having set its own Grid.Row to 1,
    /// as CreatePackageListArea does; a list area without that would land in row 0 on top of the
    /// filter.
    /// </summary>
    private static TabItem CreatePackageTab(string header, Control filterRow, Control listArea)
    {
        // The top-left corner is square so the content meets the first tab header flush, while the
        // other three corners are rounded.
        var content = new Border
        {
            CornerRadius = new CornerRadius(0, 4, 4, 4),
            Padding = new Thickness(12)
        };
        BindResource(content, Border.BackgroundProperty, "ElvatiaWhiteBrush");

        var contentGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(filterRow, 0);
        contentGrid.Children.Add(filterRow);
        contentGrid.Children.Add(listArea);
        content.Child = contentGrid;

        return new TabItem { Header = header, Content = content };
    }

    /// <summary>
    /// The watermark and the margin are the only things that differ between calls. TextBox.Text
    /// binds two-way by default, so typing writes FilterText back to the DataContext.
    /// </summary>
    private static TextBox CreateFilterBox(string watermark, Thickness margin)
    {
        var filterBox = new TextBox
        {
            Watermark = watermark,
            Padding = new Thickness(10, 5),
            CornerRadius = new CornerRadius(4),
            Margin = margin
        };
        filterBox.Bind(TextBox.TextProperty, new Binding("FilterText"));
        BindResource(filterBox, TemplatedControl.BackgroundProperty, "ElvatiaWhiteBrush");
        BindResource(filterBox, TemplatedControl.BorderBrushProperty, "ElvatiaCardBorderBrush");
        filterBox.Bind(InputElement.IsEnabledProperty, new Binding("PackagesEnabled"));
        return filterBox;
    }

    /// <summary>
    /// Three layers share one grid cell, and later children draw on top. The "unavailable" notice
    /// and the list are mutually exclusive: the "!" negates PackagesEnabled. The busy overlay
    /// comes last so it covers whichever of the two is showing.
    /// </summary>
    private static Border CreatePackageListArea(string itemsPath, string unavailableTitle, string busyText)
    {
        // MinHeight 120 keeps the notice or the busy overlay readable when the packages row has
        // little spare height.
        var area = new Border { MinHeight = 120 };
        Grid.SetRow(area, 1);
        var areaGrid = new Grid();
        area.Child = areaGrid;

        var unavailablePanel = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(20)
        };
        unavailablePanel.Bind(Visual.IsVisibleProperty, new Binding("!PackagesEnabled"));
        BindResource(unavailablePanel, Border.BackgroundProperty, "ElvatiaSlate50Brush");

        var unavailableContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        unavailableContent.Children.Add(new TextBlock
        {
            Text = "📦",
            FontSize = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
        var unavailableHeading = new TextBlock
        {
            Text = unavailableTitle,
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        };
        BindResource(unavailableHeading, TextBlock.ForegroundProperty, "ElvatiaSlate600Brush");
        unavailableContent.Children.Add(unavailableHeading);
        var unavailableHint = new TextBlock
        {
            Text = PrerequisiteHint,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(unavailableHint, TextBlock.ForegroundProperty, "ElvatiaSlate500Brush");
        unavailableContent.Children.Add(unavailableHint);
        unavailablePanel.Child = unavailableContent;
        areaGrid.Children.Add(unavailablePanel);

        var packageList = new ListBox
        {
            BorderThickness = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => PackageListItem.BuildPackageItem())
        };
        packageList.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        packageList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPackage"));
        BindResource(packageList, TemplatedControl.BackgroundProperty, "ElvatiaWhiteBrush");
        packageList.Bind(Visual.IsVisibleProperty, new Binding("PackagesEnabled"));
        areaGrid.Children.Add(packageList);

        // Stretching fills the whole shared cell, and a Border with a background catches pointer
        // input. While visible, the overlay therefore covers and blocks the list or the notice
        // under it.
        var busyOverlay = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00)),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // IsSearching is a single property for all three tabs, so a search shows the overlay on
        // every tab at once.
        busyOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsSearching"));
        var busyContent = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        busyContent.Children.Add(new TextBlock
        {
            Text = busyText,
            FontSize = 16,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });
        // Indeterminate mode needs no value, so the overlay shows activity without any progress
        // figure.
        busyContent.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 200,
            Height = 4
        });
        busyOverlay.Child = busyContent;
        areaGrid.Children.Add(busyOverlay);

        return area;
    }

    /// <summary>
    /// The log opens by itself while PackagesDisabled is true, that is, while .NET Framework or
    /// the package manager still has to be installed.
    /// </summary>
    private Border CreateLogCard(NameScope nameScope)
    {
        var card = new Border();
        Grid.SetRow(card, 4);
        card.Classes.Add("elvatia-card");

        var logExpander = new Expander
        {
            Name = "LogExpander",
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        logExpander.Bind(Expander.IsExpandedProperty, new Binding("PackagesDisabled"));
        nameScope.Register("LogExpander", logExpander);
        logExpander.AddHandler(Expander.ExpandedEvent, LogExpander_Expanded);
        logExpander.AddHandler(Expander.CollapsedEvent, LogExpander_Collapsed);
        logExpander.Classes.Add("elvatia-expander");
        card.Child = logExpander;

        // Title, then an empty star spacer, then the two log buttons pushed to the right edge.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        var headerText = new TextBlock
        {
            Text = "INSTALLATION LOG",
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(headerText, 0);
        BindResource(headerText, TextBlock.ForegroundProperty, "ElvatiaSlate800Brush");
        headerGrid.Children.Add(headerText);

        var elvatiaLogButton = new Button
        {
            Content = "Elvatia Log",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(8, 4),
            FontSize = 12,
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(elvatiaLogButton, 2);
        // The log buttons use the window's OpenElvatiaLog and OpenPackageLog through Click instead
        // of bound commands, so they stay enabled whatever the view-model state.
        elvatiaLogButton.Click += OpenElvatiaLog;
        BindResource(elvatiaLogButton, TemplatedControl.BackgroundProperty, "ElvatiaSlate300Brush");
        BindResource(elvatiaLogButton, TemplatedControl.ForegroundProperty, "ElvatiaSlate800Brush");
        headerGrid.Children.Add(elvatiaLogButton);

        var packageLogButton = new Button
        {
            Content = "PkgMgr Log",
            Padding = new Thickness(8, 4),
            FontSize = 12,
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(packageLogButton, 3);
        packageLogButton.Click += OpenPackageLog;
        BindResource(packageLogButton, TemplatedControl.BackgroundProperty, "ElvatiaSlate300Brush");
        BindResource(packageLogButton, TemplatedControl.ForegroundProperty, "ElvatiaSlate800Brush");
        headerGrid.Children.Add(packageLogButton);
        logExpander.Header = headerGrid;

        var contentGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        logExpander.Content = contentGrid;

        var logBorder = new Border { Margin = new Thickness(0, 10, 0, 0) };
        logBorder.Classes.Add("elvatia-content");
        contentGrid.Children.Add(logBorder);

        // Horizontal scrolling is disabled, so the text is measured at the viewport's width and
        // Wrap can break long lines; if horizontal scrolling were allowed, the text would get
        // unlimited width and never wrap. MinHeight 150 keeps some of the log in view whenever it
        // is expanded.
        var logScrollViewer = new ScrollViewer
        {
            Name = "LogScrollViewer",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MinHeight = 150
        };
        // Registered so the scroller can be reached by name from the window's code.
        nameScope.Register("LogScrollViewer", logScrollViewer);
        logBorder.Child = logScrollViewer;

        // SelectableTextBlock lets the user select part of the log, and the context menu below
        // runs CopyLogToClipboard.
        var logText = new SelectableTextBlock
        {
            Padding = new Thickness(12),
            TextWrapping = TextWrapping.Wrap
        };
        // SelectableTextBlock derives from TextBlock, so TextBlock.TextProperty is the property it
        // displays.
        logText.Bind(TextBlock.TextProperty, new Binding("LogText"));
        logText.Classes.Add("elvatia-log");

        var copyLogItem = new MenuItem { Header = "Copy Log to Clipboard" };
        copyLogItem.Click += CopyLogToClipboard;
        logText.ContextMenu = new ContextMenu { Items = { copyLogItem } };
        logScrollViewer.Content = logText;

        return card;
    }

    /// <summary>
    /// The bar sits in the fixed-height row 5, and its MinHeight of 55 matches that row. The
    /// progress bar takes the left column and the status text the star column.
    /// </summary>
    private static Border CreateStatusBar()
    {
        var statusBar = new Border
        {
            Padding = new Thickness(20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            MinHeight = 55
        };
        Grid.SetRow(statusBar, 5);
        BindResource(statusBar, Border.BackgroundProperty, "ElvatiaWhiteBrush");
        BindResource(statusBar, Border.BorderBrushProperty, "ElvatiaSlate300Brush");

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        statusBar.Child = statusGrid;

        // The range is 0 to 100, so Progress is read as a percentage. For example, 3 of 4
        // steps done would be 75. While IsIndeterminate is true, the value is ignored.
        var progressBar = new ProgressBar
        {
            Width = 220,
            Height = 8,
            Minimum = 0,
            Maximum = 100,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(progressBar, 0);
        progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
        progressBar.Bind(RangeBase.ValueProperty, new Binding("Progress"));
        BindResource(progressBar, TemplatedControl.ForegroundProperty, "ElvatiaOrangeBrush");
        statusGrid.Children.Add(progressBar);

        var statusText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 0, 0),
            FontWeight = FontWeight.Medium
        };
        Grid.SetColumn(statusText, 1);
        // Status comes from the DataContext. The star column lets long messages use all the width
        // to the right of the progress bar.
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusText.Classes.Add("elvatia-body");
        statusGrid.Children.Add(statusText);

        return statusBar;
    }
}
