namespace Seamless.Core;

/// <summary>
/// The user began an interactive edge/corner resize of the window.
/// Hit is the WM_NC* hit-test code at grab time.
/// </summary>
public sealed record MoveSizeStart(int Id, int Hit) : Message;
