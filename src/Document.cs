/*
 * Holds the state of one open tab: its file path, encoding, language, and either a text editor or
 * a hex view. It also keeps a record of the file as it was on disk. SetDiskState records that disk
 * state, and ExternallyChanged compares it with the file as it is now.
 */
namespace LitePad;

internal sealed class Document : IDisposable
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? Path { get; set; }
    public string Name { get; set; } = "제목 없음";
    public EncodingChoice Encoding { get; set; } = EncodingChoice.Default;
    public string Language { get; set; } = "Normal Text";
    public TabPage Page { get; } = new TabPage();
    public Sci? Editor { get; set; }
    public HexView? Hex { get; set; }
    public DocumentSurface? Surface { get; set; }
    public bool Loading { get; set; }
    public bool EncodingChanged { get; set; }
    public bool Recovered { get; set; }
    /// <summary>
    /// The editor is checked first, and the hex view only when there is no editor. With neither,
    /// only the two flags decide.
    /// </summary>
    public bool Dirty => EncodingChanged || Recovered || (Editor?.Modified ?? Hex?.Modified ?? false);
    public long Revision => Editor?.Revision ?? Hex?.Revision ?? 0;
    public string? Snapshot { get; set; }
    public long SnapshotRevision { get; set; }
    public DateTime Stamp { get; set; }
    public long OriginalLength { get; set; }
    public FileState? LoadedState { get; set; }
    public FileState? NotifiedState { get; set; }
    public LogTailer? Monitor { get; set; }
    public bool Monitoring => Monitor is not null;
    public bool FollowTail { get; set; }
    public string? MonitorStatus { get; set; }

    public void SetDiskState(FileState state)
    {
        LoadedState = state;
        NotifiedState = null;
        // A missing file leaves Stamp at default, which still stores the length.
        Stamp = state.Exists ? new DateTime(state.WriteTicks, DateTimeKind.Utc) : default;
        OriginalLength = state.Length;
    }
    /// <summary>
    /// Does nothing for an unsaved tab or a deleted file, so the earlier state is kept.
    /// </summary>
    public void RememberStamp() { if (Path is not null && File.Exists(Path)) SetDiskState(FileState.Read(Path)); }
    public bool ExternallyChanged()
    {
        if (Path is null) return false;
        var current = FileState.Read(Path);
        // A recorded state is compared as a whole. Without one, ticks and length are compared to
        // Stamp and OriginalLength. A file that has disappeared counts as changed.
        return LoadedState is { } loaded ? current != loaded :
            current.Exists ? current.WriteTicks != Stamp.Ticks || current.Length != OriginalLength : true;
    }
    /// <summary>
    /// Only the tab page is disposed. Editor, Hex and Monitor are left to their owners.
    /// </summary>
    public void Dispose() => Page.Dispose();
}

internal record Selection(long Anchor, long Caret);
