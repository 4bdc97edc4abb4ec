// Part of the Scintilla stand-in (see ScintillaControl.cs): keyboard commands and editing.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Scintilla;

public partial class ScintillaControl
{
    int desiredCell = -1;
    bool rect;
    int rectAnchorLine, rectAnchorCell, rectCaretLine, rectCaretCell;
    /// <summary>
    /// The tab width is fixed at 4 and no message changes it. Back-tab unindent and Column both use
    /// it. Scintilla's tab width defaults to 8 and can be set with SCI_SETTABWIDTH, so columns past
    /// a tab differ from Scintilla's unless Scintilla is set to 4.
    /// </summary>
    const int TabWidth = 4;

    bool Key(Keys key)
    {
        if ((key & Keys.Modifiers) == 0) key |= ModifierKeys;
        bool shift = (key & Keys.Shift) != 0, ctrl = (key & Keys.Control) != 0, alt = (key & Keys.Alt) != 0, box = alt && shift;
        int command = (key & Keys.KeyCode) switch
        {
            Keys.Down => box ? 2426 : ctrl ? 2342 : shift ? 2301 : 2300,
            Keys.Up => box ? 2427 : ctrl ? 2343 : shift ? 2303 : 2302,
            Keys.Left => box ? 2428 : ctrl ? (shift ? 2309 : 2308) : shift ? 2305 : 2304,
            Keys.Right => box ? 2429 : ctrl ? (shift ? 2311 : 2310) : shift ? 2307 : 2306,
            Keys.Home => box ? 2431 : ctrl ? (shift ? 2317 : 2316) : shift ? 2332 : 2331,
            Keys.End => box ? 2432 : ctrl ? (shift ? 2319 : 2318) : shift ? 2315 : 2314,
            Keys.PageUp => box ? 2433 : shift ? 2321 : 2320,
            Keys.PageDown => box ? 2434 : shift ? 2323 : 2322,
            Keys.Back => ctrl ? 2335 : 2326,
            Keys.Delete => shift ? 2177 : ctrl ? 2336 : 2180,
            Keys.Enter => 2329,
            Keys.Tab when !ctrl => shift ? 2328 : 2327,
            Keys.Insert => shift ? 2179 : ctrl ? 2178 : 2324,
            Keys.Escape => 2325,
            Keys.Z when ctrl => shift ? 2011 : 2176,
            Keys.Y when ctrl => 2011,
            Keys.X when ctrl => 2177,
            Keys.C when ctrl => 2178,
            Keys.V when ctrl => 2179,
            Keys.A when ctrl => 2013,
            _ => 0,
        };
        // A key with no binding gives 0 and returns false. This map is smaller than Scintilla's
        // default keymap, which also binds keys such as Ctrl+D to SCI_SELECTIONDUPLICATE, Ctrl+L
        // to SCI_LINECUT and Ctrl+T to SCI_LINETRANSPOSE.
        if (command == 0) return false;
        DirectFunction(command, 0, 0);
        return true;
    }

