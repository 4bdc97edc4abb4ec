/*
 * Holds the data shapes for recorded macros: a step pairs a kind with payload fields, a saved
 * macro groups steps under an id and name, and a file record keeps a last step list beside the
 * saved macros.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LitePad;

internal enum MacroStepKind
{
    Command,
    Char,
    Key,
    Find,
    Replace,
    InsertNumber,
    InsertGuid,
    InsertDateTime,
    Macro,
    ReplaceAll,
    ConvertEol,
    Format,
    SortLines,
    Column,
}

internal sealed record MacroStep
{
    public MacroStepKind Kind { get; init; }
    public int Message { get; init; }
    public long WParam { get; init; }
    public long LParam { get; init; }
    public byte[]? Data { get; init; }
    public string Query { get; init; } = "";
    public string Replacement { get; init; } = "";
    public int Flags { get; init; }
    public bool Backwards { get; init; }
    public bool Wrap { get; init; }
    public bool Descending { get; init; }
    public bool Number { get; init; }
    /// <summary>
    /// Start and Increment default to 1, unlike the other numeric fields, which default to 0.
    /// </summary>
    public long Start { get; init; } = 1;
    public long Increment { get; init; } = 1;
}

internal sealed record SavedMacro(string Id, string Name, List<MacroStep> Steps)
{
    /// <summary>
    /// Replaces the record's generated member listing, so the object prints as its name alone.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record MacroFile(int Version, List<MacroStep> Last, List<SavedMacro> Saved);

internal sealed record MacroRunResult(long Completed, string Reason, bool Cancelled);
