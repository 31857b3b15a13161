namespace Seamless.Client;

/// <summary>
/// One observation of the connection: where it stands, how well the network
/// does, and the reconnect path in progress.
/// </summary>
/// <param name="Since">when this state began.</param>
public sealed record LinkStatus(
    LinkState State,
    int? LatencyMs = null,
    int SilentMs = 0,
    int Attempt = 0,
    DateTime? NextRetryUtc = null,
    string Detail = null,
    DateTime? Since = null);
