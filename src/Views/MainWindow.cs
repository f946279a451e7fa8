/*
 * Builds in code the visual for one list row: a seven-column grid holding an icon, a trimmed
 * title, a faint group label and a shortcut badge. Each part binds to a property of the row's data
 * context, and the badge hides itself when there is no shortcut.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace VelroRo.Markdone.App.Views
{
    public partial class MainWindow : global::Avalonia.Controls.Window
    {
        private static class PaletteItemTemplate
        {
            public static Control Build()
            {
                // Columns 1, 3 and 5 are fixed 10-pixel gaps, and the star column takes the rest,
                // so only the title shrinks and trims with an ellipsis while the group and badge
                // keep their natural width.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("18,10,*,10,Auto,10,Auto")
                };

                var icon = new Projektanker.Icons.Avalonia.Icon
                {
                    FontSize = 12.0,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                Grid.SetColumn(icon, 0);
                icon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("Icon"));
                // A dynamic resource makes the icon brush follow later changes to the resource.
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
                grid.Children.Add(icon);

                var title = new TextBlock
                {
                    FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(title, 2);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                grid.Children.Add(title);

                var category = new TextBlock
                {
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(category, 4);
                category.Classes.Add("faint");
                category.Bind(TextBlock.TextProperty, new Binding("Group"));
                grid.Children.Add(category);

                var shortcutBorder = new Border();
                Grid.SetColumn(shortcutBorder, 6);
                shortcutBorder.Classes.Add("kbd");
                // With Shortcut null or "", the converter yields false and the Auto column 6
                // collapses to zero width.
                shortcutBorder.Bind(Visual.IsVisibleProperty, new Binding("Shortcut")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                var shortcutText = new TextBlock();
                shortcutText.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
                shortcutBorder.Child = shortcutText;
                grid.Children.Add(shortcutBorder);

                // No binding has a source yet; all resolve against the data context given to the
                // returned grid.
                return grid;
            }
        }
    }
}
