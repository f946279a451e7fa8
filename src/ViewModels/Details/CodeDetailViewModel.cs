/*
 * View model for a code block's detail view. It holds the trimmed code text and an optional
 * language label, and offers a command that copies the text to the main window's clipboard.
 */
using VelroRo.Markdone.App.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace VelroRo.Markdone.App.ViewModels.Details
{
    public sealed partial class CodeDetailViewModel : ViewModelBase
    {
        public CodeDetailViewModel(string text, string? language)
        {
            Text = text.TrimEnd();
            // A blank or whitespace-only language becomes null, so LanguageLabel shows TEXT.
            Language = string.IsNullOrWhiteSpace(language) ? null : language.Trim();
        }
        public string Text { get; }
        public string? Language { get; }
        public string LanguageLabel => (Language ?? "text").ToUpperInvariant();
        [ObservableProperty]
        private bool _copied;
        [RelayCommand]
        private async Task CopyAsync()
        {
            // Without a desktop lifetime or main window there is no clipboard, so nothing is
            // copied and Copied stays false.
            if (Clipboard is not { } clipboard) return;
            await clipboard.SetTextAsync(Text);
            Copied = true;
        }
        private static Avalonia.Input.Platform.IClipboard? Clipboard =>
            (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
    }
}
