using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LitePad;

/// <summary>
/// The editor control every text job goes through: Scintilla messages through the direct function,
/// plus the text, streaming load/save and folding helpers the application uses. Positions are UTF-8
/// byte offsets.
/// </summary>
internal sealed class Sci : Scintilla.ScintillaControl
{
    public const int SCI_GETLENGTH = 2006, SCI_GETCURRENTPOS = 2008, SCI_GETANCHOR = 2009, SCI_SETSAVEPOINT = 2014,
        SCI_GETEOLMODE = 2030, SCI_SETEOLMODE = 2031, SCI_GETTEXTRANGEFULL = 2039, SCI_STYLECLEARALL = 2050,
        SCI_STYLESETFORE = 2051, SCI_STYLESETBOLD = 2053, SCI_STYLESETITALIC = 2054, SCI_BEGINUNDOACTION = 2078,
        SCI_ENDUNDOACTION = 2079, SCI_SETCARETLINEVISIBLE = 2096, SCI_SETCARETLINEBACK = 2098, SCI_GETLINEENDPOSITION = 2136,
        SCI_GETSELECTIONSTART = 2143, SCI_GETSELECTIONEND = 2145, SCI_GETLINECOUNT = 2154, SCI_GETMODIFY = 2159,
        SCI_SETSEL = 2160, SCI_LINEFROMPOSITION = 2166, SCI_POSITIONFROMLINE = 2167, SCI_EMPTYUNDOBUFFER = 2175,
        SCI_SETTEXT = 2181, SCI_SETTARGETSTART = 2190, SCI_GETTARGETSTART = 2191, SCI_SETTARGETEND = 2192,
        SCI_GETTARGETEND = 2193, SCI_REPLACETARGET = 2194, SCI_REPLACETARGETRE = 2195, SCI_SEARCHINTARGET = 2197,
        SCI_SETSEARCHFLAGS = 2198, SCI_GETFOLDLEVEL = 2223, SCI_GETFOLDPARENT = 2225, SCI_TOGGLEFOLD = 2231,
        SCI_FOLDLINE = 2237, SCI_SETMARGINTYPEN = 2240, SCI_SETMARGINWIDTHN = 2242, SCI_SETMARGINMASKN = 2244,
        SCI_SETMARGINSENSITIVEN = 2246, SCI_TEXTWIDTH = 2276, SCI_GETDOCPOINTER = 2357, SCI_SETDOCPOINTER = 2358,
        SCI_GETZOOM = 2374, SCI_RELEASEDOCUMENT = 2377, SCI_SETSTATUS = 2382, SCI_GETSTATUS = 2383,
        SCI_POSITIONBEFORE = 2417, SCI_POSITIONAFTER = 2418, SCI_SETEMPTYSELECTION = 2556, SCI_FOLDALL = 2662,
        SCI_SETTARGETRANGE = 2686, SCI_CREATELOADER = 2742, SCI_COLOURISE = 4003, SCI_SETPROPERTY = 4004,
        SCI_SETKEYWORDS = 4005, SCI_SETILEXER = 4033,
        SCFIND_REGEX = 0x200000, SC_FOLDLEVELBASE = 0x400, SC_FOLDLEVELHEADERFLAG = 0x2000;
    const int FoldMargin = 2, StyleLineNumber = 33, Block = 1 << 20;
    long numberKey = -1;

    public event Action? Changed, PositionChanged;
    public event Action<int, long, long>? MacroRecorded;
    public bool Large { get; set; }
    public bool AutoIndent { get; set; }
    public bool FoldingAvailable { get; private set; }
    public FileState? LoadedState { get; private set; }
    public long Revision { get; private set; }

    public Sci()
    {
        Dock = DockStyle.Fill;
        Notify += OnNotify;
        Call(SCI_SETMARGINWIDTHN, 1, 0);
        Call(SCI_SETMARGINTYPEN, FoldMargin, 0);
        Call(SCI_SETMARGINMASKN, FoldMargin, unchecked((int)0xFE000000));
        Call(SCI_SETMARGINSENSITIVEN, FoldMargin, 1);
        Call(SCI_SETCARETLINEVISIBLE, 1);
        Call(SCI_SETCARETLINEBACK, 0xF4F8F2);
        UpdateNumberMargin();
    }

    public static nint CreateLexer(string name) => Scintilla.Lexilla.CreateLexer(name);

    public long Call(int msg, long wParam = 0, long lParam = 0) => DirectFunction(msg, (nint)wParam, (nint)lParam);

    public long Str(int msg, string text, long wParam = 0) => Bytes(msg, Terminated(text), wParam);

    public long Bytes(int msg, byte[] data, long wParam) => Pinned(data, p => Call(msg, wParam, p));

    static byte[] Terminated(string text)
    {
        var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
        Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
        return bytes;
    }

    static T Pinned<T>(object data, Func<nint, T> use)
    {
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try { return use(handle.AddrOfPinnedObject()); }
        finally { handle.Free(); }
    }

