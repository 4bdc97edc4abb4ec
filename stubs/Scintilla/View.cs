// Part of the Scintilla stand-in (see ScintillaControl.cs): layout, plain painting, scrolling and
// mouse and keyboard input.
using System.Drawing.Text;
using System.Text;

namespace Scintilla;

public partial class ScintillaControl
{
    /// <summary>
    /// Styles keep only colours, bold and italic, and every style draws in the one family and
    /// zoom-based size chosen below, whereas Scintilla gives each style its own font name, size and
    /// further attributes such as underline.
    /// </summary>
    struct Style { public int Fore, Back; public bool Bold, Italic; }
    struct MarginInfo { public int Type, Width, Mask; public bool Sensitive; }

    sealed class LineLayout
    {
        public string Text = "";
        public int Count;
        public int[] Byte = [], Cell = [], Char = [];
    }

    static readonly string family = ChooseFamily();
    static readonly StringFormat format = MakeFormat();
    static readonly string[] mnemonics = "NUL SOH STX ETX EOT ENQ ACK BEL BS HT LF VT FF CR SO SI DLE DC1 DC2 DC3 DC4 NAK SYN ETB CAN EM SUB ESC FS GS RS US".Split(' ');
    readonly Style[] styles = new Style[256];
    readonly MarginInfo[] margins = new MarginInfo[5];
    readonly int[] markerSymbol = new int[32], markerBack = new int[32];
    readonly Dictionary<int, SolidBrush> brushes = [];
    readonly VScrollBar vbar = new() { Dock = DockStyle.Right };
    readonly HScrollBar hbar = new() { Dock = DockStyle.Bottom };
    int viewWS, controlSymbol, zoom, wrapMode, caretLineBack = 0xE8FFFF, first, xOffset, lineHeight = 16, widest, wrapWidth;
    bool viewEOL, caretLineVisible, dragging;
    float cw = 8;
    int[]? visibleMap, rowStarts;
    Font[] fonts = [];

    static string ChooseFamily()
    {
        using var installed = new InstalledFontCollection();
        var names = installed.Families.Select(f => f.Name).ToList();
        return new[] { "D2Coding", "NanumGothicCoding", "Consolas", "DejaVu Sans Mono" }.FirstOrDefault(names.Contains) ?? FontFamily.GenericMonospace.Name;
    }

    static StringFormat MakeFormat()
    {
        var f = (StringFormat)StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return f;
    }

