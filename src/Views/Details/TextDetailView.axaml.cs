namespace VelroRo.Markdone.App.Views.Details;

using Avalonia.Controls;

/// <summary>
/// A markdown fragment placed between checklist items to give them context,
/// rendered with the shared Markdown presenter so links and emphasis work.
/// </summary>
public partial class TextDetailView : UserControl {
	/// <summary>
	/// The markup takes BasePath from the enclosing window's view model, not from this view's
	/// DataContext.
	/// </summary>
	public TextDetailView() => InitializeComponent();
}