    void Command(int m)
    {
        switch (m)
        {
            case 2300: case 2301: Vertical(1, 1, m == 2301); break;
            case 2302: case 2303: Vertical(-1, 1, m == 2303); break;
            case 2304: case 2305: MoveCarets(r => m == 2304 && !r.Empty ? r.Start : Before(r.Caret), m == 2305); break;
            case 2306: case 2307: MoveCarets(r => m == 2306 && !r.Empty ? r.End : After(r.Caret), m == 2307); break;
            case 2308: case 2309: MoveCarets(r => WordLeft(r.Caret), m == 2309); break;
            case 2310: case 2311: MoveCarets(r => WordRight(r.Caret), m == 2311); break;
            case 2312: case 2313: MoveCarets(r => doc.LineStart(doc.LineOf(r.Caret)), m == 2313); break;
            case 2314: case 2315: MoveCarets(r => doc.LineEnd(doc.LineOf(r.Caret)), m == 2315); break;
            case 2316: case 2317: MoveCarets(_ => 0, m == 2317); break;
            case 2318: case 2319: MoveCarets(_ => Length, m == 2319); break;
            case 2320: case 2321: Vertical(-1, Math.Max(1, LinesOnScreen - 1), m == 2321); SetFirst(first - Math.Max(1, LinesOnScreen - 1)); break;
            case 2322: case 2323: Vertical(1, Math.Max(1, LinesOnScreen - 1), m == 2323); SetFirst(first + Math.Max(1, LinesOnScreen - 1)); break;
            case 2324: overtype = !overtype; updated |= 2; break;
            // SCI_CANCEL here always collapses to the main selection, including a rectangular one,
            // which Scintilla keeps and only drops additional non-rectangular selections.
            case 2325: Single(sels[main].Anchor, Caret); break;
            case 2326: DeleteEach(r => r.Empty ? (Before(r.Caret), r.Caret) : (r.Start, r.End)); break;
            case 2327: Tab(false); break;
            case 2328: Tab(true); break;
            case 2329: NewLine(); break;
            case 2331: case 2332: MoveCarets(r => VcHome(r.Caret), m == 2332); break;
            case 2335: DeleteEach(r => r.Empty ? (WordLeft(r.Caret), r.Caret) : (r.Start, r.End)); break;
            case 2336: DeleteEach(r => r.Empty ? (r.Caret, WordRight(r.Caret)) : (r.Start, r.End)); break;
            case 2338: { long s = doc.LineStart(CaretLine); doc.Delete(s, doc.LineStart(CaretLine + 1) - s); Single(s, s); break; }
            case 2342: case 2343: SetFirst(first + (m == 2342 ? 1 : -1)); updated |= 4; break;
            case 2469: Duplicate(); break;
            case >= 2426 and <= 2434: RectExtend(m); break;
            case 2620: case 2621: MoveLines(m == 2620 ? -1 : 1); break;
        }
    }

    void Moved() { rect = false; DropDuplicates(); updated |= 2; scrollCaret = true; }

    void MoveCarets(Func<Range, long> target, bool extend)
    {
        for (int i = 0; i < sels.Count; i++)
        {
            var r = sels[i];
            long c = Snap(target(r));
            sels[i] = new Range(extend ? r.Anchor : c, c);
        }
        desiredCell = -1;
        Moved();
    }

    /// <summary>Up/down by visible lines, keeping the column the caret was at before the first vertical move.</summary>
    void Vertical(int direction, int count, bool extend)
    {
        int cell = desiredCell >= 0 ? desiredCell : CellOf(Caret);
        for (int i = 0; i < sels.Count; i++)
        {
            var r = sels[i];
            int line = doc.LineOf(r.Caret), target = NextVisible(line, direction, count);
            long c = target == line ? r.Caret : PosFromCell(target, i == main ? cell : CellOf(r.Caret), true);
            sels[i] = new Range(extend ? r.Anchor : c, c);
        }
        Moved();
        desiredCell = cell;
    }

    int NextVisible(int line, int direction, int count)
    {
        int result = line;
        for (int l = line + direction; l >= 0 && l < doc.Lines && count > 0; l += direction)
            if ((doc.Data[l].Flags & Doc.Hidden) == 0) { result = l; count--; }
        return result;
    }

    long Indent(int line)
    {
        long p = doc.LineStart(line), end = doc.LineEnd(line);
        while (p < end && doc[p] is (byte)' ' or (byte)'\t') p++;
        return p;
    }

    long VcHome(long caret)
    {
        int line = doc.LineOf(caret);
        long indent = Indent(line);
        return caret == indent ? doc.LineStart(line) : indent;
    }

    static int Kind(byte b) => b is (byte)'\r' or (byte)'\n' ? 3 : b is (byte)' ' or (byte)'\t' ? 0
        : b >= 0x80 || b == '_' || char.IsLetterOrDigit((char)b) ? 1 : 2;

    long WordRight(long p)
    {
        if (p >= Length) return Length;
        int kind = Kind(doc[p]);
        if (kind == 3) return After(p);
        while (p < Length && Kind(doc[p]) == kind) p++;
        while (p < Length && Kind(doc[p]) == 0) p++;
        return p;
    }

    long WordLeft(long p)
    {
        while (p > 0 && Kind(doc[p - 1]) == 0) p--;
        if (p == 0) return 0;
        int kind = Kind(doc[p - 1]);
        if (kind == 3) return Before(p);
        while (p > 0 && Kind(doc[p - 1]) == kind) p--;
        return p;
    }

    (long, long) WordAt(long p)
    {
        long s = p, e = p;
        while (s > 0 && Kind(doc[s - 1]) == 1) s--;
        while (e < Length && Kind(doc[e]) == 1) e++;
        return (s, e);
    }

