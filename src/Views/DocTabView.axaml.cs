#nullable disable
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelroRo.Markdone.App.Views;

/// <summary>
/// A tab: its title, token and kind icon, and a close button.
/// </summary>
public partial class DocTabView : UserControl
{
    /// <summary>
    /// Loads the paired markup, whose bindings expect a DocumentTabViewModel data context.
    /// </summary>
    public DocTabView() => AvaloniaXamlLoader.Load(this);
}
