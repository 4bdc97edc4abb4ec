// Part of the Scintilla stand-in (see ScintillaControl.cs): the UTF-8 byte document with its line
// index, styles, fold data and undo history, shared by views through reference-counted handles.
namespace Scintilla;

internal struct LineData
{
    public int Level, Markers, Flags, State;
    public string? Margin;
}

internal sealed class Doc
{
    public const int Hidden = 1, Contracted = 2, Base = 0x400, Header = 0x2000;
    static readonly Dictionary<nint, Doc> all = [];
    static long nextHandle = 0x10000;
    public readonly nint Handle = (nint)(nextHandle += 16);
    int refs = 1;

    public readonly Gap<byte> Text;
    public Gap<byte>? Styles;
    // Line starts use Scintilla's step trick: starts past `step` still lack `stepDelta`, so a run of
    // edits moving through the document only touches the lines between consecutive edits.
    readonly Gap<long> starts = new();
    public readonly Gap<LineData> Data = new();
    int step;
    long stepDelta;
    public int EolMode, HiddenCount;
    public bool ReadOnly;
    public Lexer? Lexer;
    public int StyledLine;
    public readonly List<ScintillaControl> Views = [];
    bool pendingCr;

    public Doc(int capacity = 16)
    {
        Text = new Gap<byte>(capacity);
        starts.Insert(0, 0L, 1);
        Data.Insert(0, new LineData { Level = Base }, 1);
        all[Handle] = this;
    }

    public static Doc? From(nint handle) => all.TryGetValue(handle, out var d) ? d : null;
    public void AddRef() => refs++;
    public void Release() { if (--refs == 0) all.Remove(Handle); }

    public long Length => Text.Count;
    public int Lines => starts.Count;
    public byte this[long p] => Text[(int)p];

    public long LineStart(long line) => line <= 0 ? 0 : line >= Lines ? Length : starts[(int)line] + (line > step ? stepDelta : 0);

