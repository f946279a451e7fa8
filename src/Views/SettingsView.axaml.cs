/*
 * Code-behind for a user control that adds no logic beyond loading its markup.
 */
using Avalonia.Controls;
using VelroRo.Markdone.App.Services;
using VelroRo.Markdone.App.ViewModels;

namespace VelroRo.Markdone.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
