namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Where an open document came from: a file of the user's, or an agent's push into the inbox.
/// </summary>
public enum DocumentSource
{
    File,
    Agent,
}

/// <summary>
/// What happened to the open set.
/// </summary>
public enum DocumentChangeKind
{
    Opened,
    Closed,
    Focused,
    Reloaded,
    Arrived,
}

/// <summary>
/// The outcome of a tick: written, already so, its line gone from the file, or refused.
/// </summary>
public enum TickStatus
{
    Changed,
    Unchanged,
    Missing,
    Refused,
}
