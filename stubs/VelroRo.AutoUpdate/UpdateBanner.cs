// Part of the stand-in for the maker's VelroRo.AutoUpdate package (not served by any registry): a banner
// that shows while an update is available. Its view model may be handed a null updater; it then stays hidden.
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace VelroRo.AutoUpdate.Avalonia;

public sealed class UpdateBannerViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Updater? _updater;

    public UpdateBannerViewModel(Updater updater)
    {
        _updater = updater;
        if (_updater != null) _updater.StateChanged += OnStateChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsVisible => _updater?.State == UpdateState.UpdateAvailable;

    public string Message => _updater?.AvailableVersion is { } version
        ? $"Version {version} is available ({_updater.Channel.ToString().ToLowerInvariant()} channel); you have {_updater.Build.Version}."
        : string.Empty;

    private void OnStateChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
    });

    public void Dispose()
    {
        if (_updater != null) _updater.StateChanged -= OnStateChanged;
    }
}

public sealed class UpdateBanner : Border
{
    private readonly TextBlock _text = new() { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private UpdateBannerViewModel? _model;

    public UpdateBanner()
    {
        Child = _text;
        IsVisible = false;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_model != null) _model.PropertyChanged -= OnModelChanged;
        _model = DataContext as UpdateBannerViewModel;
        if (_model != null) _model.PropertyChanged += OnModelChanged;
        OnModelChanged(null, null);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs? e)
    {
        IsVisible = _model?.IsVisible == true;
        _text.Text = _model?.Message;
    }
}
