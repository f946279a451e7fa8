/*
 * View models for plain text detail, which holds markdown spans, and heading detail, which picks a
 * font size from the heading level.
 */
using VelroRo.Markdone.App.Models;
namespace VelroRo.Markdone.App.ViewModels.Details
{
    public sealed class TextDetailViewModel : ViewModelBase
    {
        public TextDetailViewModel(IReadOnlyList<MarkdownSpan> spans) { Spans = spans; }
        public IReadOnlyList<MarkdownSpan> Spans { get; }
    }
    public sealed class HeadingDetailViewModel : ViewModelBase
    {
        public HeadingDetailViewModel(string text, int level)
        {
            Text = text;
            Level = level;
        }
        public string Text { get; }
        public int Level { get; }
        /// <summary>
        /// Levels 1 and 2 (and zero or negative values) give 15, level 3 gives 13.5, and level 4
        /// and above give 12.5.
        /// </summary>
        public double FontSize => Level switch { <= 2 => 15, 3 => 13.5, _ => 12.5 };
    }
}