    void Group(Action edit, bool grouped = true)
    {
        if (grouped) doc.BeginGroup();
        try { edit(); }
        finally { if (grouped) doc.EndGroup(); }
    }

    void DeleteEach(Func<Range, (long Start, long End)> span) => Group(() =>
    {
        foreach (int i in Descending())
        {
            var (s, e) = span(sels[i]);
            if (doc.Delete(s, e - s)) sels[i] = new Range(s, s);
        }
        desiredCell = -1;
        Moved();
    }, sels.Count > 1);

    void DeleteSelections() => DeleteEach(r => (r.Start, r.End));

    /// <summary>Typed text goes to every selection, replacing what each one holds.</summary>
    void InsertEach(byte[] text, bool typing) => Group(() =>
    {
        foreach (int i in Descending())
        {
            var r = sels[i];
            long s = r.Start;
            if (!r.Empty) doc.Delete(s, r.End - s);
            else if (overtype && typing && s < doc.LineEnd(doc.LineOf(s))) doc.Delete(s, After(s) - s);
            if (doc.Insert(s, text, 0, text.Length, typing)) sels[i] = new Range(s + text.Length, s + text.Length);
        }
        desiredCell = -1;
        Moved();
    }, sels.Count > 1 || !sels[main].Empty || overtype);

    void TypeChar(char c)
    {
        if (char.IsHighSurrogate(c)) { highSurrogate = c; return; }
        string s = char.IsLowSurrogate(c) && highSurrogate != 0 ? new string([highSurrogate, c]) : c.ToString();
        highSurrogate = '\0';
        if (c < 32 || c == 127 || char.IsSurrogate(s[0]) && s.Length == 1) return;
        var bytes = Encoding.UTF8.GetBytes(s);
        if (recording)
        {
            // The text pointer lives only during the notification, as with Scintilla.
            var text = Marshal.AllocHGlobal(bytes.Length + 1);
            try
            {
                Marshal.Copy(bytes, 0, text, bytes.Length);
                Marshal.WriteByte(text + bytes.Length, 0);
                Raise(new SCNotification { Code = 2009, Message = 2170, LParam = text });
            }
            finally { Marshal.FreeHGlobal(text); }
        }
        InsertEach(bytes, true);
        Raise(new SCNotification { Code = 2001, Ch = char.ConvertToUtf32(s, 0) });
    }

    /// <summary>REPLACESEL: clears every selection, inserts at the main caret and leaves one empty selection after the text.</summary>
    void ReplaceSel(byte[] text) => Group(() =>
    {
        foreach (int i in Descending()) if (!sels[i].Empty) doc.Delete(sels[i].Start, sels[i].End - sels[i].Start);
        long p = sels[main].Start;
        if (doc.Insert(p, text, 0, text.Length)) p += text.Length;
        Single(p, p);
    });

    void AddText(byte[] text)
    {
        long p = Caret;
        if (doc.Insert(p, text, 0, text.Length)) Single(p + text.Length, p + text.Length);
    }

    void NewLine()
    {
        var eol = Eol;
        int inserted = 0;
        Group(() =>
        {
            foreach (int i in Descending())
            {
                var r = sels[i];
                if (!r.Empty) doc.Delete(r.Start, r.End - r.Start);
                if (doc.Insert(r.Start, eol, 0, eol.Length)) { sels[i] = new Range(r.Start + eol.Length, r.Start + eol.Length); inserted++; }
            }
        }, sels.Count > 1 || !sels[main].Empty);
        desiredCell = -1;
        Moved();
        // Notified after all insertions, so a handler (auto-indent) sees the final carets.
        for (int k = 0; k < inserted; k++) foreach (byte b in eol) Raise(new SCNotification { Code = 2001, Ch = b });
    }

    void Tab(bool back)
    {
        var r = sels[main];
        int l1 = doc.LineOf(r.Start), l2 = doc.LineOf(r.End);
        if (l2 > l1 && r.End == doc.LineStart(l2)) l2--;
        if (!back && (sels.Count > 1 || l1 == l2)) { InsertEach([(byte)'\t'], false); return; }
        Group(() =>
        {
            for (int l = l2; l >= l1; l--)
            {
                long s = doc.LineStart(l);
                if (!back) { doc.Insert(s, [(byte)'\t'], 0, 1); continue; }
                long e = s;
                if (e < Length && doc[e] == '\t') e++;
                else while (e < Length && e - s < TabWidth && doc[e] == ' ') e++;
                doc.Delete(s, e - s);
            }
        });
        updated |= 2;
    }

