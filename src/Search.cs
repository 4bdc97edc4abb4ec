/*
 * Wraps Scintilla's target search for counting, finding and replacing text. In sets the search
 * flags and target range, runs one search, and turns Scintilla's error results into
 * FormatException. CountAsync and ReplaceAllAsync loop over In, step past each match, and yield
 * now and then so long scans release the thread. Both loops step over an empty match by one
 * position and stop at an empty match at the end.
 */
using System.Text;

namespace LitePad;

internal static class Search
{
    public static async Task<long> CountAsync(Sci s, string query, int flags, CancellationToken ct = default)
    {
        if (query.Length == 0) return 0;
        // Revision and length are captured once, so any edit during a yield ends the count with
        // IOException instead of a wrong total.
        long count = 0, position = 0, revision = s.Revision, length = s.Length;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (position <= length)
        {
            ct.ThrowIfCancellationRequested();
            if (s.IsDisposed || s.Revision != revision)
                throw new IOException("검색 중 문서가 변경되었습니다. 일치 개수를 다시 확인하세요.");
            var found = In(s, query, position, length, flags);
            if (found is null) break;
            count++;
            if (found.Value.start == found.Value.end)
            {
                if (found.Value.end == length) break;
                position = s.Call(Sci.SCI_POSITIONAFTER, found.Value.end);
            }
            else position = found.Value.end;
            if (clock.ElapsedMilliseconds >= 12) { await Task.Delay(1, ct); clock.Restart(); }
        }
        return count;
    }

    public static (long start, long end)? In(Sci s, string query, long start, long end, int flags)
    {
        if (query.Length == 0) return null;
        if ((flags & Sci.SCFIND_REGEX) != 0) flags |= unchecked((int)0xC8000000);
        s.Call(Sci.SCI_SETSTATUS, 0);
        s.Call(Sci.SCI_SETSEARCHFLAGS, flags);
        s.Call(Sci.SCI_SETTARGETSTART, start);
        s.Call(Sci.SCI_SETTARGETEND, end);
        // The query is sent as UTF-8 bytes with an explicit length.
        var text = Encoding.UTF8.GetBytes(query);
        var result = s.Bytes(Sci.SCI_SEARCHINTARGET, text, text.Length);
        if (result == -2 || s.Call(Sci.SCI_GETSTATUS) == 1001) throw new FormatException("올바르지 않은 정규식입니다.");
        if (result == -3) throw new FormatException("정규식이 너무 복잡하거나 실행 한도를 초과했습니다.");
        return result >= 0 ? (s.Call(Sci.SCI_GETTARGETSTART), s.Call(Sci.SCI_GETTARGETEND)) : null;
    }

    public static int Replace(Sci s, string replacement, bool regex)
    {
        var bytes = Encoding.UTF8.GetBytes(replacement);
        return (int)s.Bytes(regex ? Sci.SCI_REPLACETARGETRE : Sci.SCI_REPLACETARGET, bytes, bytes.Length);
    }

    public static async Task<int> ReplaceAllAsync(Sci s, string query, string replacement, int flags = Sci.SCFIND_REGEX)
    {
        var count = 0;
        long position = 0;
        // All replacements form one undo step, and the finally block closes it and restores
        // Enabled even if a search throws.
        s.Call(Sci.SCI_BEGINUNDOACTION);
        var enabled = s.Enabled; s.Enabled = false;
        try
        {
            while (position <= s.Length)
            {
                var found = In(s, query, position, s.Length, flags);
                if (found is null) break;
                var zero = found.Value.start == found.Value.end;
                var last = found.Value.end == s.Length;
                var length = Replace(s, replacement, (flags & Sci.SCFIND_REGEX) != 0);
                count++;
                // Resuming after the inserted text keeps a replacement from being searched again:
                // replacing a with aa in "aa" counts 2 and ends at position 4 instead of looping.
                position = found.Value.start + length;
                if (zero) { if (last) break; position = s.Call(Sci.SCI_POSITIONAFTER, position); }
                if (count % 1000 == 0) await Task.Delay(1);
            }
            return count;
        }
        finally { s.Call(Sci.SCI_ENDUNDOACTION); s.Enabled = enabled; }
    }
}
