// Stand-in for the native Scintilla editor window (Scintilla.dll) and Lexilla, which do not exist on
// this machine: a managed Windows Forms control with Scintilla's direct-function entry and
// notifications. It implements only the messages LitePad sends (or that its own keyboard and mouse
// handling produce), with Scintilla's documented message numbers, on a UTF-8 byte document.
using System.Runtime.InteropServices;
using System.Text;

namespace Scintilla;

/// <summary>Shaped like Scintilla's SCNotification; only the fields LitePad reads are filled.</summary>
public sealed class SCNotification
{
    public int Code, Ch, Modifiers, ModificationType, Message, Margin, Updated;
    public long Position, Length, LinesAdded;
    public nint WParam, LParam;
}

public partial class ScintillaControl : Control
{
    struct Range(long anchor, long caret)
    {
        public long Anchor = anchor, Caret = caret;
        public readonly long Start => Math.Min(Anchor, Caret);
        public readonly long End => Math.Max(Anchor, Caret);
        public readonly bool Empty => Anchor == Caret;
    }

    Doc doc = new();
    readonly List<Range> sels = [new(0, 0)];
    int main, calls, updated;
    bool repaint, scrollCaret, recording, overtype, disposedDoc;
    char highSurrogate;

    /// <summary>Raised synchronously, while the message that caused it is still being handled.</summary>
    public event Action<SCNotification>? Notify;

    public ScintillaControl()
    {
        doc.Views.Add(this);
        InitView();
    }

    /// <summary>Scintilla's direct function; works without a window handle and while disabled.</summary>
    public nint DirectFunction(int message, nint wParam, nint lParam)
    {
        calls++;
        try
        {
            if (recording && Recordable(message)) Raise(new SCNotification { Code = 2009, Message = message, WParam = wParam, LParam = lParam });
            repaint |= !Quiet(message);
            return Message(message, wParam, lParam);
        }
        finally { if (--calls == 0) Flush(); }
    }

    void Run(Action action)
    {
        calls++;
        repaint = true;
        try { action(); }
        finally { if (--calls == 0) Flush(); }
    }

    void Raise(SCNotification n) => Notify?.Invoke(n);

    void Flush()
    {
        calls++;
        try
        {
            if (scrollCaret) { scrollCaret = false; ScrollToCaret(); }
            repaint |= updated != 0;
            for (int i = 0; i < 3 && updated != 0; i++)
            {
                int u = updated;
                updated = 0;
                Raise(new SCNotification { Code = 2007, Updated = u });
            }
            if (!repaint) return;
            repaint = false;
            UpdateScrollBars();
            Invalidate();
        }
        finally { calls--; }
    }

    // Queries and target/search settings change nothing on screen, so they skip the repaint.
    static bool Quiet(int m) => m is 2006 or 2008 or 2009 or 2010 or 2030 or 2039 or 2078 or 2079 or 2129 or 2136 or 2140 or 2143
        or 2145 or 2152 or 2154 or 2159 or 2164 or 2165 or 2166 or 2167 or 2187 or 2190 or 2191 or 2192 or 2193 or 2197 or 2198 or 2223
        or 2225 or 2228 or 2230 or 2243 or 2269 or 2276 or 2279 or 2357 or 2374 or 2382 or 2383 or 2417 or 2418 or 2570 or 2577
        or 2579 or 2686 or 3001 or 3002 or 4002;

    static bool Recordable(int m) => m is >= 2300 and <= 2345 or >= 2426 and <= 2434 or 2001 or 2003 or 2004 or 2013
        or 2024 or 2025 or 2170 or 2177 or 2178 or 2179 or 2180 or 2282 or 2469 or 2620 or 2621;