    void Replace(long start, long length, byte[] text) => Group(() => { doc.Delete(start, length); doc.Insert(start, text, 0, text.Length); });

    /// <summary>
    /// Only the main selection (or the caret's line) is duplicated. Scintilla's
    /// SCI_SELECTIONDUPLICATE duplicates each selection.
    /// </summary>
    void Duplicate()
    {
        var r = sels[main];
        if (r.Empty)
        {
            long s = doc.LineStart(CaretLine), e = doc.LineEnd(CaretLine);
            doc.Insert(e, [.. Eol, .. doc.Bytes(s, e - s)], 0, (int)(Eol.Length + e - s));
        }
        else doc.Insert(r.End, doc.Bytes(r.Start, r.End - r.Start), 0, (int)(r.End - r.Start));
        sels[main] = r;
        updated |= 2;
    }

    static int EolLength(byte[] b) => b.Length == 0 ? 0 : b[^1] == '\n' ? (b.Length > 1 && b[^2] == '\r' ? 2 : 1) : b[^1] == '\r' ? 1 : 0;

    void MoveLines(int direction)
    {
        var r = sels[main];
        int l1 = doc.LineOf(r.Start), l2 = doc.LineOf(r.End);
        if (l2 > l1 && r.End == doc.LineStart(l2)) l2--;
        if (direction < 0 ? l1 == 0 : l2 >= doc.Lines - 1) return;
        long bs = doc.LineStart(l1), be = doc.LineStart(l2 + 1);
        var block = doc.Bytes(bs, be - bs);
        long start, shift;
        byte[] result;
        if (direction < 0)
        {
            start = doc.LineStart(l1 - 1);
            var prev = doc.Bytes(start, bs - start);
            int eol = EolLength(prev);
            result = EolLength(block) > 0 ? [.. block, .. prev] : [.. block, .. prev.Skip(prev.Length - eol), .. prev.Take(prev.Length - eol)];
            shift = -prev.Length;
            Replace(start, be - start, result);
        }
        else
        {
            start = bs;
            long ne = doc.LineStart(l2 + 2);
            var next = doc.Bytes(be, ne - be);
            int eol = EolLength(block);
            result = EolLength(next) > 0 ? [.. next, .. block] : [.. next, .. block.Skip(block.Length - eol), .. block.Take(block.Length - eol)];
            shift = result.Length - (EolLength(next) > 0 ? block.Length : block.Length - eol);
            Replace(start, ne - start, result);
        }
        Single(r.Anchor + shift, r.Caret + shift);
    }

    void ConvertEols(int mode)
    {
        byte[] eol = mode switch { 0 => [13, 10], 1 => [13], _ => [10] };
        Group(() =>
        {
            for (int l = doc.Lines - 2; l >= 0; l--)
            {
                long e = doc.LineEnd(l), n = doc.LineStart(l + 1);
                if (n - e != eol.Length || doc[e] != eol[0]) Replace(e, n - e, eol);
            }
        });
    }

    void RectExtend(int m)
    {
        if (!rect)
        {
            var r = sels[main];
            rectAnchorLine = doc.LineOf(r.Anchor); rectAnchorCell = CellOf(r.Anchor);
            rectCaretLine = doc.LineOf(r.Caret); rectCaretCell = CellOf(r.Caret);
        }
        long caret = PosFromCell(rectCaretLine, rectCaretCell, false);
        long lineEnd = doc.LineEnd(rectCaretLine);
        int page = Math.Max(1, LinesOnScreen - 1);
        switch (m)
        {
            case 2426: rectCaretLine = NextVisible(rectCaretLine, 1, 1); break;
            case 2427: rectCaretLine = NextVisible(rectCaretLine, -1, 1); break;
            case 2428: rectCaretCell = caret > doc.LineStart(rectCaretLine) && caret < lineEnd ? CellOf(Before(caret)) : Math.Max(0, rectCaretCell - 1); break;
            case 2429: rectCaretCell = caret < lineEnd ? CellOf(After(caret)) : rectCaretCell + 1; break;
            case 2430: rectCaretCell = 0; break;
            case 2431: rectCaretCell = CellOf(VcHome(caret)); break;
            case 2432: rectCaretCell = CellOf(lineEnd); break;
            case 2433: rectCaretLine = NextVisible(rectCaretLine, -1, page); break;
            case 2434: rectCaretLine = NextVisible(rectCaretLine, 1, page); break;
        }
        BuildRect();
        scrollCaret = true;
    }

