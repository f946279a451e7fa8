using Avalonia.Controls;

namespace VelroRo.Markdone.App.Views;

public partial class ChecklistView : UserControl
{
    /// <summary>
    /// Built by ViewLocator through Activator, so this parameterless constructor must stay public.
    /// </summary>
    public ChecklistView()
    {
        InitializeComponent();
    }
}