    public int LineOf(long pos)
    {
        int lo = 0, hi = Lines - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (LineStart(mid) <= pos) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>End of the line's text, before its line end.</summary>
    public long LineEnd(long line)
    {
        if (line >= Lines - 1) return Length;
        long end = LineStart(line + 1), start = LineStart(line);
        if (end > start && this[end - 1] == '\n') end--;
        if (end > start && this[end - 1] == '\r') end--;
        return end;
    }

    public byte[] Bytes(long start, long length)
    {
        var result = new byte[length];
        Text.CopyTo((int)start, result, 0, (int)length);
        return result;
    }

    bool IsLineStart(long q)
    {
        byte b = this[q - 1];
        return b == '\n' || b == '\r' && (q == Length || this[q] != '\n');
    }

    // Lines after `line` move by delta.
    void Shift(int line, long delta)
    {
        if (delta == 0) return;
        if (stepDelta == 0) { step = line; stepDelta = delta; return; }
        if (line >= step)
        {
            for (int i = step + 1; i <= line && i < Lines; i++) starts[i] += stepDelta;
            step = line; stepDelta += delta;
        }
        else if (step - line < 4096 + Lines / 16)
        {
            // Stepping back: the lines passed over join the ones still lacking the pending delta.
            for (int i = line + 1; i <= step; i++) starts[i] -= stepDelta;
            step = line; stepDelta += delta;
        }
        else
        {
            for (int i = step + 1; i < Lines; i++) starts[i] += stepDelta;
            step = line; stepDelta = delta;
        }
    }

    void InsertLines(int at, List<long> positions)
    {
        if (positions.Count == 0) return;
        var raw = positions.ToArray();
        if (at <= step) step += raw.Length;
        else for (int i = 0; i < raw.Length; i++) raw[i] -= stepDelta;
        starts.Insert(at, raw, 0, raw.Length);
        Data.Insert(at, new LineData { Level = Data[at - 1].Level & 0xFFF }, raw.Length);
    }

    void RemoveLines(int at, int n)
    {
        if (n <= 0) return;
        if (at + n - 1 <= step) step -= n;
        else if (at <= step) step = at - 1;
        for (int i = at; i < at + n; i++) if ((Data[i].Flags & Hidden) != 0) HiddenCount--;
        starts.Delete(at, n);
        Data.Delete(at, n);
    }

    /// <summary>Replaces [pos, pos + del) by n bytes of source and keeps the line index right; returns lines added.</summary>
    int Raw(long pos, int del, byte[]? source, int offset, int n)
    {
        int first = LineOf(pos);
        if (!(first > 0 && LineStart(first) == pos)) first++;
        int last = LineOf(pos + del);
        Shift(last, n - del);
        int removed = Math.Max(0, last - first + 1);
        RemoveLines(first, removed);
        Text.Delete((int)pos, del); Styles?.Delete((int)pos, del);
        if (n > 0) { Text.Insert((int)pos, source!, offset, n); Styles?.Insert((int)pos, 0, n); }
        var found = new List<long>();
        for (long q = Math.Max(pos, 1); q <= pos + n; q++) if (IsLineStart(q)) found.Add(q);
        InsertLines(first, found);
        StyledLine = Math.Min(StyledLine, Math.Max(0, first - 1));
        Revision++;
        return found.Count - removed;
    }

    public static long Revisions;
    public long Revision = ++Revisions;

    // ---- Undo ----
    struct Action { public bool Insert, Start, Typing; public long Pos; public byte[] Bytes; }
    readonly List<Action> actions = [];
    int current, savePoint, depth;
    bool groupStarted, undoing, wasModified;
    public bool Collect = true;
    public bool Modified => current != savePoint;
    public bool CanUndo => current > 0;
    public bool CanRedo => current < actions.Count;

    void Record(bool insert, long pos, byte[] bytes, bool typing)
    {
        if (!Collect || undoing) return;
        if (current < actions.Count)
        {
            actions.RemoveRange(current, actions.Count - current);
            if (savePoint > current) savePoint = -1;
        }
        bool start;
        if (depth > 0) { start = !groupStarted; groupStarted = true; }
        else
        {
            var prev = current > 0 ? actions[current - 1] : default;
            start = !(typing && prev.Typing && prev.Insert && insert && prev.Pos + prev.Bytes.Length == pos);
        }
        actions.Add(new Action { Insert = insert, Start = start, Typing = typing, Pos = pos, Bytes = bytes });
        current++;
    }

    public void BeginGroup() { if (depth++ == 0) groupStarted = false; }
    public void EndGroup() { if (depth > 0) depth--; }
    public void SetSavePoint() { savePoint = current; CheckSavePoint(); }

    public void EmptyUndo()
    {
        bool modified = Modified;
        actions.Clear(); current = 0; groupStarted = false;
        // An edited document stays modified: emptying the history must not make it look saved.
        savePoint = modified ? -1 : 0;
    }

    void CheckSavePoint()
    {
        if (Modified == wasModified) return;
        wasModified = Modified;
        foreach (var v in Views.ToArray()) v.SavePointChanged(wasModified);
    }

    public bool Insert(long pos, byte[] data, int offset, int n, bool typing = false)
    {
        // A read-only document makes the edit return false with no notification at all, whereas
        // Scintilla raises SCN_MODIFYATTEMPTRO (2004) when something tries to change a read-only
        // document.
        if (ReadOnly) return false;
        if (n <= 0) return true;
        var copy = new byte[n];
        Array.Copy(data, offset, copy, 0, n);
        Record(true, pos, copy, typing);
        int added = Raw(pos, 0, copy, 0, n);
        // Redo runs with undoing set, so redone changes are flagged 0x20 (SC_PERFORMED_UNDO) like
        // undone ones; Scintilla marks them SC_PERFORMED_REDO (0x40). The SC_STARTACTION and
        // SC_LASTSTEPINUNDOREDO flags that Scintilla adds during undo and redo are never set here.
        Notify(true, pos, n, added, undoing ? 0x20 : 0x10);
        return true;
    }

    public bool Delete(long pos, long n)
    {
        if (ReadOnly) return false;
        if (n <= 0) return true;
        Record(false, pos, Bytes(pos, n), false);
        int added = Raw(pos, (int)n, null, 0, 0);
        Notify(false, pos, n, added, undoing ? 0x20 : 0x10);
        return true;
    }

    void Notify(bool insert, long pos, long n, int linesAdded, int source)
    {
        foreach (var v in Views.ToArray()) v.DocChanged(insert, pos, n, linesAdded, source);
        CheckSavePoint();
    }

    /// <summary>Undoes or redoes one group; answers the position the caret should take, or -1.</summary>
    public long Step(bool redo)
    {
        if (ReadOnly || (redo ? !CanRedo : !CanUndo)) return -1;
        long caret = -1;
        undoing = true;
        try
        {
            do
            {
                var a = redo ? actions[current++] : actions[--current];
                bool insert = a.Insert == redo;
                if (insert) Insert(a.Pos, a.Bytes, 0, a.Bytes.Length); else Delete(a.Pos, a.Bytes.Length);
                caret = insert ? a.Pos + a.Bytes.Length : a.Pos;
                if (!redo && a.Start) break;
            } while (redo ? current < actions.Count && !actions[current].Start : current > 0);
        }
        finally { undoing = false; }
        CheckSavePoint();
        return caret;
    }

    // ---- Loading (ILoader) ----
    public void Append(byte[] data, int n)
    {
        long at = Length;
        Text.Insert((int)at, data, 0, n);
        var found = new List<long>();
        if (pendingCr && (n == 0 || data[0] != '\n')) found.Add(at);
        pendingCr = false;
        for (int i = 0; i < n; i++)
        {
            byte b = data[i];
            if (b == '\n') found.Add(at + i + 1);
            else if (b == '\r')
            {
                if (i + 1 == n) pendingCr = true;
                else if (data[i + 1] != '\n') found.Add(at + i + 1);
            }
        }
        InsertLines(Lines, found);
    }

    public void FinishLoad() { if (pendingCr) InsertLines(Lines, [Length]); pendingCr = false; }

    // ---- Styling and folding ----
    public void SetLexer(Lexer? lexer)
    {
        Lexer = lexer;
        Styles = null;
        if (lexer is { IsNull: false }) { Styles = new Gap<byte>(Text.Count + 1024); Styles.Insert(0, 0, Text.Count); }
        StyledLine = 0;
    }

    public void EnsureStyled(long toLine)
    {
        toLine = Math.Min(toLine, Lines - 1);
        if (StyledLine > toLine) return;
        for (int line = StyledLine; line <= toLine; line++)
        {
            var d = Data[line];
            int state = line == 0 ? 0 : d.State;
            d.State = state;
            d.Level = Lexer == null ? Base : Lexer.Lex(this, line, ref state);
            Data[line] = d;
            if (line + 1 < Lines) { var next = Data[line + 1]; next.State = state; Data[line + 1] = next; }
        }
        StyledLine = (int)toLine + 1;
    }

    public int Level(long line) { EnsureStyled(line); return Data[(int)line].Level; }
    public bool IsHeader(long line) => (Level(line) & Header) != 0;

    public int LastChild(int line)
    {
        int level = Level(line) & 0xFFF, last = line;
        while (last + 1 < Lines && (Level(last + 1) & 0xFFF) > level) last++;
        return last;
    }

    public int Parent(int line)
    {
        int level = Level(line) & 0xFFF;
        for (int l = line - 1; l >= 0; l--)
            if ((Data[l].Level & Header) != 0 && (Data[l].Level & 0xFFF) < level) return l;
        return -1;
    }

    public void SetFlag(int line, int flag, bool on)
    {
        var d = Data[line];
        int flags = on ? d.Flags | flag : d.Flags & ~flag;
        if (flags == d.Flags) return;
        if (flag == Hidden) HiddenCount += on ? 1 : -1;
        d.Flags = flags;
        Data[line] = d;
    }

    public bool Expanded(long line) => (Data[(int)line].Flags & Contracted) == 0;

    /// <summary>Contracts or expands a header, hiding or showing its children (nested contracted ones stay folded).</summary>
    public void Fold(int line, bool expand)
    {
        if (!IsHeader(line)) { SetFlag(line, Contracted, false); return; }
        SetFlag(line, Contracted, !expand);
        int last = LastChild(line);
        for (int l = line + 1; l <= last; l++)
        {
            SetFlag(l, Hidden, !expand);
            if (expand && !Expanded(l) && IsHeader(l)) { int end = LastChild(l); for (int k = l + 1; k <= end; k++) SetFlag(k, Hidden, true); l = end; }
        }
    }

    public void ShowAll()
    {
        for (int l = 0; l < Lines; l++) { SetFlag(l, Hidden, false); SetFlag(l, Contracted, false); }
    }
}
