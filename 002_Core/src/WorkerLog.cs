/*
 * Concrete message records sent over the socket. Each derives from Message, so its class name
 * becomes the Type value that MessageConverter.Read dispatches on. A new record also needs a
 * matching case there, or reading it throws.
 */
namespace Seamless.Core;

public sealed record WorkerLog(string Level, string Category, string Text) : Message;

public sealed record WorkerShutdown() : Message;

public sealed record WorkerHold(bool Hold) : Message;

public sealed record MouseInput(int Id, string Action, string Button, int X, int Y, int Delta) : Message;

public sealed record KeyInput(bool Down, int Vk) : Message;

public sealed record TextInput(string Text) : Message;

public sealed record ResizeRequest(int Id, int Width, int Height) : Message;

public sealed record CloseRequest(int Id) : Message;

public sealed record FocusRequest(int Id) : Message;

public sealed record RefreshRequest(int Id) : Message;

/// <summary>
/// StagedPath and Folder have defaults, so they are optional when constructing.
/// </summary>
public sealed record FileDialogResult(int DialogId, string LocalPath, string StagedPath = null, bool Folder = false)
    : Message;