    public long Length => Call(SCI_GETLENGTH);
    public long Caret => Call(SCI_GETCURRENTPOS);
    public new long Anchor => Call(SCI_GETANCHOR);
    public long SelectionStart => Call(SCI_GETSELECTIONSTART);
    public long SelectionEnd => Call(SCI_GETSELECTIONEND);
    public bool Modified => Call(SCI_GETMODIFY) != 0;

    public void SetText(string text) => Str(SCI_SETTEXT, text);
    public string AllText() => TextRange(0, Length);
    public void Select(long anchor, long caret) => Call(SCI_SETSEL, anchor, caret);
    public void Saved() => Call(SCI_SETSAVEPOINT);

    /// <summary>Replaces through the target, which is not macro-recorded, as one undo step.</summary>
    public void Replace(long start, long end, string text)
    {
        Call(SCI_SETTARGETRANGE, start, end);
        Str(SCI_REPLACETARGET, text, -1);
    }

    public string TextRange(long start, long length)
    {
        var buffer = new byte[length + 1];
        return Encoding.UTF8.GetString(buffer, 0, (int)Read(start, start + length, buffer));
    }

    long Read(long start, long end, byte[] buffer)
        => Pinned(buffer, p => Pinned(new long[] { start, end, p }, range => Call(SCI_GETTEXTRANGEFULL, 0, range)));

    public void Property(string name, string value)
        => Pinned(Terminated(name), key => Pinned(Terminated(value), text => Call(SCI_SETPROPERTY, key, text)));

