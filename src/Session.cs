namespace LitePad;

/// <summary>
/// The manifest SessionStore writes as session.json: the open documents in tab order and the view toggles.
/// </summary>
internal sealed class Session
{
    public int Version { get; set; } = 1;
    public int Active { get; set; }
    public List<SessionDocument> Documents { get; set; } = [];
    public bool WhiteSpace { get; set; }
    public bool EolVisible { get; set; }
    public bool ControlsVisible { get; set; }
    public bool AutoIndent { get; set; } = true;
}

/// <summary>
/// One tab: Snapshot names the recovery copy of unsaved or untitled text; Stamp and OriginalLength describe
/// the file on disk as it was when the edits began.
/// </summary>
internal sealed class SessionDocument
{
    public string Id { get; set; } = "";
    public string? Path { get; set; }
    public string Name { get; set; } = "";
    public EncodingChoice Encoding { get; set; } = EncodingChoice.Default;
    public string Language { get; set; } = "normal";
    public DocumentViewMode ViewMode { get; set; }
    public bool Binary { get; set; }
    public bool Dirty { get; set; }
    public string? Snapshot { get; set; }
    public long Caret { get; set; }
    public long Anchor { get; set; }
    public long FirstLine { get; set; }
    public List<Selection> Selections { get; set; } = [];
    public bool Wrap { get; set; }
    public int Eol { get; set; }
    public int Zoom { get; set; }
    public DateTime Stamp { get; set; }
    public long OriginalLength { get; set; }
}
