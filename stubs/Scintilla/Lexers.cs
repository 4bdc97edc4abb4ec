// Part of the Scintilla stand-in (see ScintillaControl.cs): replaces Lexilla with one small generic
// lexer that styles comments, strings, numbers, keyword set 0, operators and markup tags, and sets
// fold levels from braces (code) or tags (markup).
using System.Text;

namespace Scintilla;

/// <summary>Lexilla's factory: a handle for each known lexer name, 0 for any other.</summary>
public static class Lexilla
{
    static readonly string[] names = ("null cpp hypertext xml json sql mssql mysql python batch bash makefile props css " +
        "perl ruby lua tex latex pascal fortran f77 lisp tcl vb vbscript asm diff powershell yaml toml markdown rust erlang " +
        "haskell caml ada d matlab octave nsis inno r cmake registry coffeescript nim raku gdscript escript forth smalltalk " +
        "verilog vhdl purebasic freebasic blitzbasic powerbasic au3 avs baan COBOL kix nncrontab oscript ps rebol sas spice " +
        "srec ihex tehex txt2tags visualprolog asn1 mmixal csound hollywood julia fsharp dart zig errorlist po abaqus asy " +
        "sorcins tads3 cil clarion dataflex x12 gui4cli lout metapost pov powerpro abl stata tal tacl a68k sml modula kvirc " +
        "maxima bib").Split(' ');
    static readonly Dictionary<nint, Lexer> created = [];
    static long next = 0x20000;

    public static nint CreateLexer(string name)
    {
        int id = Array.IndexOf(names, name);
        if (id < 0) return 0;
        var handle = (nint)(next += 16);
        // Ids follow the order of the names list (null gets 1, cpp gets 2 and so on), not
        // Lexilla's SCLEX_ numbering, so SCI_GETLEXER gives values that differ from Scintilla's
        // for most lexers.
        created[handle] = new Lexer(name, id + 1);
        return handle;
    }

    internal static Lexer? Take(nint handle)
    {
        if (!created.TryGetValue(handle, out var lexer)) return null;
        created.Remove(handle);
        return lexer;
    }
}

internal sealed class Lexer
{
    const string Operators = "+-*/%=<>!&|^~?:;,.(){}[]@";
    static readonly HashSet<string> voidTags = ["area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"];
    public readonly string Name;
    public readonly int Id;
    public readonly Dictionary<string, string> Properties = [];
    readonly string[] lineComments;
    readonly bool block, markup, markdown, caseless;
    HashSet<string> keywords = [];
    byte[] text = new byte[256], styles = new byte[256];

    public Lexer(string name, int id)
    {
        Name = name; Id = id;
        markup = name is "hypertext" or "xml";
        markdown = name == "markdown";
        caseless = name is "sql" or "mssql" or "mysql" or "vb" or "vbscript" or "batch" or "pascal" or "fortran" or "f77"
            or "ada" or "COBOL" or "purebasic" or "freebasic" or "blitzbasic" or "powerbasic";
        lineComments = name switch
        {
            "python" or "bash" or "perl" or "ruby" or "yaml" or "toml" or "r" or "makefile" or "cmake" or "powershell" or "tcl"
                or "nim" or "raku" or "gdscript" or "coffeescript" or "julia" => ["#"],
            "props" => ["#", ";"],
            "sql" or "mssql" or "lua" or "ada" or "haskell" => ["--"],
            "mysql" => ["--", "#"],
            "asm" or "lisp" or "au3" or "registry" or "nsis" or "inno" => [";"],
            "vb" or "vbscript" => ["'"],
            "tex" or "latex" or "matlab" or "octave" or "erlang" => ["%"],
            "batch" => [],
            _ => ["//"],
        };
        block = lineComments is ["//"] || name is "sql" or "mssql" or "mysql";
    }

    public bool IsNull => Name == "null";
    /// <summary>
    /// Folding turns on only when the property is exactly "1". Lexilla lexers read fold as a
    /// number, so any nonzero value enables it there.
    /// </summary>
    bool Folding => Properties.TryGetValue("fold", out var f) && f == "1";

