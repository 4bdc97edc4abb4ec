/*
 * Edits the editor text in place, each method working from the current selection. FormatAsync
 * formats on a worker thread and abandons the result if the document changed in the meantime. Sort
 * widens the selection to whole lines and reorders them. Column writes the same text, or a running
 * number, into every selection. Line endings are rebuilt using the editor's own end-of-line mode.
 */
using System.Text;

namespace LitePad;

internal static class MacroEditing
{
    /// <summary>화면을 멈추지 않고 정렬한 뒤 되돌리기 1회로 묶어 바꿉니다.</summary>
    public static async Task FormatAsync(Sci s, string language)
    {
        long start = s.SelectionStart, end = s.SelectionEnd;
        // With an empty selection the whole document is formatted.
        if (start == end) { start = 0; end = s.Length; }
        if (end - start > 32 * 1024 * 1024) throw new IOException("32 MiB 이하의 영역을 선택해 정렬해 주세요.");
        string text = s.TextRange(start, end - start);
        // The revision is captured before the await. If it differs afterwards, the document
        // changed while formatting ran, and the stale result is not applied.
        long revision = s.Revision;
        string eol = Eol(s);
        string formatted = await Task.Run(() => Formatting.Format(text, language, eol));
        if (s.IsDisposed || s.Revision != revision) throw new IOException("정렬 중 문서가 변경되었습니다. 다시 시도해 주세요.");
        s.Call(2078); // SCI_BEGINUNDOACTION
        try { s.Replace(start, end, formatted); }
        finally { s.Call(2079); } // SCI_ENDUNDOACTION
        // The formatted text is selected using its UTF-8 byte length as the end offset.
        s.Select(start, start + Encoding.UTF8.GetByteCount(formatted));
    }

    /// <summary>
    /// Editor mode 0 maps to CRLF and mode 1 maps to CR; every other value maps to LF.
    /// </summary>
    private static string Eol(Sci s) => s.Call(2030) switch { 0 => "\r\n", 1 => "\r", _ => "\n" };

    /// <summary>선택한 줄을 정렬합니다. 내용은 그대로 두고 줄바꿈만 원래 방식으로 다시 씁니다.</summary>
    public static void Sort(Sci s, bool descending)
    {
        long start = s.SelectionStart, end = s.SelectionEnd;
        if (start == end) throw new IOException("정렬할 줄을 선택해 주세요.");
        long sl = s.Call(2166, start), el = s.Call(2166, end); // SCI_LINEFROMPOSITION
        start = s.Call(2167, sl); // SCI_POSITIONFROMLINE
        if (end == s.Call(2167, el)) el--;
        end = s.Call(2136, el); // SCI_GETLINEENDPOSITION
        if (end - start > 32L * 1024 * 1024) throw new IOException("32 MiB 이하를 선택해 주세요.");
        string[] lines = LineDiff.Lines(s.TextRange(start, end - start));
        // Ordinal comparison sorts by character code, regardless of culture. Descending order is
        // simply this order reversed.
        Array.Sort(lines, StringComparer.Ordinal);
        if (descending) Array.Reverse(lines);
        s.Replace(start, end, string.Join(Eol(s), lines));
    }

    /// <summary>Alt+드래그된 세로 선택 또는 Ctrl+클릭 여러 커서에 같은 글 또는 번호를 넣습니다.</summary>
    public static void Column(Sci s, bool number, string text, long start, long increment)
    {
        int count = (int)s.Call(2570); // SCI_GETSELECTIONS
        if (count < 2) throw new IOException("Alt+드래그로 세로 선택하거나 Ctrl+클릭으로 커서를 여러 개 만들어 주세요.");
        // Each selection is normalised to a (low, high) pair, and the pairs are ordered by where
        // they start in the document.
        var ranges = Enumerable.Range(0, count).Select(i => (Math.Min(s.Call(2579, i), s.Call(2577, i)),
            Math.Max(s.Call(2579, i), s.Call(2577, i)))).OrderBy(x => x.Item1).ToArray();
        s.Call(2078);
        // Replacing from the last range backwards keeps earlier offsets valid. Numbers follow
        // document order, so start 1 with increment 2 gives 1, 3, 5. Checked arithmetic throws on
        // overflow.
        try { for (int i = ranges.Length - 1; i >= 0; i--) s.Replace(ranges[i].Item1, ranges[i].Item2, number ? checked(start + i * increment).ToString() : text); }
        finally { s.Call(2079); }
    }
}
