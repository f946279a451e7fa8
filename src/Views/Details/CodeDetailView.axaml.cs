/*
 * Avalonia user control whose constructor loads the layout defined in its XAML markup.
 */
using Avalonia.Controls;

namespace VelroRo.Markdone.App.Views.Details;

public partial class CodeDetailView : UserControl
{
    public CodeDetailView()
    {
        InitializeComponent();
    }
}
