using VelroRo.Markdone.App.Services;

namespace VelroRo.Markdone.App.Mcp;

/// <summary>
/// Shared state handed to every MCP tool and resource.
/// </summary>
public sealed class McpContext
{
    /// <summary>
    /// Both references are stored as given, so every tool shares one store and one window callback.
    /// </summary>
    public McpContext(DocumentStore store, Action bringToFront)
    {
        Store = store;
        BringToFront = bringToFront;
    }

    /// <summary>
    /// The open document store.
    /// </summary>
    public DocumentStore Store { get; }

    /// <summary>
    /// Raises the Markdone window.
    /// </summary>
    public Action BringToFront { get; }
}
