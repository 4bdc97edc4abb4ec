namespace LitePad;

/// <summary>
/// One aligned line pair of a comparison, with a numeric Kind code.
/// </summary>
record DiffRow(int Left, int Right, int Kind);

/// <summary>
/// Names for DiffRow.Kind: 0 pairs equal lines, 3 pairs a changed line with its counterpart (1 and 2 are
/// left-only and right-only rows).
/// </summary>
static class DiffKind
{
    public const int Same = 0, Modified = 3;
}
