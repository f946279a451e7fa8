/*
 * Event arguments that pair a change kind with the document it concerns, both set on construction.
 */
namespace VelroRo.Markdone.App.Services;

public sealed class DocumentChange : EventArgs
{
    public DocumentChange(DocumentChangeKind kind, MarkdownDocument document)
    {
        Kind = kind;
        Document = document;
    }

    public DocumentChangeKind Kind { get; }

    public MarkdownDocument Document { get; }
}
