namespace Seamless.Core;

/// <summary>
/// Caret (text cursor) moved in window Id; X/Y/W/H is the caret rectangle in screen pixels. All zero when
/// the caret is hidden or gone.
/// </summary>
public sealed record CaretChanged(int Id, int X, int Y, int W, int H) : Message;
