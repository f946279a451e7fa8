/*
 * Code-behind for the main window. It connects the view model to platform services (file picker,
 * clipboard, taskbar attention), turns keyboard shortcuts and dropped files into view-model calls,
 * and sizes and focuses the command palette popup. The taskbar attention controller learns of
 * window activation from the constructor, and of arrived documents and preference changes from
 * OnDataContextChanged. Each new data context first drops the handlers on the previous view model.
 * InitializeReading only works once a view model is set, and only the first successful call builds
 * the reading viewport.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using VelroRo.Markdone.App.Controls;
using VelroRo.Markdone.App.ViewModels;
using VelroRo.AutoUpdate.Avalonia;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Views;

public partial class MainWindow : Window
{
    public ReadingViewport? Reading { get; private set; }
    private readonly TaskbarAttentionController _attention;
    /// <summary>
    /// Remembers which view model received the handlers, so DetachAttention removes them from that
    /// one even after Vm already points at a new data context.
    /// </summary>
    private MainWindowViewModel? _attentionVm;
    /// <summary>
    /// Each read builds a new snapshot of the palette popup's open state, root type name, child
    /// size and input focus.
    /// </summary>
    public object PaletteState
    {
        get => new
        {
            IsOpen = PalettePopup.IsOpen,
            Root = TopLevel.GetTopLevel(PalettePopup.Child)?.GetType().Name,
            Width = PalettePopup.Child?.Bounds.Width,
            Height = PalettePopup.Child?.Bounds.Height,
            InputFocused = PaletteBox.IsFocused
        };
    }

    public MainWindow()
    {
        InitializeComponent();
        // The handle is read through a lambda at call time, giving IntPtr.Zero while the window
        // has no platform handle.
        _attention = new(new WindowsTaskbarAttention(() => TryGetPlatformHandle()?.Handle ?? IntPtr.Zero));
        Activated += (_, _) => _attention.ActivationChanged(true);
        Deactivated += (_, _) => _attention.ActivationChanged(false);
        Closed += (_, _) => DetachAttention();
        SizeChanged += (_, _) => UpdateHeaderLayout();
        // Runs once here so the header matches the starting size before any SizeChanged arrives.
        UpdateHeaderLayout();
        DragDrop.SetAllowDrop(this, true);
        // Direct and Bubble together let drags over child controls reach these handlers too.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Passes the current activation state at open, so the controller does not wait for the
        // next Activated or Deactivated event.
        _attention.ActivationChanged(IsActive);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Falls back to the primary screen; with no screen at all, the XAML size stays.
        var display = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (display is null) return;
        var size = InitialWindowSize.Calculate(display.WorkingArea.Size, display.Scaling);
        // Lowering the minimums keeps them from overriding a calculated size that is smaller than
        // they are.
        MinWidth = Math.Min(MinWidth, size.Width);
        MinHeight = Math.Min(MinHeight, size.Height);
        Width = size.Width;
        Height = size.Height;
    }

    private void UpdateHeaderLayout()
    {
        // Below 1050 pixels of client width the document label hides and the toolbar moves to row
        // 1 across five columns with a bottom margin. Otherwise it sits in row 0, column 4.
        var narrow = ClientSize.Width < 1050;
        HeaderDocumentLabel.IsVisible = !narrow;
        Grid.SetRow(HeaderToolbar, narrow ? 1 : 0);
        Grid.SetColumn(HeaderToolbar, narrow ? 0 : 4);
        Grid.SetColumnSpan(HeaderToolbar, narrow ? 5 : 1);
        HeaderToolbar.Margin = narrow ? new Avalonia.Thickness(0, 0, 0, 6) : default;
    }

    public void InitializeReading()
    {
        // With no view model this does nothing, so a caller must invoke it again after DataContext
        // is set. A second call after success is also ignored.
        if (Vm is null || Reading is not null) return;
        Reading = new ReadingViewport(Vm, this);
        ReadingHost.Child = Reading;
        Closed += (_, _) => Reading.Dispose();
    }

    internal void AttachUpdater()
    {
        // Gives every UpdateBanner in the visual tree a new view model, disposing the old one when
        // it is IDisposable.
        foreach (var banner in this.GetVisualDescendants().OfType<UpdateBanner>())
        {
            (banner.DataContext as IDisposable)?.Dispose();
            banner.DataContext = new UpdateBannerViewModel(VelroRo.AutoUpdate.Updater.Current!);
        }
        VelroRo.AutoUpdate.Updater.Current?.MarkHealthy();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching first stops repeated assignments from stacking duplicate handlers.
        DetachAttention();
        _attentionVm = Vm;
        if (Vm is not null)
        {
            Vm.FilePicker = PickFileAsync;
            // When there is no clipboard, this returns a faulted task instead of null, so an
            // awaiting caller gets the exception.
            Vm.Preferences.CopyText = text => Clipboard?.SetTextAsync(text) ?? Task.FromException(new InvalidOperationException("Clipboard is unavailable."));
            Vm.ExternalDocumentReceived += _attention.DocumentArrived;
            Vm.Preferences.PropertyChanged += OnPreferenceChanged;
            _attention.SetEnabled(Vm.Preferences.TaskbarAttentionEnabled);
        }
    }

    private void DetachAttention()
    {
        if (_attentionVm is null) return;
        _attentionVm.ExternalDocumentReceived -= _attention.DocumentArrived;
        _attentionVm.Preferences.PropertyChanged -= OnPreferenceChanged;
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "TaskbarAttentionEnabled") return;
        // Reads the setting from the current view model's Preferences rather than from sender.
        var preferences = Vm?.Preferences;
        if (preferences is not null) _attention.SetEnabled(preferences.TaskbarAttentionEnabled);
    }

    private async Task<string?> PickFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open document",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Markdown")
                {
                    Patterns = ["*.md", "*.markdown", "*.txt"]
                },
                FilePickerFileTypes.All
            ]
        });
        // Null when the picker is cancelled or the chosen file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private void OnPaletteButtonClick(object? sender, RoutedEventArgs e)
    {
        OpenPalette();
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when DroppedFiles.Markdown returns at least one path. Otherwise the
        // drop is refused.
        e.DragEffects = DroppedFiles.Markdown(DroppedPaths(e)).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var markdown = DroppedFiles.Markdown(DroppedPaths(e));
        if (markdown.Count > 0) Vm?.OpenFiles(markdown);
        e.Handled = true;
    }

    /// <summary>
    /// Yields an empty sequence when the drag carries no files. Entries can be null where
    /// TryGetLocalPath finds no local path.
    /// </summary>
    private static IEnumerable<string> DroppedPaths(DragEventArgs e)
        => e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()) ?? [];

    private void OnPaletteOpened(object? sender, EventArgs e)
    {
        if (PalettePopup.Child is { } chrome)
        {
            // Width is capped at 520 and leaves 32 pixels of slack. For a 1200-wide window, width
            // is 520 and the offset is (1200-520)/2-14 = 326. For a 400-wide window, width is 368
            // and the offset is 2.
            chrome.Width = Math.Min(520, Bounds.Width - 32);
            PalettePopup.HorizontalOffset = Math.Max(0, (Bounds.Width - chrome.Width) / 2 - 14);
        }
        // The list gets the window height minus 210, but never less than 100. For example, an
        // 800-high window gives 590.
        PaletteList.MaxHeight = Math.Max(100, Bounds.Height - 210);
        // Focusing the input sends typed keys to the palette box.
        PaletteBox.Focus();
    }

    private void OpenPalette() => Vm?.Palette.Open();

    private void OnPaletteListTapped(object? sender, TappedEventArgs e)
    {
        // The tap has already selected its row; a tap beside the rows runs nothing.
        if (e.Source is Control control && control.GetSelfAndVisualAncestors().OfType<ListBoxItem>().Any())
            Vm?.Palette.RunSelected();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While the palette is open, only Escape, Up, Down and Enter are handled. Every other key
        // goes to the base handler, and the global shortcuts below are skipped.
        if (Vm?.Palette is { IsOpen: true })
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Vm.Palette.Close();
                    e.Handled = true;
                    break;
                case Key.Down:
                    Vm.Palette.MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    Vm.Palette.MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    Vm.Palette.RunSelected();
                    e.Handled = true;
                    break;
            }
            if (!e.Handled) base.OnKeyDown(e);
            return;
        }
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (control && e.Key == Key.K) { OpenPalette(); e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.O when control:
                Vm?.OpenCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F5:
                Vm?.ReloadCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.W when control:
                Vm?.CloseTabCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Tab when control:
                Vm?.NextTabCommand.Execute(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? "-1" : "1");
                e.Handled = true;
                break;
            // This Shift case must stay above the plain Ctrl+L case, because the switch takes the
            // first case that matches.
            case Key.L when control && e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                Vm?.CycleThemeCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.L when control:
                Vm?.ToggleLogsCommand.Execute(null);
                e.Handled = true;
                break;
            // Outside reading mode this changes the font size. In reading mode it zooms instead.
            // With no view model, neither call does anything.
            case Key.OemPlus or Key.Add when control:
                if (Vm?.ReadingMode == false)
                    Vm?.ChangeFontSizeCommand.Execute("1");
                else Vm?.ZoomReading(1);
                e.Handled = true;
                break;
            case Key.OemMinus or Key.Subtract when control:
                if (Vm?.ReadingMode == false)
                    Vm?.ChangeFontSizeCommand.Execute("-1");
                else Vm?.ZoomReading(-1);
                e.Handled = true;
                break;
            // Ctrl+0 is handled only in reading mode, where it passes 0 to ZoomReading. Otherwise
            // the key is left unhandled.
            case Key.D0 or Key.NumPad0 when control:
                if (Vm?.ReadingMode == true) { Vm.ZoomReading(0); e.Handled = true; }
                break;
        }
        // Runs even after a shortcut has marked the event handled.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Maps key names given as strings to the same actions as OnKeyDown. Here the zoom keys always
    /// call ZoomReading whatever the mode, F5 has no mapping, and shift only changes "tab" and "l".
    /// </summary>
    public void HandleReadingKey(string key, bool shift)
    {
        switch (key)
        {
            case "+" or "=": Vm?.ZoomReading(1); break;
            case "-": Vm?.ZoomReading(-1); break;
            case "0": Vm?.ZoomReading(0); break;
            case "k": OpenPalette(); break;
            case "o": Vm?.OpenCommand.Execute(null); break;
            case "w": Vm?.CloseTabCommand.Execute(null); break;
            case "tab": Vm?.NextTabCommand.Execute(shift ? "-1" : "1"); break;
            case "l" when shift: Vm?.CycleThemeCommand.Execute(null); break;
            case "l": Vm?.ToggleLogsCommand.Execute(null); break;
        }
    }

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on a button, or inside one, does not start a window drag, so header buttons stay
        // clickable.
        if (e.Source is Control control && control.GetSelfAndVisualAncestors().OfType<Button>().Any())
            return;
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