    void InitView()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.IBeam;
        for (int i = 0; i < styles.Length; i++) styles[i].Back = 0xFFFFFF;
        styles[33].Back = 0xE4E4E4;
        margins[0].Type = 1;
        margins[1] = new MarginInfo { Width = 16, Mask = 0x1FFFFFF };
        for (int i = 0; i < 32; i++) markerBack[i] = 0xFFFFFF;
        vbar.Scroll += (_, e) => Run(() => { SetFirst(e.NewValue); updated |= 4; });
        hbar.Scroll += (_, e) => Run(() => { xOffset = e.NewValue; updated |= 4; });
        Controls.Add(vbar);
        Controls.Add(hbar);
        Metrics();
    }

    void Metrics()
    {
        foreach (var f in fonts) f.Dispose();
        float size = Math.Max(4, 10 + zoom);
        fonts = [new(family, size), new(family, size, FontStyle.Bold), new(family, size, FontStyle.Italic), new(family, size, FontStyle.Bold | FontStyle.Italic)];
        using var bitmap = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bitmap);
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        cw = g.MeasureString(new string('M', 20), fonts[0], PointF.Empty, format).Width / 20;
        lineHeight = (int)Math.Ceiling(fonts[0].GetHeight(g)) + 1;
    }

    void SetZoom(int value)
    {
        zoom = Math.Max(-10, Math.Min(20, value));
        Metrics();
        updated |= 4;
    }

    static Color Colour(int bgr) => Color.FromArgb(bgr & 0xFF, bgr >> 8 & 0xFF, bgr >> 16 & 0xFF);
    SolidBrush Brush(int bgr) => brushes.TryGetValue(bgr, out var b) ? b : brushes[bgr] = new SolidBrush(Colour(bgr));

    int MarginsWidth => margins.Sum(m => m.Width);
    int TextLeft => MarginsWidth + 4;
    int TextAreaWidth => Math.Max(0, ClientSize.Width - (vbar.Visible ? vbar.Width : 0));
    int TextAreaHeight => Math.Max(0, ClientSize.Height - (hbar.Visible ? hbar.Height : 0));
    int LinesOnScreen => Math.Max(1, TextAreaHeight / lineHeight);

    // ---- Hidden lines: display lines skip them ----
    int[]? VisibleMap()
    {
        if (doc.HiddenCount == 0) return null;
        if (visibleMap == null)
        {
            var list = new List<int>(doc.Lines);
            for (int l = 0; l < doc.Lines; l++) if ((doc.Data[l].Flags & Doc.Hidden) == 0) list.Add(l);
            visibleMap = list.ToArray();
        }
        return visibleMap;
    }

    int DisplayCount => VisibleMap()?.Length ?? doc.Lines;

    int DisplayOf(int line) => VisibleMap() is { } map ? Floor(map, map.Length, line) : line;

    /// <summary>The last of the first count (ascending) entries that is at most value, or 0.</summary>
    static int Floor(int[] a, int count, int value)
    {
        int lo = 0, hi = count - 1;
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (a[mid] <= value) lo = mid; else hi = mid - 1; }
        return lo;
    }

    int DocLine(int display)
    {
        var map = VisibleMap();
        display = Math.Max(0, Math.Min(display, (map?.Length ?? doc.Lines) - 1));
        return map == null ? display : map[display];
    }

    // ---- Wrapping: with it on, scrolling, painting and hit testing count rows, each display line taking as
    // many as the text area's width needs; with it off a display line is one row ----
    int WrapCells => Math.Max(1, (int)((TextAreaWidth - TextLeft) / cw) - 1);

    /// <summary>With wrap on, the first row of each display line and then the row count; rebuilt for a new width
    /// with the same line at the top.</summary>
    int[]? RowStarts()
    {
        if (wrapMode == 0) return null;
        int width = WrapCells, count = DisplayCount;
        if (rowStarts != null && wrapWidth == width) return rowStarts;
        int top = rowStarts == null ? -1 : Floor(rowStarts, rowStarts.Length - 1, first);
        var starts = new int[count + 1];
        for (int d = 0; d < count; d++)
        {
            int line = DocLine(d);
            // A byte takes at most 4 cells, so a short line needs no layout to know it is one row.
            starts[d + 1] = starts[d] + (4 * (doc.LineEnd(line) - doc.LineStart(line)) <= width ? 1 : Wrap(line).Starts.Length);
        }
        (rowStarts, wrapWidth) = (starts, width);
        if (top >= 0 && top < count) first = starts[top];
        return starts;
    }

    /// <summary>A line's layout and the layout index each of its rows starts at: breaks follow the last space
    /// that lets the row fit, else the width; a space that overflows stays at the row's end.</summary>
    (LineLayout L, int[] Starts) Wrap(int line, int maxCell = int.MaxValue, long stopAt = long.MaxValue)
    {
        if (wrapMode == 0) return (Lay(line, maxCell, stopAt), [0]);
        // Every nonzero wrap mode breaks at the last space as word wrapping does, whereas
        // Scintilla's SC_WRAP_CHAR mode breaks between any two characters.
        var l = Lay(line);
        long ls = doc.LineStart(line);
        var starts = new List<int> { 0 };
        for (int k = 0, start = 0, space = 0, width = WrapCells; k < l.Count; k++)
        {
            bool blank = doc[ls + l.Byte[k]] is (byte)' ' or (byte)'\t';
            if (k > start && l.Cell[k + 1] - l.Cell[start] > width)
            {
                if (!blank) starts.Add(start = space > start && l.Cell[k + 1] - l.Cell[space] <= width ? space : k);
                else if (k + 1 < l.Count) starts.Add(start = k + 1);
            }
            if (blank) space = k + 1;
        }
        return (l, starts.ToArray());
    }

    int RowCount => RowStarts() is { } starts ? starts[starts.Length - 1] : DisplayCount;

    /// <summary>The document line shown on a display row, and which of that line's rows it is.</summary>
    (int Line, int Sub) RowLine(int row)
    {
        if (RowStarts() is not { } starts) return (DocLine(row), 0);
        row = Math.Max(0, Math.Min(row, starts[starts.Length - 1] - 1));
        int d = Floor(starts, starts.Length - 1, row);
        return (DocLine(d), row - starts[d]);
    }

    int FirstRow(int line) => RowStarts() is { } starts ? starts[DisplayOf(line)] : DisplayOf(line);

    /// <summary>The display row a position is on, and its cell counted from that row's start.</summary>
    (int Row, int Cell) RowOf(long pos)
    {
        pos = Clamp(pos);
        int line = doc.LineOf(pos), sub = 0;
        var (l, starts) = Wrap(line, int.MaxValue, pos);
        int k = Index(l, pos - doc.LineStart(line));
        while (sub + 1 < starts.Length && starts[sub + 1] <= k) sub++;
        return (FirstRow(line) + sub, l.Cell[k] - l.Cell[starts[sub]]);
    }

    void SetWrap(int mode)
    {
        int top = RowLine(first).Line;
        (wrapMode, rowStarts, xOffset) = (mode, null, 0);
        hbar.Visible = mode == 0;
        SetFirst(FirstRow(top));
        updated |= 4;
    }

    void SetFirst(int row)
    {
        int before = first, count = RowCount;
        // A re-wrap for a new width moves first to keep its line at the top; row moves with it.
        first = Math.Max(0, Math.Min(row + first - before, count - LinesOnScreen));
    }

    void ScrollToCaret()
    {
        var (d, cell) = RowOf(Caret);
        int n = LinesOnScreen;
        if (d < first) SetFirst(d);
        else if (d >= first + n) SetFirst(d - n + 1);
        if (wrapMode != 0) { updated |= 4; return; }
        float x = cell * cw;
        int width = TextAreaWidth - TextLeft;
        if (x < xOffset) xOffset = (int)Math.Max(0, x - width / 3);
        else if (x > xOffset + width - 2 * cw) xOffset = (int)(x - width * 2 / 3);
        updated |= 4;
    }

    static void SetBar(ScrollBar bar, int max, int page, int value)
    {
        page = Math.Max(1, page);
        if (bar.Maximum != max) bar.Maximum = Math.Max(0, max);
        if (bar.LargeChange != page) bar.LargeChange = page;
        value = Math.Max(0, Math.Min(value, bar.Maximum));
        if (bar.Value != value) bar.Value = value;
    }

    void UpdateScrollBars()
    {
        SetBar(vbar, RowCount - 1, LinesOnScreen, first);
        int width = Math.Max(1, TextAreaWidth - TextLeft);
        SetBar(hbar, Math.Max(xOffset + width, (int)((widest + 4) * cw)), width, xOffset);
        hbar.SmallChange = Math.Max(1, (int)cw);
    }

    // ---- Layout: one entry per character, with its byte offset, cell and drawn-text index ----
    static bool Wide(int c) => c is >= 0x1100 and <= 0x115F or >= 0x2E80 and <= 0xA4CF or >= 0xAC00 and <= 0xD7A3
        or >= 0xF900 and <= 0xFAFF or >= 0xFE30 and <= 0xFE4F or >= 0xFF00 and <= 0xFF60 or >= 0xFFE0 and <= 0xFFE6
        or >= 0x1F300 and <= 0x1FAFF or >= 0x20000 and <= 0x3FFFD;

    /// <summary>
    /// Widths come from a fixed cell grid, two cells for the ranges in Wide and one otherwise,
    /// whereas Scintilla measures each character with its style's font, so proportional text lays
    /// out differently.
    /// </summary>
    LineLayout Lay(int line, int maxCell = int.MaxValue, long stopAt = long.MaxValue)
    {
        long ls = doc.LineStart(line), le = Math.Min(doc.LineEnd(line), Math.Max(ls, stopAt));
        int n = (int)(le - ls);
        var bytes = doc.Bytes(ls, n);
        var l = new LineLayout { Byte = new int[n + 1], Cell = new int[n + 1], Char = new int[n + 1] };
        var sb = new StringBuilder(n);
        int i = 0, k = 0, cell = 0;
        while (i < n && cell <= maxCell)
        {
            int b = bytes[i], len = 1, cp = b;
            if (b >= 0x80)
            {
                len = b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : b >= 0xC0 ? 2 : 1;
                bool valid = len > 1 && i + len <= n;
                for (int j = 1; valid && j < len; j++) valid = Continuation(bytes[i + j]);
                if (!valid) { len = 1; cp = 0xFFFD; }
                else { cp = b & (0x7F >> len); for (int j = 1; j < len; j++) cp = cp << 6 | bytes[i + j] & 0x3F; }
            }
            l.Byte[k] = i; l.Cell[k] = cell; l.Char[k] = sb.Length;
            if (cp == '\t') { cell += TabWidth - cell % TabWidth; sb.Append(' '); }
            else if (cp < 32 || cp == 127)
            {
                cell += controlSymbol >= 32 ? 1 : (cp == 127 ? 3 : mnemonics[cp].Length) + 1;
                sb.Append(controlSymbol >= 32 ? (char)controlSymbol : ' ');
            }
            else { cell += Wide(cp) ? 2 : 1; sb.Append(char.ConvertFromUtf32(cp is >= 0xD800 and <= 0xDFFF ? 0xFFFD : cp)); }
            i += len; k++;
        }
        l.Byte[k] = i; l.Cell[k] = cell; l.Char[k] = sb.Length;
        l.Count = k; l.Text = sb.ToString();
        return l;
    }

    static int Index(LineLayout l, long offset)
    {
        int lo = 0, hi = l.Count;
        while (lo < hi) { int mid = (lo + hi) / 2; if (l.Byte[mid] < offset) lo = mid + 1; else hi = mid; }
        return lo;
    }

    int CellOf(long pos)
    {
        pos = Clamp(pos);
        int line = doc.LineOf(pos);
        var l = Lay(line, int.MaxValue, pos);
        return l.Cell[Index(l, pos - doc.LineStart(line))];
    }

    int Cells(string text)
    {
        int cells = 0;
        for (int i = 0; i < text.Length; i++)
        {
            int cp = char.ConvertToUtf32(text, char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? i++ : i);
            cells += cp == '\t' ? TabWidth - cells % TabWidth : Wide(cp) ? 2 : 1;
        }
        return cells;
    }

    /// <summary>Position at a cell: the nearest character edge, or (floor) the character covering it.</summary>
    long PosFromCell(int line, double cell, bool nearest)
    {
        var l = Lay(line, (int)Math.Min(int.MaxValue - 4, cell) + 2);
        long start = doc.LineStart(line);
        for (int k = 0; k < l.Count; k++)
            if (cell < (nearest ? (l.Cell[k] + l.Cell[k + 1]) / 2.0 : l.Cell[k + 1])) return start + l.Byte[k];
        return start + l.Byte[l.Count];
    }

    (int Line, int Sub) RowAt(int y) => RowLine(first + (int)Math.Floor(y / (double)lineHeight));
    int LineAt(int y) => RowAt(y).Line;
    double CellFromX(int x) => Math.Max(0, (x - TextLeft + xOffset) / (double)cw);

    long PosFromPoint(int x, int y)
    {
        var (line, sub) = RowAt(y);
        if (wrapMode == 0) return PosFromCell(line, CellFromX(x), true);
        // Past the end of a row that is not the line's last, the caret goes before the row's last character.
        var (l, starts) = Wrap(line);
        int end = sub + 1 < starts.Length ? starts[sub + 1] - 1 : l.Count;
        return Math.Min(PosFromCell(line, CellFromX(x) + l.Cell[starts[sub]], true), doc.LineStart(line) + l.Byte[end]);
    }

    // ---- Painting ----
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        SetFirst(first);
        int width = TextAreaWidth, height = TextAreaHeight, left = MarginsWidth, caretLine = CaretLine;
        int count = Math.Max(0, Math.Min(LinesOnScreen + 1, RowCount - first));
        if (count > 0) doc.EnsureStyled(RowLine(first + count - 1).Line);
        g.Clear(Colour(styles[32].Back));
        g.SetClip(new Rectangle(left, 0, Math.Max(0, width - left), height));
        for (int k = 0; k < count;)
        {
            var (line, sub) = RowLine(first + k);
            var (l, starts) = Wrap(line, (int)((xOffset + width) / cw) + 2);
            do PaintLine(g, line, l, starts, Math.Min(sub, starts.Length - 1), k * lineHeight, width, caretLine);
            while (++k < count && ++sub < starts.Length);
        }
        g.ResetClip();
        PaintMargins(g, count, height);
    }

    /// <summary>Paints row sub of a line laid out as l with its rows starting at the layout indexes in starts.</summary>
    void PaintLine(Graphics g, int line, LineLayout l, int[] starts, int sub, int y, int width, int caretLine)
    {
        long ls = doc.LineStart(line), le = doc.LineEnd(line), next = doc.LineStart(line + 1);
        int from = starts[sub], to = sub + 1 < starts.Length ? starts[sub + 1] : l.Count;
        bool last = sub + 1 == starts.Length;
        long rs = ls + l.Byte[from], re = last ? le : ls + l.Byte[to];
        int textLeft = TextLeft, markers = doc.Data[line].Markers, back = -1;
        for (int n = 0; n < 32; n++) if ((markers >> n & 1) != 0 && markerSymbol[n] == 22) back = markerBack[n];
        if (back < 0 && caretLineVisible && line == caretLine) back = caretLineBack;
        if (back >= 0) g.FillRectangle(Brush(back), MarginsWidth, y, width, lineHeight);
        widest = Math.Max(widest, l.Cell[l.Count]);
        float shift = xOffset + l.Cell[from] * cw;
        float X(int cell) => textLeft + cell * cw - shift;
        int CellAt(long pos) => l.Cell[Index(l, pos - ls)];
        foreach (var r in sels)
        {
            if (r.Empty || r.End < rs || r.Start > re) continue;
            float x1 = X(CellAt(Math.Max(r.Start, rs))), x2 = X(CellAt(Math.Min(r.End, re))) + (last && r.End > le ? cw : 0);
            g.FillRectangle(Brush(0xFFD6AD), x1, y, x2 - x1, lineHeight);
        }
        int k = from;
        while (k < to && l.Cell[k + 1] * cw < shift) k++;
        while (k < to)
        {
            int at = (int)ls + l.Byte[k], style = doc.Styles?[at] ?? 0;
            byte b = doc[at];
            var s = styles[style];
            var font = fonts[(s.Bold ? 1 : 0) | (s.Italic ? 2 : 0)];
            int span = l.Cell[k + 1] - l.Cell[k];
            // Any nonzero whitespace mode shows tab arrows and space dots everywhere, whereas
            // Scintilla's SCWS_VISIBLEAFTERINDENT and SCWS_VISIBLEONLYININDENT modes limit them to
            // after or inside the indentation.
            if (b == '\t') { if (viewWS != 0) g.DrawString("→", font, Brush(0xB0B0B0), X(l.Cell[k]), y, format); k++; continue; }
            if (b < 32 || b == 127)
            {
                if (controlSymbol < 32)
                {
                    g.FillRectangle(Brush(s.Fore), X(l.Cell[k]) + 1, y + 1, (span - 1) * cw, lineHeight - 2);
                    g.DrawString(b == 127 ? "DEL" : mnemonics[b], font, Brush(s.Back), X(l.Cell[k]) + 1, y, format);
                }
                k++;
                continue;
            }
            if (span == 2 || b == ' ' && viewWS != 0)
            {
                g.DrawString(b == ' ' ? "·" : l.Text.Substring(l.Char[k], l.Char[k + 1] - l.Char[k]), font, Brush(b == ' ' ? 0xB0B0B0 : s.Fore), X(l.Cell[k]), y, format);
                k++;
                continue;
            }
            int j = k + 1;
            while (j < to && l.Cell[j + 1] - l.Cell[j] == 1 && (doc.Styles?[(int)ls + l.Byte[j]] ?? 0) == style
                && doc[ls + l.Byte[j]] is var c && c >= 32 && c != 127 && !(c == ' ' && viewWS != 0)) j++;
            if (s.Back != styles[32].Back) g.FillRectangle(Brush(s.Back), X(l.Cell[k]), y, (l.Cell[j] - l.Cell[k]) * cw, lineHeight);
            g.DrawString(l.Text.Substring(l.Char[k], l.Char[j] - l.Char[k]), font, Brush(s.Fore), X(l.Cell[k]), y, format);
            if (X(l.Cell[j]) > width) break;
            k = j;
        }
        if (viewEOL && last && next > le && l.Byte[l.Count] == le - ls)
        {
            string mark = next - le == 2 ? "CRLF" : doc[le] == '\r' ? "CR" : "LF";
            float x = X(l.Cell[l.Count]) + 3;
            g.FillRectangle(Brush(0xC8C8C8), x, y + 2, mark.Length * cw * 0.75f + 4, lineHeight - 4);
            using var small = new Font(fonts[0].FontFamily, fonts[0].Size * 0.7f);
            g.DrawString(mark, small, Brushes.White, x + 2, y + 3, format);
        }
        foreach (var r in sels)
        {
            // Carets are drawn solid whether or not the control has focus, whereas Scintilla
            // blinks the caret at SCI_SETCARETPERIOD and hides it while unfocused.
            if (r.Caret < rs || r.Caret > re || !last && r.Caret == re) continue;
            float x = X(CellAt(r.Caret));
            g.FillRectangle(Brush(r.Equals(sels[main]) ? 0 : 0x606060), x, overtype ? y + lineHeight - 2 : y, overtype ? cw : 2, overtype ? 2 : lineHeight);
        }
    }

    void PaintMargins(Graphics g, int count, int height)
    {
        int x = 0;
        for (int i = 0; i < margins.Length; i++)
        {
            var m = margins[i];
            if (m.Width <= 0) continue;
            // Every marker symbol other than the background one is drawn as a filled circle in its
            // back colour, and a folding margin draws a fixed box with a minus or plus on header
            // lines, whereas Scintilla draws each marker's own defined shape, including the folder
            // markers, with its fore and back colours.
            bool folder = m.Type == 0 && (m.Mask & unchecked((int)0xFE000000)) != 0;
            g.FillRectangle(Brush(m.Type == 0 ? folder ? 0xF3F3F3 : 0xFAFAFA : styles[33].Back), x, 0, m.Width, height);
            for (int k = 0; k < count; k++)
            {
                var (line, sub) = RowLine(first + k);
                int y = k * lineHeight;
                if (sub > 0) continue;
                string? text = m.Type == 1 ? (line + 1).ToString() : m.Type is 4 or 5 ? doc.Data[line].Margin : null;
                if (!string.IsNullOrEmpty(text))
                {
                    float w = Cells(text) * cw;
                    g.DrawString(text, fonts[0], Brush(styles[33].Fore), m.Type == 4 ? x + 3 : x + m.Width - w - 4, y, format);
                }
                else if (folder && doc.IsHeader(line))
                {
                    int size = Math.Min(9, m.Width - 4), bx = x + (m.Width - size) / 2, by = y + (lineHeight - size) / 2, mid = size / 2;
                    g.FillRectangle(Brushes.White, bx, by, size, size);
                    g.DrawRectangle(Pens.Gray, bx, by, size, size);
                    g.DrawLine(Pens.Black, bx + 2, by + mid, bx + size - 2, by + mid);
                    if (!doc.Expanded(line)) g.DrawLine(Pens.Black, bx + mid, by + 2, bx + mid, by + size - 2);
                }
                else if (m.Type == 0)
                    for (int n = 0; n < 32; n++)
                        if ((doc.Data[line].Markers & m.Mask >> n & 1) != 0 && markerSymbol[n] != 22)
                            g.FillEllipse(Brush(markerBack[n]), x + 2, y + 2, Math.Min(m.Width, lineHeight) - 4, lineHeight - 4);
            }
            x += m.Width;
        }
    }

    // ---- Input ----
    protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right
        or Keys.Tab or Keys.Enter or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown or Keys.Escape || base.IsInputKey(keyData);

    // Every character is the editor's, so none is taken for a menu or dialog mnemonic.
    protected override bool IsInputChar(char charCode) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled && DirectFunction(256, (nint)(int)e.KeyData, 0) != 0) e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!e.Handled) DirectFunction(258, e.KeyChar, 0);
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var keys = ModifierKeys;
        if (e.Button == MouseButtons.Left)
            Run(() => Press(e.X, e.Y, (keys & Keys.Shift) != 0, (keys & Keys.Control) != 0, (keys & Keys.Alt) != 0, e.Clicks));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragging && e.Button == MouseButtons.Left) Run(() => Drag(e.X, e.Y));
    }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Run(() => { SetFirst(first - e.Delta / 40); updated |= 4; });
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        SetFirst(first);
        UpdateScrollBars();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    void Press(int x, int y, bool shift, bool ctrl, bool alt, int clicks)
    {
        int line = LineAt(y);
        if (x < MarginsWidth)
        {
            int i = 0;
            for (int edge = 0; i < margins.Length - 1; i++) { edge += margins[i].Width; if (x < edge) break; }
            if (margins[i].Sensitive)
                Raise(new SCNotification { Code = 2010, Position = doc.LineStart(line), Margin = i, Modifiers = (shift ? 1 : 0) | (ctrl ? 2 : 0) | (alt ? 4 : 0) });
            else Single(doc.LineStart(line + 1), doc.LineStart(line), false);
            return;
        }
        long pos = PosFromPoint(x, y);
        // A triple click falls through to placing a single caret, whereas Scintilla selects the
        // whole line on a triple click.
        if (clicks == 2) { var (s, e) = WordAt(pos); Single(s, e, false); return; }
        dragging = true;
        // Ctrl+click always adds a selection here, whereas Scintilla adds one only when
        // SCI_SETMULTIPLESELECTION is on, which it is not by default.
        if (alt)
        {
            rectAnchorLine = rectCaretLine = line;
            rectAnchorCell = rectCaretCell = (int)Math.Round(CellFromX(x));
            BuildRect();
        }
        else if (ctrl) { sels.Add(new Range(pos, pos)); main = sels.Count - 1; rect = false; updated |= 2; }
        else if (shift) SetMain(new Range(sels[main].Anchor, pos));
        else Single(pos, pos, false);
    }

    void Drag(int x, int y)
    {
        if (y < 0) SetFirst(first - 1);
        else if (y > TextAreaHeight) SetFirst(first + 1);
        if (rect) { rectCaretLine = LineAt(y); rectCaretCell = (int)Math.Round(CellFromX(x)); BuildRect(); }
        else SetMain(new Range(sels[main].Anchor, PosFromPoint(x, y)));
    }
}
