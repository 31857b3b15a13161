namespace Seamless.Core;

/// <summary>
/// The presentation relays a pointer drag of window Id by Dx/Dy pixels.
/// </summary>
public sealed record MoveRequest(int Id, int Dx, int Dy) : Message;
