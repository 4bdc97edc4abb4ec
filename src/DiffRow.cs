namespace LitePad;

/// <summary>
/// One aligned line pair of a comparison, with a numeric Kind code.
/// </summary>
record DiffRow(int Left, int Right, int Kind);
