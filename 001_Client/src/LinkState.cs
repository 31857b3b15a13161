namespace Seamless.Client;

public enum LinkState
{
    /// <summary>Not connected yet: nothing has been tried.</summary>
    Offline,
    /// <summary>The first connection.</summary>
    Connecting,
    /// <summary>Connected, normal mode.</summary>
    Online,
    /// <summary>The connection was lost and is being restored.</summary>
    Reconnecting,
    /// <summary>The server cannot be reached: the first start timed out, or the reconnection gave up.</summary>
    Failed,
    /// <summary>Closed normally.</summary>
    Closed,
    /// <summary>The server ended the session on purpose (logoff, taken by another device or window).</summary>
    Ended,
}