    // ---- ILoader: fills a fresh document off-screen; the handle becomes the document's. ----
    public static int LoaderAddData(nint loader, byte[] data, int length) { Doc.From(loader)!.Append(data, length); return 0; }
    public static nint LoaderConvertToDocument(nint loader) { Doc.From(loader)!.FinishLoad(); return loader; }
    public static void LoaderRelease(nint loader) => Doc.From(loader)?.Release();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposedDoc)
        {
            disposedDoc = true;
            doc.Views.Remove(this);
            doc.Release();
            foreach (var f in fonts) f.Dispose();
            foreach (var b in brushes.Values) b.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---- Pointers ----
    static unsafe byte[] In(nint p, long length = -1)
    {
        if (p == 0) return [];
        if (length < 0) { length = 0; while (((byte*)p)[length] != 0) length++; }
        var b = new byte[length];
        Marshal.Copy(p, b, 0, (int)length);
        return b;
    }

    static string InText(nint p) => Encoding.UTF8.GetString(In(p));

    long Out(long start, long n, nint dest)
    {
        if (dest == 0) return n;
        doc.Text.Pieces((int)start, (int)n, (a, i, count, done) => Marshal.Copy(a, i, dest + done, count));
        Marshal.WriteByte(dest + (nint)n, 0);
        return n;
    }

    // ---- Positions ----
    long Length => doc.Length;
    long Clamp(long p) => Math.Max(0, Math.Min(p, Length));
    static bool Continuation(byte b) => (b & 0xC0) == 0x80;

    long After(long p)
    {
        if (p >= Length) return Length;
        if (p < 0) return 0;
        byte b = doc[p];
        if (b == '\r' && p + 1 < Length && doc[p + 1] == '\n') return p + 2;
        int len = b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : b >= 0xC0 ? 2 : 1;
        long q = p + 1;
        while (q < Length && q < p + len && Continuation(doc[q])) q++;
        return q;
    }

    long Before(long p)
    {
        if (p <= 0) return 0;
        if (p > Length) return Length;
        long q = p - 1;
        if (doc[q] == '\n' && q > 0 && doc[q - 1] == '\r') return q - 1;
        for (int k = 0; k < 3 && q > 0 && Continuation(doc[q]); k++) q--;
        return q;
    }

    /// <summary>Moves a position off the middle of a character or of a CR LF pair.</summary>
    long Snap(long p)
    {
        p = Clamp(p);
        for (int k = 0; k < 3 && p > 0 && p < Length && Continuation(doc[p]); k++) p--;
        if (p > 0 && p < Length && doc[p] == '\n' && doc[p - 1] == '\r') p--;
        return p;
    }

    long Caret => sels[main].Caret;
    int CaretLine => doc.LineOf(Caret);
    byte[] Eol => doc.EolMode switch { 0 => [13, 10], 1 => [13], _ => [10] };

    // ---- Document callbacks ----
    internal void DocChanged(bool insert, long pos, long n, int linesAdded, int source)
    {
        for (int i = 0; i < sels.Count; i++)
        {
            var r = sels[i];
            bool grow = !r.Empty;
            sels[i] = new Range(Moved(r.Anchor, insert, pos, n, grow && r.Anchor > r.Caret), Moved(r.Caret, insert, pos, n, grow && r.Caret > r.Anchor));
        }
        if (linesAdded != 0) visibleMap = null;
        rowStarts = null;
        updated |= 1;
        // Only the after-change notification is raised. Scintilla also sends SC_MOD_BEFOREINSERT
        // and SC_MOD_BEFOREDELETE before the text changes.
        Raise(new SCNotification { Code = 2008, Position = pos, Length = n, LinesAdded = linesAdded, ModificationType = (insert ? 1 : 2) | source });
        if (calls == 0) Invalidate();
    }

    static long Moved(long p, bool insert, long pos, long n, bool moveAtEqual) => insert
        ? (p > pos || p == pos && moveAtEqual ? p + n : p)
        : (p >= pos + n ? p - n : p > pos ? pos : p);

    internal void SavePointChanged(bool modified) => Raise(new SCNotification { Code = modified ? 2003 : 2002 });

    void SetDocument(Doc next)
    {
        doc.Views.Remove(this);
        doc.Release();
        doc = next;
        doc.Views.Add(this);
        Single(0, 0);
        first = 0; xOffset = 0; targetStart = targetEnd = 0; visibleMap = rowStarts = null;
        updated |= 3;
    }

    // ---- Selections ----
    void Single(long anchor, long caret, bool scroll = true)
    {
        sels.Clear();
        sels.Add(new Range(Snap(anchor), Snap(caret)));
        main = 0; rect = false; desiredCell = -1;
        updated |= 2;
        scrollCaret |= scroll;
    }

    void SetMain(Range r) { sels[main] = new Range(Snap(r.Anchor), Snap(r.Caret)); updated |= 2; }

    /// <summary>Indexes of the selections from the last in the document to the first, so edits keep earlier positions valid.</summary>
    int[] Descending() => Enumerable.Range(0, sels.Count).OrderByDescending(i => sels[i].Start).ToArray();

    void DropDuplicates()
    {
        var keep = sels[main];
        var distinct = sels.Distinct().ToList();
        sels.Clear(); sels.AddRange(distinct);
        main = Math.Max(0, sels.IndexOf(keep));
    }

    nint Message(int m, nint w, nint l)
    {
        long wp = w, lp = l;
        switch (m)
        {
            case 256: return Key((Keys)(int)wp) ? 1 : 0; // WM_KEYDOWN
            case 257: return 0; // WM_KEYUP
            case 258: TypeChar((char)wp); return 0; // WM_CHAR
            case 513: Press((short)(lp & 0xFFFF), (short)(lp >> 16 & 0xFFFF), (wp & 4) != 0, (wp & 8) != 0, (ModifierKeys & Keys.Alt) != 0, 1); return 0;
            case 514: dragging = false; return 0;
            case 2001: AddText(In(l, wp)); return 0;
            case 2003: // INSERTTEXT
                {
                    var text = In(l);
                    doc.Insert(wp == -1 ? Caret : Clamp(wp), text, 0, text.Length);
                    return 0;
                }
            case 2004: doc.BeginGroup(); doc.Delete(0, Length); doc.EndGroup(); Single(0, 0); return 0; // CLEARALL
            case 2006: return (nint)Length;
            case 2008: return (nint)Caret;
            case 2009: return (nint)sels[main].Anchor;
            case 2010: // GETSTYLEAT
                if (wp < 0 || wp >= Length) return 0;
                doc.EnsureStyled(doc.LineOf(wp));
                return doc.Styles?[(int)wp] ?? 0;
            case 2011: case 2176: { long p = doc.Step(m == 2011); if (p >= 0) Single(p, p); return 0; } // REDO, UNDO
            case 2012: doc.Collect = wp != 0; return 0;
            case 2013: Single(0, Length, false); return 0;
            case 2014: doc.SetSavePoint(); return 0;
            case 2020: return viewWS;
            case 2021: viewWS = (int)wp; return 0;
            case 2024: { long s = doc.LineStart(Math.Max(0, Math.Min(wp, doc.Lines - 1))); Single(s, s); return 0; } // GOTOLINE
            case 2025: Single(wp, wp); return 0;
            case 2029: ConvertEols((int)wp); return 0;
            case 2030: return doc.EolMode;
            case 2031: doc.EolMode = (int)wp; return 0;
            case 2039: // GETTEXTRANGEFULL
                {
                    long min = Clamp(Marshal.ReadInt64(l)), max = Marshal.ReadInt64(l + 8);
                    max = max < 0 ? Length : Clamp(max);
                    return (nint)Out(min, Math.Max(0, max - min), Marshal.ReadIntPtr(l + 16));
                }
            case 2040: markerSymbol[wp & 31] = (int)lp; return 0;
            case 2042: markerBack[wp & 31] = (int)lp; return 0;
            case 2043: // MARKERADD
                // Scintilla returns a marker handle here, which stays with the marker as lines
                // move and is unique to it. This stub returns the line plus one, so markers on the
                // same line share a value, and the value does not follow the marker after edits.
                if (wp < 0 || wp >= doc.Lines) return -1;
                { var d = doc.Data[(int)wp]; d.Markers |= 1 << (int)(lp & 31); doc.Data[(int)wp] = d; }
                return (nint)wp + 1;
            case 2050: for (int i = 0; i < styles.Length; i++) if (i != 32) styles[i] = styles[32]; styles[33].Back = 0xE4E4E4; return 0;
            case 2051: styles[wp & 255].Fore = (int)lp; return 0;
            case 2052: styles[wp & 255].Back = (int)lp; return 0;
            case 2053: styles[wp & 255].Bold = lp != 0; return 0;
            case 2054: styles[wp & 255].Italic = lp != 0; return 0;
            case 2078: doc.BeginGroup(); return 0;
            case 2079: doc.EndGroup(); return 0;
            case 2096: caretLineVisible = wp != 0; return 0;
            case 2098: caretLineBack = (int)wp; return 0;
            case 2129: return Column(wp);
            case 2136: return (nint)doc.LineEnd(Math.Max(0, Math.Min(wp, doc.Lines - 1)));
            case 2140: return doc.ReadOnly ? 1 : 0;
            case 2171: doc.ReadOnly = wp != 0; return 0;
            case 2143: return (nint)sels[main].Start;
            case 2145: return (nint)sels[main].End;
            case 2152: return first;
            case 2613: SetFirst((int)wp); updated |= 4; return 0;
            case 2154: return doc.Lines;
            case 2159: return doc.Modified ? 1 : 0;
            case 2160: Single(wp < 0 ? (lp < 0 ? Length : lp) : wp, lp < 0 ? Length : lp); return 0; // SETSEL
            case 2164: return (int)(TextLeft + RowOf(lp).Cell * cw - xOffset);
            case 2165: return (RowOf(lp).Row - first) * lineHeight;
            case 2166: return doc.LineOf(Clamp(wp));
            // A negative line gives -1 here. Scintilla instead answers the start of the line that
            // holds the start of the selection.
            case 2167: return wp < 0 || wp > doc.Lines ? -1 : (nint)doc.LineStart(wp);
            case 2169: scrollCaret = true; return 0;
            case 2170: ReplaceSel(In(l)); return 0;
            case 2175: doc.EmptyUndo(); return 0;
            case 2177: Copy(); DeleteSelections(); return 0;
            case 2178: Copy(); return 0;
            case 2179: Paste(); return 0;
            case 2180: DeleteEach(r => r.Empty ? (r.Caret, After(r.Caret)) : (r.Start, r.End)); return 0;
            case 2181: // SETTEXT
                {
                    var text = In(l);
                    if (doc.ReadOnly) return 0;
                    doc.BeginGroup(); doc.Delete(0, Length); doc.Insert(0, text, 0, text.Length); doc.EndGroup();
                    Single(0, 0);
                    return 1;
                }
            case 2187: return overtype ? 1 : 0;
            case 2190: targetStart = wp; return 0;
            case 2191: return (nint)targetStart;
            case 2192: targetEnd = wp; return 0;
            case 2193: return (nint)targetEnd;
            case 2194: case 2195: return (nint)ReplaceTarget(In(l, wp), m == 2195);
            case 2197: return (nint)SearchInTarget(Encoding.UTF8.GetString(In(l, wp)));
            case 2198: searchFlags = (int)wp; return 0;
            case 2222: if (wp >= 0 && wp < doc.Lines) { doc.EnsureStyled(wp); var d = doc.Data[(int)wp]; d.Level = (int)lp; doc.Data[(int)wp] = d; } return 0;
            case 2223: return wp >= 0 && wp < doc.Lines ? doc.Level(wp) : Doc.Base;
            case 2225: return wp >= 0 && wp < doc.Lines ? doc.Parent((int)wp) : -1;
            case 2228: return wp >= 0 && wp < doc.Lines && (doc.Data[(int)wp].Flags & Doc.Hidden) == 0 ? 1 : 0;
            case 2230: return wp >= 0 && wp < doc.Lines && doc.Expanded(wp) ? 1 : 0;
            case 2231: if (wp >= 0 && wp < doc.Lines) { doc.Fold((int)wp, !doc.Expanded(wp)); FoldsChanged(); } return 0;
            case 2237: if (wp >= 0 && wp < doc.Lines) { doc.Fold((int)wp, lp == 2 ? !doc.Expanded(wp) : lp == 1); FoldsChanged(); } return 0;
            case 2662: FoldAll((int)wp); return 0;
            case 2240: margins[wp & 7].Type = (int)lp; updated |= 4; return 0;
            case 2242: margins[wp & 7].Width = (int)Math.Max(0, lp); updated |= 4; return 0;
            case 2243: return margins[wp & 7].Width;
            case 2244: margins[wp & 7].Mask = (int)lp; return 0;
            case 2246: margins[wp & 7].Sensitive = lp != 0; return 0;
            case 2530: if (wp >= 0 && wp < doc.Lines) { var d = doc.Data[(int)wp]; d.Margin = l == 0 ? null : InText(l); doc.Data[(int)wp] = d; } return 0;
            case 2268: SetWrap((int)wp); return 0;
            case 2269: return wrapMode;
            // The style argument in wParam is ignored, and width comes from the fixed cell width,
            // whereas Scintilla measures the text in that style's font.
            case 2276: return (int)Math.Ceiling(Cells(InText(l)) * cw);
            case 2279: return lineHeight;
            case 2282: { var text = In(l, wp); doc.Insert(Length, text, 0, text.Length); return 0; } // APPENDTEXT
            case 2355: return viewEOL ? 1 : 0;
            case 2356: viewEOL = wp != 0; return 0;
            case 2357: return doc.Handle;
            case 2358: // SETDOCPOINTER
                {
                    var next = disposedDoc ? null : l == 0 ? new Doc() : Doc.From(l);
                    if (next == null) return 0;
                    if (l != 0) next.AddRef();
                    SetDocument(next);
                    return 0;
                }
            case 2373: SetZoom((int)wp); return 0;
            case 2374: return zoom;
            case 2333: SetZoom(zoom + 1); return 0;
            case 2334: SetZoom(zoom - 1); return 0;
            // The document options that SCI_CREATEDOCUMENT takes in lParam are ignored; only the
            // size hint in wParam is used, padded by 4096.
            case 2375: return new Doc((int)Math.Min(Math.Max(wp, 0) + 4096, int.MaxValue - 64)).Handle;
            case 2376: Doc.From(l)?.AddRef(); return 0;
            case 2377: Doc.From(l)?.Release(); return 0;
            case 2382: status = (int)wp; return 0;
            case 2383: return status;
            case 2388: controlSymbol = (int)wp; rowStarts = null; return 0;
            case 2417: return (nint)Before(wp);
            case 2418: return (nint)After(wp);
            case 2556: Single(wp, wp, false); return 0;
            case 2570: return sels.Count;
            case 2571: Single(0, 0, false); return 0; // CLEARSELECTIONS
            case 2573: sels.Add(new Range(Snap(lp), Snap(wp))); main = sels.Count - 1; updated |= 2; return 0; // ADDSELECTION(caret, anchor)
            case 2577: return wp >= 0 && wp < sels.Count ? (nint)sels[(int)wp].Caret : 0;
            case 2579: return wp >= 0 && wp < sels.Count ? (nint)sels[(int)wp].Anchor : 0;
            case 2686: targetStart = wp; targetEnd = lp; return 0;
            case 2688: case 2689: AddMatches(m == 2689); return 0;
            // The document options that SCI_CREATELOADER takes in lParam are ignored here too.
            case 2742: return new Doc((int)Math.Min(Math.Max(wp, 0) + (1 << 20), int.MaxValue - 64)).Handle; // CREATELOADER
            case 3001: recording = true; return 0;
            case 3002: recording = false; return 0;
            case 4002: return doc.Lexer?.Id ?? 0;
            case 4003: doc.EnsureStyled(doc.LineOf(lp < 0 ? Length : Clamp(lp))); return 0;
            case 4004: // SETPROPERTY
                if (doc.Lexer != null && w != 0) { doc.Lexer.Properties[InText(w)] = InText(l); doc.StyledLine = 0; }
                return 0;
            case 4005: doc.Lexer?.SetKeywords((int)wp, InText(l)); doc.StyledLine = 0; return 0;
            case 4033: doc.SetLexer(Lexilla.Take(l)); return 0; // SETILEXER
            default: Command(m); return 0;
        }
    }
}
