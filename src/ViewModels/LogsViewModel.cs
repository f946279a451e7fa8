using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroRo.Markdone.App.Helpers;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.ViewModels;

/// <summary>
/// The log page: the recent lines in memory and the log files on disk.
/// </summary>
public sealed partial class LogsViewModel : ViewModelBase
{
    public ObservableCollection<LogLine> Lines => AppLog.Recent;

    public string Directory => AppLog.Directory;

    [ObservableProperty]
    private IReadOnlyList<FileInfo> _files = [];

    [RelayCommand]
    private void ReloadFiles()
    {
        Files = AppLog.Files();
        OnPropertyChanged(nameof(Directory));
    }

    [RelayCommand]
    private void OpenFolder() => Utils.OpenUrl(AppLog.Directory);
}