    /// <summary>
    /// Strict decoding throws on the first bad byte; the text goes into a fresh document that replaces
    /// the current one only after the whole file was read, so a failed load leaves the editor as it was.
    /// </summary>
    public async Task LoadStreamAsync(string path, Encoding encoding, int skip = 0, Action<long>? progress = null)
    {
        using var stream = FileState.Open(path);
        var state = FileState.Read(stream);
        long total = stream.Length, done = Math.Min(skip, total);
        stream.Position = done;
        // UTF-8 input is already the document's form: it is only validated, not converted.
        bool raw = encoding is UTF8Encoding;
        var decoder = encoding.GetDecoder();
        var encoder = new UTF8Encoding(false).GetEncoder();
        var input = new byte[Block];
        var chars = new char[encoding.GetMaxCharCount(Block)];
        var output = raw ? input : new byte[Encoding.UTF8.GetMaxByteCount(chars.Length)];
        long hint = raw ? total - done : (total - done) * 3 / 2;
        nint loader = (nint)Call(SCI_CREATELOADER, Math.Min(hint, int.MaxValue - 2L * Block));
        bool owned = true;
        int eol = -1;
        byte last = 0;
        var clock = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                int n = await stream.ReadAsync(input, 0, input.Length);
                bool end = n == 0;
                int count = decoder.GetChars(input, 0, n, chars, 0, end);
                int length = raw ? n : encoder.GetBytes(chars, 0, count, output, 0, end);
                if (eol < 0) eol = FindEol(output, length, ref last);
                LoaderAddData(loader, output, length);
                done += n;
                progress?.Invoke(done);
                if (end) break;
                // Yielding now and then lets the message loop (and its timers) run during a long load.
                if (clock.ElapsedMilliseconds >= 30) { await Task.Delay(1); clock.Restart(); }
            }
            nint document = LoaderConvertToDocument(loader);
            owned = false;
            Call(SCI_SETDOCPOINTER, 0, document);
            Call(SCI_RELEASEDOCUMENT, 0, document);
        }
        finally { if (owned) LoaderRelease(loader); }
        if (eol < 0 && last == '\r') eol = 1;
        if (eol >= 0) Call(SCI_SETEOLMODE, eol);
        Call(SCI_EMPTYUNDOBUFFER);
        Saved();
        LoadedState = state;
        Swapped();
    }

    /// <summary>EOL mode of the first line end (0 CRLF, 1 CR, 2 LF), or -1; a CR at a block end waits in last.</summary>
    static int FindEol(byte[] data, int length, ref byte last)
    {
        for (int i = 0; i < length; i++)
        {
            if (last == '\r') return data[i] == '\n' ? 0 : 1;
            if (data[i] == '\n') return 2;
            last = data[i];
        }
        return -1;
    }

    public async Task WriteStreamAsync(string path, Encoding encoding, bool bom, bool flush)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16, FileOptions.Asynchronous);
        if (bom) { var preamble = encoding.GetPreamble(); await stream.WriteAsync(preamble, 0, preamble.Length); }
        bool raw = encoding is UTF8Encoding;
        // Both coders keep state between blocks, so characters split at a block edge survive.
        var decoder = new UTF8Encoding(false).GetDecoder();
        var encoder = encoding.GetEncoder();
        var buffer = new byte[Block + 1];
        var chars = new char[Block + 1];
        var output = raw ? buffer : new byte[encoding.GetMaxByteCount(chars.Length)];
        long length = Length;
        var clock = Stopwatch.StartNew();
        for (long position = 0; position < length;)
        {
            int n = (int)Read(position, Math.Min(length, position + Block), buffer);
            if (n == 0) break;
            position += n;
            bool end = position >= length;
            int count = raw ? n : encoder.GetBytes(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0, end), output, 0, end);
            await stream.WriteAsync(output, 0, count);
            if (clock.ElapsedMilliseconds >= 30) { await Task.Delay(1); clock.Restart(); }
        }
        await stream.FlushAsync();
        if (flush) stream.Flush(true);
    }

    /// <summary>Takes the other editor's document; it stays alive after the other editor is disposed.</summary>
    public void UseDocumentFrom(Sci other)
    {
        Call(SCI_SETDOCPOINTER, 0, other.Call(SCI_GETDOCPOINTER));
        Swapped();
    }

    void Swapped()
    {
        Revision++;
        UpdateNumberMargin();
        Changed?.Invoke();
    }

    public void ConfigureFolding(bool enabled)
    {
        FoldingAvailable = enabled;
        // Contracted lines are shown again before the levels that hid them go away.
        if (!enabled) Call(SCI_FOLDALL, 1);
        Property("fold", enabled ? "1" : "0");
        Call(SCI_SETMARGINWIDTHN, FoldMargin, enabled ? 16 : 0);
    }

    /// <summary>Toggles the fold the caret line heads, or else the one enclosing it.</summary>
    public void ToggleCurrentFold()
    {
        long line = Call(SCI_LINEFROMPOSITION, Caret);
        if ((Call(SCI_GETFOLDLEVEL, line) & SC_FOLDLEVELHEADERFLAG) == 0) line = Call(SCI_GETFOLDPARENT, line);
        if (line >= 0) Call(SCI_TOGGLEFOLD, line);
    }

    /// <summary>Expands everything, or contracts every header at every level.</summary>
    public void SetAllFolds(bool expand) => Call(SCI_FOLDALL, expand ? 1 : 4);

    /// <summary>Folds or unfolds the headers at nesting level <paramref name="level"/> (1 is the outermost).</summary>
    public void SetFoldLevel(int level, bool expand)
    {
        long lines = Call(SCI_GETLINECOUNT);
        for (long line = 0; line < lines; line++)
        {
            long fold = Call(SCI_GETFOLDLEVEL, line);
            if ((fold & SC_FOLDLEVELHEADERFLAG) != 0 && (fold & 0xFFF) - SC_FOLDLEVELBASE == level - 1)
                Call(SCI_FOLDLINE, line, expand ? 1 : 0);
        }
    }

    void OnNotify(Scintilla.SCNotification n)
    {
        switch (n.Code)
        {
            case 2001: Indent(n.Ch); break; // SCN_CHARADDED
            case 2007: UpdateNumberMargin(); PositionChanged?.Invoke(); break; // SCN_UPDATEUI
            case 2008 when (n.ModificationType & 3) != 0: Revision++; Changed?.Invoke(); break; // SCN_MODIFIED
            case 2009: MacroRecorded?.Invoke(n.Message, n.WParam, n.LParam); break; // SCN_MACRORECORD
            case 2010 when n.Margin == FoldMargin: Call(SCI_TOGGLEFOLD, Call(SCI_LINEFROMPOSITION, n.Position)); break; // SCN_MARGINCLICK
        }
    }

    /// <summary>
    /// After Enter the new line gets the previous line's leading tabs and spaces. The text goes in
    /// through the target, which is not recorded: replaying a recorded newline indents by itself.
    /// </summary>
    void Indent(int ch)
    {
        if (!AutoIndent || ch != (Call(SCI_GETEOLMODE) == 1 ? '\r' : '\n')) return;
        long caret = Caret, line = Call(SCI_LINEFROMPOSITION, caret);
        if (line == 0) return;
        long start = Call(SCI_POSITIONFROMLINE, line - 1);
        string previous = TextRange(start, Math.Min(4096, Call(SCI_GETLINEENDPOSITION, line - 1) - start));
        string indent = previous.Substring(0, previous.Length - previous.TrimStart(' ', '\t').Length);
        if (indent.Length == 0) return;
        Replace(caret, caret, indent);
        Call(SCI_SETEMPTYSELECTION, caret + indent.Length);
    }

    void UpdateNumberMargin()
    {
        long key = Math.Max(3, Call(SCI_GETLINECOUNT).ToString().Length) * 256L + (Call(SCI_GETZOOM) & 0xFF);
        if (key == numberKey) return;
        numberKey = key;
        Call(SCI_SETMARGINWIDTHN, 0, Str(SCI_TEXTWIDTH, new string('9', (int)(key >> 8)), StyleLineNumber) + 12);
    }
}
