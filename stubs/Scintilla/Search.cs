// Part of the Scintilla stand-in (see ScintillaControl.cs): target search and replace with .NET
// regular expressions over decoded text, anchors relative to the whole document.
using System.Text;
using System.Text.RegularExpressions;

namespace Scintilla;

public partial class ScintillaControl
{
    long targetStart, targetEnd;
    int searchFlags, status;
    string[] groups = [];
    static Regex? lastRegex;
    static string lastPattern = "";
    static RegexOptions lastOptions;
    // The decoded text around the last search; counting calls SEARCHINTARGET once per match, so the
    // text is decoded again only after an edit or when a search leaves it.
    static Window? window;

    sealed class Window
    {
        public readonly Doc Doc;
        public readonly long Revision, Start, End;
        public readonly string Text;
        readonly int[] marks; // UTF-8 offset of every 256th character

        public Window(Doc doc, long start, long end)
        {
            Doc = doc; Revision = doc.Revision; Start = start; End = end;
            Text = Encoding.UTF8.GetString(doc.Bytes(start, end - start));
            marks = new int[Math.Max(1, (Text.Length + 255) / 256)];
            int b = 0;
            for (int i = 0; i < Text.Length; i++) { if (i % 256 == 0) marks[i / 256] = b; b += Size(Text[i]); }
        }

        static int Size(char c) => c < 0x80 ? 1 : c < 0x800 || char.IsSurrogate(c) ? 2 : 3;

        public long ByteOf(int index)
        {
            long b = marks[index / 256];
            for (int i = index / 256 * 256; i < index; i++) b += Size(Text[i]);
            return Start + b;
        }

        public int IndexOf(long position)
        {
            long target = position - Start;
            int lo = 0, hi = marks.Length - 1;
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (marks[mid] <= target) lo = mid; else hi = mid - 1; }
            int i = lo * 256;
            for (long b = marks[lo]; i < Text.Length && b < target; i++) b += Size(Text[i]);
            return i;
        }
    }

    long SearchInTarget(string query)
    {
        Regex re;
        // Only the regex, match-case and whole-word bits of the flags are read, and the pattern is
        // .NET syntax, so bare parentheses group and \( is a literal; Scintilla's own engine
        // without SCFIND_POSIX groups with \( and \) instead.
        try { re = Compile(query, (searchFlags & 0x200000) != 0, (searchFlags & 4) != 0, (searchFlags & 2) != 0); }
        catch (ArgumentException) { status = 1001; return -2; }
        long lo = Clamp(Math.Min(targetStart, targetEnd)), hi = Clamp(Math.Max(targetStart, targetEnd));
        // A match that exceeds the five-second timeout returns -3, a value Scintilla's
        // SCI_SEARCHINTARGET does not give; it returns a position, -1 for no match or -2 for a bad
        // pattern.
        try
        {
            if (Find(re, lo, hi, targetStart > targetEnd) is not { } found) return -1;
            (targetStart, targetEnd, groups) = found;
            return targetStart;
        }
        catch (RegexMatchTimeoutException) { return -3; }
    }

    static Regex Compile(string query, bool regex, bool matchCase, bool word)
    {
        var options = RegexOptions.Multiline | RegexOptions.CultureInvariant | (matchCase ? 0 : RegexOptions.IgnoreCase);
        string pattern = regex ? Translate(query) : Regex.Escape(query);
        if (word && !regex) pattern = @"(?<!\w)" + pattern + @"(?!\w)";
        if (lastRegex == null || pattern != lastPattern || options != lastOptions)
        {
            lastRegex = new Regex(pattern, options, TimeSpan.FromSeconds(5));
            lastPattern = pattern; lastOptions = options;
        }
        return lastRegex;
    }

    /// <summary>Makes ^ and $ treat CR, LF and CR LF alike and maps \&lt; \&gt; to word edges.</summary>
    static string Translate(string p)
    {
        var sb = new StringBuilder();
        bool inClass = false;
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (c == '\\' && i + 1 < p.Length)
            {
                char n = p[++i];
                sb.Append(!inClass && n == '<' ? @"\b(?=\w)" : !inClass && n == '>' ? @"\b(?<=\w)" : $"\\{n}");
            }
            else if (inClass) { inClass = c != ']'; sb.Append(c); }
            else if (c == '[')
            {
                inClass = true;
                sb.Append(c);
                if (i + 1 < p.Length && p[i + 1] == '^') sb.Append(p[++i]);
                if (i + 1 < p.Length && p[i + 1] == ']') sb.Append(p[++i]);
            }
            else sb.Append(c switch { '$' => @"(?=[\r\n]|\z)", '^' => @"(?:(?<=\A|\n)|(?<=\r)(?!\n))", _ => c.ToString() });
        }
        return sb.ToString();
    }

    long NextLineStart(long p) => p >= Length ? Length : doc.LineStart(doc.LineOf(p) + 1);

    (long, long, string[])? Find(Regex re, long lo, long hi, bool backward)
    {
        var w = window;
        bool reuse = w != null && w.Doc == doc && w.Revision == doc.Revision && w.Start <= lo && lo <= w.End && (!backward || w.End >= hi);
        long ws = reuse ? w!.Start : doc.LineStart(doc.LineOf(lo));
        long we = reuse ? w!.End : NextLineStart(backward ? hi : Math.Min(hi, lo + 2048));
        while (true)
        {
            if (!reuse) window = w = new Window(doc, ws, we);
            reuse = false;
            bool complete = we >= hi;
            int from = w!.IndexOf(lo), to = w.IndexOf(Math.Min(hi, we));
            Match? best = null;
            bool grow = false;
            for (var m = re.Match(w.Text, from); m.Success && m.Index <= to; m = m.NextMatch())
            {
                int end = m.Index + m.Length;
                // A match touching the end of a partial window might go on, so the window grows.
                if (!complete && end >= to) { grow = true; break; }
                if (end > to)
                {
                    var cut = re.Match(w.Text.Substring(0, to), m.Index);
                    if (cut.Success) best = cut;
                    break;
                }
                best = m;
                if (!backward) break;
            }
            if (!complete && (grow || best == null)) { we = NextLineStart(Math.Min(Length, ws + 4 * (we - ws) + 2048)); continue; }
            if (best == null) return null;
            var g = best.Groups;
            return (w.ByteOf(best.Index), w.ByteOf(best.Index + best.Length), Enumerable.Range(0, 10).Select(i => i < g.Count ? g[i].Value : "").ToArray());
        }
    }

    string Expand(string r)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < r.Length; i++)
        {
            if (r[i] != '\\' || i + 1 == r.Length) { sb.Append(r[i]); continue; }
            char n = r[++i];
            sb.Append(n switch
            {
                >= '0' and <= '9' => groups.Length > n - '0' ? groups[n - '0'] : "",
                'n' => "\n", 'r' => "\r", 't' => "\t", '\\' => "\\",
                _ => "\\" + n,
            });
        }
        return sb.ToString();
    }

    long ReplaceTarget(byte[] text, bool re)
    {
        if (re) text = Encoding.UTF8.GetBytes(Expand(Encoding.UTF8.GetString(text)));
        long s = Clamp(Math.Min(targetStart, targetEnd)), e = Clamp(Math.Max(targetStart, targetEnd));
        Replace(s, e - s, text);
        targetStart = s; targetEnd = s + text.Length;
        return text.Length;
    }
}
