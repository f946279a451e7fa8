#nullable disable
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using VelroRo.Markdone.App.ViewModels;

namespace VelroRo.Markdone.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The tab strip lays its tabs out in a single horizontal row.
    /// </summary>
    public static ITemplate<Panel> TabStripPanel { get; } =
        new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Each open document is shown in the strip as a <see cref="DocTabView"/>.
    /// </summary>
    public static IDataTemplate TabTemplate { get; } =
        new FuncDataTemplate<MarkdownTabViewModel>((_, _) => new DocTabView());
}
