using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.ViewModels;

public sealed partial class DocumentTabViewModel : ViewModelBase, IDisposable
{
    /// <summary>How long the highlight lasts.</summary>
    public static readonly TimeSpan HighlightDuration = TimeSpan.FromSeconds(1.5);

    private IDisposable? _highlightTimer;
    private int _highlightGeneration;

    [ObservableProperty] private bool _isHighlighted;
    [ObservableProperty] private bool _isActive;

    public DocumentTabViewModel(MarkdownDocument document,
                                Action<DocumentTabViewModel> focus,
                                Action<DocumentTabViewModel> close)
    {
        Document = document;
        FocusCommand = new RelayCommand(() => focus(this));
        CloseCommand = new RelayCommand(() => close(this));
        Refresh();
    }

    public MarkdownDocument Document { get; }

    public string Id => Document.Id;

    /// <summary>True when the document was opened by an agent.</summary>
    public bool IsAgent => Document.Source == DocumentSource.Agent;

    /// <summary>The tooltip: the file's path, plus the agent that opened it, if any.</summary>
    public string Tip => Document.Agent is null
        ? Document.FilePath
        : $"{Document.FilePath}\nfrom {Document.Agent}";

    /// <summary>The file's name alone.</summary>
    public string FileName => Path.GetFileName(Document.FilePath);

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _progress = "";

    public IRelayCommand FocusCommand { get; }
    public IRelayCommand CloseCommand { get; }

    /// <summary>Highlights this tab for <see cref="HighlightDuration"/>; a timer left over
    /// from an earlier call does nothing.</summary>
    public void Highlight(IClock clock, Action<Action> dispatch)
    {
        _highlightTimer?.Dispose();
        // Each call takes a new generation, so a callback from an earlier timer that still runs
        // after that timer was disposed sees a stale number and cannot end this newer highlight.
        var generation = ++_highlightGeneration;
        // Setting false first makes the following true assignment raise a change even when the tab
        // is already highlighted.
        IsHighlighted = false;
        IsHighlighted = true; // toggle so the highlight restarts on every call
        _highlightTimer = clock.Schedule(HighlightDuration, () => dispatch(() =>
        {
            if (generation != _highlightGeneration)
                return;
            IsHighlighted = false;
            _highlightTimer?.Dispose();
            _highlightTimer = null;
        }));
    }

    public void Dispose()
    {
        // Bumping the generation makes any pending timer callback return without touching state
        // after disposal.
        _highlightGeneration++;
        _highlightTimer?.Dispose();
        _highlightTimer = null;
        IsHighlighted = false;
    }

    public void Refresh()
    {
        Title = Document.Title;
        var (done, total) = Document.Progress;
        // A document with no checklist items shows nothing; 3 of 5 done shows "3/5".
        Progress = total == 0 ? "" : $"{done}/{total}";
    }
}
