/*
 * Shared base for the app's view models, supplying ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace VelroRo.Markdone.App.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