    /// <summary>One selection per visible line between the anchor and caret lines, cut at their columns.</summary>
    void BuildRect()
    {
        sels.Clear();
        int step = rectAnchorLine <= rectCaretLine ? 1 : -1;
        for (int l = rectAnchorLine; ; l += step)
        {
            if ((doc.Data[l].Flags & Doc.Hidden) == 0)
                sels.Add(new Range(PosFromCell(l, rectAnchorCell, false), PosFromCell(l, rectCaretCell, false)));
            if (l == rectCaretLine) break;
        }
        main = sels.Count - 1;
        rect = true;
        updated |= 2;
    }

    void Copy()
    {
        var parts = sels.Where(r => !r.Empty).OrderBy(r => r.Start)
            .Select(r => Encoding.UTF8.GetString(doc.Bytes(r.Start, r.End - r.Start))).ToArray();
        if (parts.Length == 0) return;
        try { Clipboard.SetText(string.Join(Encoding.UTF8.GetString(Eol), parts)); }
        catch (Exception error) when (error is ExternalException or ThreadStateException) { }
    }

    void Paste()
    {
        string text;
        try { text = Clipboard.GetText(); }
        catch (Exception error) when (error is ExternalException or ThreadStateException) { return; }
        if (text.Length == 0) return;
        ReplaceSel(Encoding.UTF8.GetBytes(Regex.Replace(text, "\r\n|\r|\n", Encoding.UTF8.GetString(Eol))));
    }

    long FindBytes(byte[] needle, long from, long to)
    {
        for (long p = from; p + needle.Length <= to; p++)
        {
            int k = 0;
            while (k < needle.Length && doc[p + k] == needle[k]) k++;
            if (k == needle.Length) return p;
        }
        return -1;
    }

    /// <summary>MULTIPLESELECTADDNEXT/EACH: the word at an empty main caret, then further occurrences as new selections.</summary>
    void AddMatches(bool each)
    {
        var r = sels[main];
        if (r.Empty)
        {
            var (s, e) = WordAt(r.Caret);
            if (s == e) return;
            sels[main] = r = new Range(s, e);
            updated |= 2;
            if (!each) return;
        }
        // Matching is a plain byte comparison, so it is always case-sensitive and never
        // whole-word. Scintilla's multiple-select add instead applies the flags set with
        // SCI_SETSEARCHFLAGS.
        var needle = doc.Bytes(r.Start, r.End - r.Start);
        long from = each ? 0 : r.End;
        for (int pass = each ? 1 : 0; pass < 2; pass++, from = 0)
            for (long p = FindBytes(needle, from, Length); p >= 0; p = FindBytes(needle, p + needle.Length, Length))
            {
                if (sels.Any(x => x.Start == p && x.End == p + needle.Length)) { if (!each && p == r.Start) return; continue; }
                sels.Add(new Range(p, p + needle.Length));
                main = sels.Count - 1;
                updated |= 2;
                if (!each) { scrollCaret = true; return; }
            }
    }

    nint Column(long pos)
    {
        pos = Clamp(pos);
        int col = 0;
        for (long p = doc.LineStart(doc.LineOf(pos)); p < pos; p = After(p)) col = doc[p] == '\t' ? (col / TabWidth + 1) * TabWidth : col + 1;
        return col;
    }

    void FoldAll(int action)
    {
        bool every = (action & 4) != 0;
        action &= 3;
        bool expand = action == 1;
        if (action == 2)
            for (int l = 0; l < doc.Lines; l++) if (doc.IsHeader(l)) { expand = !doc.Expanded(l); break; }
        if (expand) doc.ShowAll();
        else
            for (int l = 0; l < doc.Lines; l++)
                if (doc.IsHeader(l) && (every || (doc.Data[l].Level & 0xFFF) == Doc.Base)) doc.Fold(l, false);
        FoldsChanged();
    }

    void EnsureVisible(int line)
    {
        if (line < 0 || line >= doc.Lines) return;
        for (int p = doc.Parent(line); p >= 0; p = doc.Parent(p)) if (!doc.Expanded(p)) doc.Fold(p, true);
        FoldsChanged();
    }

    void FoldsChanged() { visibleMap = rowStarts = null; SetFirst(first); updated |= 4; }
}
