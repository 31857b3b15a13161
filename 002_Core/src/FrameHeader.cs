namespace Seamless.Core;

/// <summary>
/// Cabeçalho de um pedaço de quadro: identificador do quadro, área do pedaço dentro do quadro completo,
/// tamanho desse quadro, se outro pedaço do mesmo quadro segue (<see cref="More"/>) e, quando
/// <see cref="Scroll"/> é verdadeiro, o deslocamento (<see cref="Dx"/>, <see cref="Dy"/>) do quadro
/// anterior.
/// </summary>
public readonly record struct FrameHeader(
    int Id, int X, int Y, int W, int H, int FullW, int FullH,
    bool More = false, bool Scroll = false, int Dx = 0, int Dy = 0);
