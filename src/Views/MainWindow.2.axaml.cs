/*
 * Builds two item templates for the main window in code: a button for a recent-file entry and a
 * four-column row for a log entry. Each static builder creates fresh controls, sets style classes
 * and sizes, and binds them to the item that becomes their data context; neither uses the service
 * provider it receives. The button reaches up to the hosting window for its command, while the row
 * binds only to the entry's own properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Interactivity;
using Avalonia.Data;
using Avalonia.Layout;

namespace VelroRo.Markdone.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Parameter, tooltip and text all bind with an empty path, so each receives the whole item
        /// rather than one of its properties.
        /// </summary>
        public static object Build_3(global::System.IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("ghost");
            button.HorizontalAlignment = HorizontalAlignment.Center;
            // The command sits on the window's data context, not on the item, so the binding walks
            // up to the nearest ancestor Window and reads DataContext.OpenRecentCommand from it.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenRecentCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                    AncestorLevel = 1
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(ToolTip.TipProperty, new Binding());

            var text = new TextBlock();
            button.Content = text;
            text.Classes.Add("mono");
            text.FontSize = 11d;
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            // Trimming takes effect only because MaxWidth caps the text: past 420 pixels the end
            // becomes an ellipsis, while the tooltip still shows the full value.
            text.MaxWidth = 420d;

            return button;
        }

        public static object Build_4(global::System.IServiceProvider serviceProvider)
        {
            // The three fixed columns take 70 + 44 + 110 = 224 pixels, and the star column gives
            // the message all the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(70d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(44d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(110d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                }
            };

            var time = new TextBlock();
            grid.Children.Add(time);
            Grid.SetColumn(time, 0);
            time.Classes.Add("mono");
            time.Classes.Add("muted");
            time.FontSize = 11d;
            time.VerticalAlignment = VerticalAlignment.Center;
            time.Bind(TextBlock.TextProperty, new Binding("TimeText"));

            var level = new TextBlock();
            grid.Children.Add(level);
            Grid.SetColumn(level, 1);
            level.FontSize = 10d;
            level.VerticalAlignment = VerticalAlignment.Center;
            level.Bind(TextBlock.TextProperty, new Binding("LevelText"));
            level.Classes.Add("mono");
            // Both class bindings apply independently, so an entry with IsError and IsWarning both
            // true gets both classes.
            level.BindClass("error", new Binding("IsError"), null);
            level.BindClass("accent", new Binding("IsWarning"), null);

            var source = new TextBlock();
            grid.Children.Add(source);
            Grid.SetColumn(source, 2);
            source.Classes.Add("mono");
            source.Classes.Add("muted");
            source.FontSize = 11d;
            source.VerticalAlignment = VerticalAlignment.Center;
            source.Bind(TextBlock.TextProperty, new Binding("Source"));
            source.TextTrimming = TextTrimming.CharacterEllipsis;

            var message = new TextBlock();
            grid.Children.Add(message);
            Grid.SetColumn(message, 3);
            message.FontSize = 11.5;
            message.VerticalAlignment = VerticalAlignment.Center;
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            message.TextTrimming = TextTrimming.CharacterEllipsis;
            // The message is trimmed in its column, so the tooltip is where the full text can be
            // read.
            message.Bind(ToolTip.TipProperty, new Binding("Message"));

            return grid;
        }
    }
}
