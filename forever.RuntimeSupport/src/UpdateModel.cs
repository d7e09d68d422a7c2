namespace forever.RuntimeSupport;

/// <summary>
/// The outcome of comparing the installed client with what the update
/// directory offers.
/// </summary>
public enum ClientUpdateState
{
    /// <summary>The installed client is current.</summary>
    UpToDate,
    /// <summary>A newer client exists but is not required.</summary>
    Optional,
    /// <summary>The client must be updated.</summary>
    Required,
    /// <summary>The update directory could not be reached.</summary>
    Unavailable,
}

/// <summary>
/// Whether a server's identity key matches the one pinned before.
/// </summary>
public enum ServerTrust
{
    /// <summary>The server matches the pinned key.</summary>
    Trusted,
    /// <summary>No key was pinned for this server yet.</summary>
    FirstUse,
    /// <summary>The server's key differs from the pinned one.</summary>
    Mismatch,
}