    /// <summary>
    /// Only keyword set 0 has any effect; every other set is dropped. Lexilla lexers use several
    /// sets, for example a second list of type names in cpp.
    /// </summary>
    public void SetKeywords(int set, string words)
    {
        if (set == 0) keywords = new(words.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries),
            caseless ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    /// <summary>Styles one line; state carries (depth &lt;&lt; 8 | mode) from line to line. Answers the fold level.</summary>
    public int Lex(Doc d, int line, ref int state)
    {
        if (IsNull || d.Styles == null) return Doc.Base;
        long start = d.LineStart(line);
        int n = (int)(d.LineStart(line + 1) - start);
        if (text.Length < n) { text = new byte[n * 2]; styles = new byte[n * 2]; }
        d.Text.CopyTo((int)start, text, 0, n);
        Array.Clear(styles, 0, n);
        // Every language shares one style numbering borrowed from the C++ lexer (1 block comment,
        // 2 line comment, 4 number, 5 keyword, 6 and 7 strings, 10 operator), with markup using 3
        // for tags, 8 for attributes and 9 for comments. Each Lexilla lexer has its own SCE_
        // numbers, so these style indexes do not match the real lexers.
        int depth = state >> 8, mode = state & 0xFF, startDepth = depth;
        if (markup) Markup(n, ref mode, ref depth);
        else if (markdown) { int k = 0; while (k < n && text[k] == '#') k++; if (k > 0) Fill(0, n, 5 + Math.Min(k, 6)); }
        else Code(n, ref mode, ref depth);
        d.Styles.Write((int)start, styles, 0, n);
        depth = Math.Min(depth, 0xB00);
        state = depth << 8 | mode;
        if (!Folding || markdown) return Doc.Base;
        return (Doc.Base + startDepth) | (depth > startDepth ? Doc.Header : 0);
    }

    void Fill(int from, int to, int style) { for (int i = from; i < to; i++) styles[i] = (byte)style; }
    static bool IsWord(byte c) => c >= 0x80 || c == '_' || c >= '0' && c <= '9' || (c | 0x20) >= 'a' && (c | 0x20) <= 'z';
    static bool IsDigit(byte c) => c >= '0' && c <= '9';
    bool At(int n, int i, string s)
    {
        if (i + s.Length > n) return false;
        for (int k = 0; k < s.Length; k++) if (text[i + k] != s[k]) return false;
        return true;
    }
    int Find(int n, int from, string s) { for (int i = from; i < n; i++) if (At(n, i, s)) return i; return -1; }

    // Mode 1 is "inside a block comment".
    void Code(int n, ref int mode, ref int depth)
    {
        int i = 0;
        if (mode == 1) { i = BlockEnd(n, 0); if (i < 0) return; mode = 0; }
        if (Name == "batch")
        {
            int s = 0; while (s < n && (text[s] == ' ' || text[s] == '\t' || text[s] == '@')) s++;
            if (At(n, s, "::") || s + 3 <= n && Encoding.ASCII.GetString(text, s, 3).Equals("rem", StringComparison.OrdinalIgnoreCase)
                && (s + 3 == n || text[s + 3] <= ' ')) { Fill(s, n, 2); return; }
        }
        while (i < n)
        {
            byte c = text[i];
            foreach (var comment in lineComments) if (At(n, i, comment)) { Fill(i, n, 2); return; }
            if (block && At(n, i, "/*"))
            {
                Fill(i, i + 2, 1);
                mode = 1;
                i = BlockEnd(n, i + 2);
                if (i < 0) return;
                mode = 0;
                continue;
            }
            int e = i + 1;
            if (c == '"' || c == '\'')
            {
                while (e < n && text[e] != c && text[e] != '\n' && text[e] != '\r') e += text[e] == '\\' ? 2 : 1;
                e = Math.Min(n, e < n && text[e] == c ? e + 1 : e);
                Fill(i, e, c == '"' ? 6 : 7);
            }
            else if ((IsDigit(c) || c == '.' && e < n && IsDigit(text[e])) && (i == 0 || !IsWord(text[i - 1])))
            {
                while (e < n && (IsWord(text[e]) || text[e] == '.')) e++;
                Fill(i, e, 4);
            }
            else if (IsWord(c))
            {
                while (e < n && IsWord(text[e])) e++;
                if (keywords.Contains(Encoding.UTF8.GetString(text, i, e - i))) Fill(i, e, 5);
            }
            else if (Operators.IndexOf((char)c) >= 0)
            {
                styles[i] = 10;
                if (c == '{') depth++;
                else if (c == '}' && depth > 0) depth--;
            }
            i = e;
        }
    }

    int BlockEnd(int n, int from)
    {
        int k = Find(n, from, "*/");
        Fill(from, k < 0 ? n : k + 2, 1);
        return k < 0 ? -1 : k + 2;
    }

    // Modes: 0 text, 1 comment, 2 inside a tag, 3/4 double/single-quoted value; 0x10 marks a tag that
    // opens a fold when its '>' arrives.
    void Markup(int n, ref int mode, ref int depth)
    {
        bool pending = (mode & 0x10) != 0;
        int m = mode & 0xF, i = 0;
        while (i < n)
        {
            byte c = text[i];
            int e = i + 1;
            if (m == 1)
            {
                int k = Find(n, i, "-->");
                e = k < 0 ? n : k + 3;
                if (k >= 0) m = 0;
                Fill(i, e, 9);
            }
            else if (m is 3 or 4)
            {
                byte quote = (byte)(m == 3 ? '"' : '\'');
                e = i;
                while (e < n && text[e] != quote) e++;
                Fill(i, Math.Min(n, e + 1), m == 3 ? 6 : 7);
                if (e < n) { e++; m = 2; }
            }
            else if (m == 2)
            {
                if (c == '>') { styles[i] = 3; if (pending) depth++; pending = false; m = 0; }
                else if ((c == '/' || c == '?') && e < n && text[e] == '>') { Fill(i, i + 2, 3); e++; pending = false; m = 0; }
                else if (c == '"') { styles[i] = 6; m = 3; }
                else if (c == '\'') { styles[i] = 7; m = 4; }
                else if (IsWord(c) || c == '-' || c == ':') { while (e < n && (IsWord(text[e]) || text[e] is (byte)'-' or (byte)':')) e++; Fill(i, e, 8); }
            }
            else if (At(n, i, "<!--")) { Fill(i, i + 4, 9); e = i + 4; m = 1; }
            else if (c == '<' && e < n && (text[e] is (byte)'/' or (byte)'!' or (byte)'?' || IsWord(text[e]) && text[e] < 0x80))
            {
                byte kind = text[e];
                if (kind is (byte)'/' or (byte)'!' or (byte)'?') e++;
                int name = e;
                while (e < n && (IsWord(text[e]) || text[e] is (byte)'-' or (byte)':' or (byte)'.')) e++;
                Fill(i, e, 3);
                if (kind == '/') { if (depth > 0) depth--; pending = false; }
                else pending = kind != '!' && kind != '?' && !(Name == "hypertext" && voidTags.Contains(Encoding.ASCII.GetString(text, name, e - name).ToLowerInvariant()));
                m = 2;
            }
            i = e;
        }
        mode = m | (pending ? 0x10 : 0);
    }
}
