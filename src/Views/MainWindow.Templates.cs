#nullable disable
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using VelroRo.Markdone.App.Services;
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
        new FuncDataTemplate<DocumentTabViewModel>((_, _) => new DocTabView());

    /// <summary>A row of the command palette.</summary>
    public static IDataTemplate PaletteTemplate { get; } =
        new FuncDataTemplate<PaletteItem>((_, _) => PaletteItemTemplate.Build());

    /// <summary>A recent document on the empty page.</summary>
    public static IDataTemplate RecentTemplate { get; } =
        new FuncDataTemplate<string>((_, _) => (Control)XamlClosure_4.Build_3(null));

    /// <summary>A line of the log page.</summary>
    public static IDataTemplate LogTemplate { get; } =
        new FuncDataTemplate<LogLine>((_, _) => (Control)XamlClosure_4.Build_4(null));
}
