/*
 * Builds two shared Avalonia data templates that show an item's Name or Version property as
 * medium-weight text in a theme brush.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ElneRel;

public partial class MainWindow : Window
{
    private static readonly IDataTemplate PackageNameTemplate = CreateTextTemplate("Name");

    private static readonly IDataTemplate PackageVersionTemplate = CreateTextTemplate("Version");

    private static IDataTemplate CreateTextTemplate(string propertyPath)
    {
        // The item argument is ignored; the path binding resolves against the TextBlock's
        // DataContext instead.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.Medium
            };
            text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(propertyPath));
            // A dynamic resource lets the text colour follow later changes to that brush resource.
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ElvatiaSlate800Brush"));
            return text;
        });
    }
}
