namespace LitePad;

/// <summary>
/// <para>Saved window position, size and maximized state, with a format version.</para>
/// </summary>
internal sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized, int Version = 1);
