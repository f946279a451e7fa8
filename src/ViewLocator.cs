using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelroRo.Markdone.App.ViewModels;

namespace VelroRo.Markdone.App;

// Given ExampleViewModel, builds ExampleView: the view's full type name is the
// view model's with "ViewModel" replaced by "View". This keeps view/model pairing
// declarative without reflection-heavy registration.
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
        {
            return new TextBlock { Text = "No data" };
        }

        // Every "ViewModel" in the name is replaced, including the namespace:
        // VelroRo.Markdone.App.ViewModels.CheckItemViewModel becomes
        // VelroRo.Markdone.App.Views.CheckItemView.
        var viewTypeName = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(viewTypeName);

        if (type is null)
        {
            return new TextBlock { Text = "Not Found: " + viewTypeName };
        }

        // The view needs a public parameterless constructor.
        return (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
