namespace Seamless.Core;

/// <summary>
/// The cursor shown over the app's windows changed to the named system cursor.
/// </summary>
public sealed record CursorChanged(string Name) : Message;
