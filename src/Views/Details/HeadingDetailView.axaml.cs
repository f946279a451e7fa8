/*
 * Avalonia user control whose constructor builds its visual tree from the paired XAML.
 */
using Avalonia.Controls;

namespace VelroRo.Markdone.App.Views.Details;

public partial class HeadingDetailView : UserControl
{
    public HeadingDetailView()
    {
        InitializeComponent();
    }
}
