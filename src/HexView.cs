/*
 * A scrollable hex editor control that draws a BinaryBuffer as 16 bytes per row, in three columns:
 * offset, hex digits and Windows-1252 text. It edits the buffer from the keyboard, the mouse, the
 * clipboard and a context menu. Every edit calls a buffer Replace and then Touch, which bumps
 * Revision, resyncs the scrollbar, raises Changed and repaints. Every cursor move goes through Go,
 * which clamps the caret, keeps its row visible and also raises Changed. Caret and Anchor mark an
 * inclusive selection. TopRow and the scrollbar update each other, and the syncing flag keeps
 * UpdateScroll's own writes from feeding back.
 */
using System.IO;
using System.Text;
using System.Threading;

namespace LitePad;

sealed class HexView : Control
{
    private readonly VScrollBar scroll = new() { Dock = DockStyle.Right };
    private BinaryBuffer? buffer;
    /// <summary>
    /// True after the high digit of the byte at Caret has been typed in hex mode, so the next digit
    /// fills the low four bits; Go and ToggleInsert reset it.
    /// </summary>
    private bool lowNibble;
    /// <summary>
    /// syncing is set while UpdateScroll writes the scrollbar; dragging holds from a left mouse
    /// press until release.
    /// </summary>
    private bool syncing, dragging;
    public event Action? Changed;

    public string SourcePath => buffer?.SourcePath ?? "";
    public long Length => buffer?.Length ?? 0;
    public long Caret { get; private set; }
    public long Anchor { get; private set; }
    public bool Modified => buffer?.Modified ?? false;
    /// <summary>
    /// Bumped on every edit, undo and redo; WriteAsync compares it before and after writing.
    /// </summary>
    public long Revision { get; private set; }
    public long TopRow { get; private set; }
    public bool InsertMode { get; private set; }
    public bool AsciiMode { get; private set; }

    private int RowHeight => Math.Max(20, Font.Height + 5);
    /// <summary>
    /// The top 40 pixels are reserved for the header, and at least one row is always counted.
    /// </summary>
    private int Rows => Math.Max(1, (ClientSize.Height - 40) / RowHeight);
    /// <summary>
    /// The width of one monospace character, averaged over ten digits to reduce rounding.
    /// </summary>
    private float Cell => TextRenderer.MeasureText("0000000000", Font, Size.Empty, TextFormatFlags.NoPadding).Width / 10f;
    /// <summary>
    /// The hex column starts after room for the 16-digit offset; the text column sits 50 cells
    /// further on, which fits 16 three-cell hex pairs plus a gap.
    /// </summary>
    private float HexX => Cell * 19;
    private float AsciiX => HexX + Cell * 50;

    public HexView()
    {
        Dock = DockStyle.Fill;
        Font = new Font("Consolas", 11);
        BackColor = Color.FromArgb(253, 253, 252);
        ForeColor = Color.FromArgb(39, 48, 60);
        TabStop = true; DoubleBuffered = true;
        SetStyle(ControlStyles.Selectable, true);
        Controls.Add(scroll);
        scroll.ValueChanged += (_, _) =>
        {
            if (syncing) return;
            // Maps the scrollbar value to a row in proportion; for example, Value 500000 of
            // ScrollMax 1000000 with MaxTop 3000 gives TopRow 1500.
            TopRow = (long)Math.Round((double)scroll.Value / ScrollMax() * MaxTop());
            Invalidate();
        };
        ContextMenuStrip = new ContextMenuStrip();
        // Each command runs through Safe, so an oversized selection or bad hex text shows a
        // message instead of throwing.
        ContextMenuStrip.Items.Add("복사 (Hex)", null, (_, _) => Safe(Copy));
        ContextMenuStrip.Items.Add("복사 (문자)", null, (_, _) => Safe(CopyText));
        ContextMenuStrip.Items.Add("붙여넣기", null, (_, _) => Safe(Paste));
        ContextMenuStrip.Items.Add("선택 바이트 삭제", null, (_, _) => Safe(Delete));
        ContextMenuStrip.Items.Add("삽입 / 덮어쓰기 전환  Insert", null, (_, _) => ToggleInsert());
    }

    private void Safe(Action action)
    {
        try { action(); } catch (Exception ex) { Dialogs.Message(this, ex.Message, "Hex 편집"); }
    }

    public void Open(string path)
    {
        // The new buffer is built before the old one is disposed, so a failed open leaves the
        // current file loaded.
        var next = new BinaryBuffer(path);
        buffer?.Dispose();
        buffer = next; Anchor = Caret = TopRow = 0;
        UpdateScroll(); Invalidate();
    }

    public void MarkSaved(string path)
    {
        // Reopening resets the caret to 0, so the old offset is saved and restored; Go clamps it
        // to the new length.
        var place = Caret;
        Open(path);
        Go(place);
    }

    public byte Read(long offset) => buffer!.Read(offset);

    public void SetBytes(long offset, byte[] data)
    {
        // Overwrites must lie entirely inside the file, so a paste that runs past the end throws;
        // InsertBytes has no such bound check.
        if (offset < 0 || offset + data.Length > Length)
            throw new IOException("덮어쓸 바이트가 파일 범위를 벗어납니다.");
        buffer!.Replace(offset, data.Length, data);
        Touch();
    }

    public void InsertBytes(long offset, byte[] data)
    {
        buffer!.Replace(offset, 0, data);
        Touch();
    }

    public void DeleteRange(long offset, long length)
    {
        buffer!.Replace(offset, length, []);
        Touch();
        // The caret moves to the start of the removed range, or to the last remaining byte when
        // the tail was removed.
        Go(Math.Min(offset, Math.Max(0, Length - 1)));
    }

    private void Touch()
    {
        Revision++;
        UpdateScroll(); Changed?.Invoke(); Invalidate();
    }

    public void Undo()
    { if (buffer?.Undo() == true) { Go(Math.Min(Caret, Math.Max(0, Length - 1))); Touch(); } }

    public void Redo()
    { if (buffer?.Redo() == true) { Go(Math.Min(Caret, Math.Max(0, Length - 1))); Touch(); } }

    public async Task WriteAsync(string path)
    {
        // Revision is taken before the await; if an edit lands while writing, the written copy is
        // stale and the method throws.
        var version = Revision;
        await buffer!.WriteAsync(path);
        if (version != Revision) throw new IOException("문서가 변경되어 백업을 다시 시도합니다.");
    }

    public void ReleaseSource() => buffer?.Release();
    public void ReopenSource() => buffer?.Reopen();
    public Task<long> FindAsync(byte[] pattern, long start, CancellationToken ct = default) => buffer!.FindAsync(pattern, start, Length, ct);
    public Task<long> CountAsync(byte[] pattern, CancellationToken ct) => buffer!.CountAsync(pattern, ct);

    public byte[] SelectedBytes()
    {
        var start = Math.Min(Caret, Anchor);
        // The end is capped at the last byte because in insert mode the caret can sit at Length;
        // an empty file gives end -1 and an empty result.
        var end = Math.Min(Length - 1, Math.Max(Caret, Anchor));
        if (end < start) return [];
        // A selection larger than 1 MiB is refused before the array is allocated.
        if (end - start >= 1024 * 1024) throw new IOException("한 번에 1 MiB 이하를 복사해 주세요.");
        var data = new byte[end - start + 1];
        buffer!.Read(start, data);
        return data;
    }

    public void Copy()
    {
        var data = SelectedBytes();
        // Bytes are written as space-separated uppercase pairs, for example 0x0A, 0xFF gives "0A
        // FF", which ParseHex reads back.
        if (data.Length != 0) Clipboard.SetText(string.Join(" ", data.Select(x => x.ToString("X2"))));
    }

    public void CopyText()
    {
        var data = SelectedBytes();
        if (data.Length != 0) Clipboard.SetText(Encoding.GetEncoding(1252).GetString(data));
    }

    public static byte[] ParseHex(string text)
        => Convert.FromHexString(new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()));

    public void Paste()
    {
        if (!Clipboard.ContainsText()) return;
        // The exception fallback makes characters outside code page 1252 throw instead of being
        // replaced silently.
        var data = AsciiMode
            ? Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                .GetBytes(Clipboard.GetText())
            : ParseHex(Clipboard.GetText());
        var start = Math.Min(Caret, Anchor);
        // The paste starts at the selection start. Insert mode keeps the selected bytes, and
        // overwrite mode needs the data to fit inside the file.
        if (InsertMode) InsertBytes(start, data); else SetBytes(start, data);
        Go(start);
        // The pasted bytes end up selected: the anchor is on the first one and the caret on the
        // last.
        if (data.Length > 0) Go(start + data.Length - 1, true);
    }

    public void Cut() { Copy(); Delete(); }

    public void SelectAll()
    {
        Go(0);
        Go(Math.Max(0, Length - 1), true);
    }

    public void Delete()
    {
        var start = Math.Min(Caret, Anchor);
        if (start >= Length) return;
        // Deletes the inclusive selection, capped at the bytes left; for example Length 8, Anchor
        // 5, Caret 8 gives start 5 and Min(3, 4) = 3 bytes.
        DeleteRange(start, Math.Min(Length - start, Math.Abs(Caret - Anchor) + 1));
    }

    public void ToggleInsert()
    {
        InsertMode = !InsertMode; lowNibble = false;
        Changed?.Invoke(); Invalidate();
    }

    public void Go(long offset, bool extend = false)
    {
        // In insert mode the caret may sit one past the last byte so that typing appends; in
        // overwrite mode it stops on the last byte; an empty file gives 0 in both modes.
        Caret = Math.Clamp(offset, 0, Math.Max(0, InsertMode ? Length : Length - 1));
        if (!extend) Anchor = Caret;
        lowNibble = false;
        // Scrolls up if the caret row is above the view, or down just enough to make it the last
        // visible row.
        if (Caret / 16 < TopRow) TopRow = Caret / 16;
        if (Caret / 16 >= TopRow + Rows) TopRow = Caret / 16 - Rows + 1;
        UpdateScroll(); Invalidate(); Changed?.Invoke();
    }

    /// <summary>
    /// The row count rounded up, minus the visible rows, plus one; for example Length 1000 gives 63
    /// rows, and with Rows 20, MaxTop is 44.
    /// </summary>
    private long MaxTop() => Math.Max(0, (Length + 15) / 16 - Rows + 1);
    /// <summary>
    /// Capped at 1,000,000 so that huge files fit an int scrollbar, where one step then spans
    /// several rows; at least 1, so the ValueChanged division never divides by zero.
    /// </summary>
    private int ScrollMax() => Math.Max(1, (int)Math.Min(1_000_000, MaxTop()));

    private void UpdateScroll()
    {
        syncing = true;
        TopRow = Math.Clamp(TopRow, 0, MaxTop());
        // With LargeChange 1, the highest reachable Value equals Maximum, so the last row can be
        // scrolled to.
        scroll.LargeChange = 1;
        scroll.Maximum = ScrollMax();
        scroll.Value = MaxTop() == 0 ? 0 : (int)((double)TopRow / MaxTop() * ScrollMax());
        syncing = false;
    }

    protected override void OnResize(EventArgs e)
    { base.OnResize(e); UpdateScroll(); Invalidate(); }

    protected override void OnMouseWheel(MouseEventArgs e)
    { TopRow = Math.Clamp(TopRow - e.Delta / 120 * 3, 0, MaxTop()); UpdateScroll(); Invalidate(); }

    private void SelectMouse(MouseEventArgs e, bool extend)
    {
        // Data rows start at y 38, and clicks above them map to TopRow. Hex cells are three
        // characters wide and columns are clamped to 0–15, while Go clamps offsets past the end.
        var row = TopRow + Math.Max(0, (e.Y - 38) / RowHeight);
        var col = AsciiMode ? Math.Clamp((int)((e.X - AsciiX) / Cell), 0, 15) : Math.Clamp((int)((e.X - HexX) / (Cell * 3)), 0, 15);
        Go(row * 16 + col, extend);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // The clicked column picks which column typing edits; mouse capture keeps move events
        // coming while the pointer leaves the control.
        Focus(); AsciiMode = e.X >= AsciiX; dragging = true; Capture = true;
        SelectMouse(e, (ModifierKeys & Keys.Shift) != 0);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!dragging) return;
        // Dragging above the first row or near the bottom edge scrolls one row per mouse-move
        // event.
        if (e.Y < 38 && TopRow > 0) TopRow--;
        else if (e.Y > Height - RowHeight) TopRow = Math.Min(MaxTop(), TopRow + 1);
        SelectMouse(e, true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    { base.OnMouseUp(e); dragging = false; Capture = false; }

    /// <summary>
    /// Claiming every key lets the arrows and Tab reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    // Mono's menu bar takes a plain letter as a mnemonic unless the focused control claims the character.
    protected override bool IsInputChar(char charCode) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        Safe(() =>
        {
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.C: Copy(); break;
                    case Keys.X: Cut(); break;
                    case Keys.V: Paste(); break;
                    case Keys.Z: Undo(); break;
                    case Keys.Y: Redo(); break;
                    case Keys.A: SelectAll(); break;
                    case Keys.Home: Go(0, e.Shift); break;
                    // This is Length - 1 even in insert mode, so Ctrl+End never lands on the
                    // append position.
                    case Keys.End: Go(Length - 1, e.Shift); break;
                    // Unhandled Ctrl combinations return without marking the event handled.
                    default: return;
                }
                e.Handled = true; e.SuppressKeyPress = true; return;
            }
            if (e.KeyCode == Keys.Insert) { ToggleInsert(); e.Handled = true; return; }
            if (e.KeyCode == Keys.Delete) { Delete(); e.Handled = true; return; }
            // Tab switches the column that typed characters edit and where the caret box is drawn.
            if (e.KeyCode == Keys.Tab)
            { AsciiMode = !AsciiMode; Invalidate(); e.Handled = true; e.SuppressKeyPress = true; return; }
            // -1 marks a key that does not move the caret; Right, Down and PageDown are left
            // unclamped here because Go clamps them.
            var next = e.KeyCode switch
            {
                Keys.Left => Math.Max(0, Caret - 1),
                Keys.Right => Caret + 1,
                Keys.Up => Math.Max(0, Caret - 16),
                Keys.Down => Caret + 16,
                Keys.PageUp => Math.Max(0, Caret - Rows * 16),
                Keys.PageDown => Caret + Rows * 16,
                Keys.Home => Caret / 16 * 16,
                Keys.End => Math.Min(Length - 1, Caret / 16 * 16 + 15),
                _ => -1L
            };
            if (next >= 0) { Go(next, e.Shift); e.Handled = true; }
        });
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (char.IsControl(e.KeyChar)) return;
        Safe(() =>
        {
            if (AsciiMode)
            {
                var text = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                var data = text.GetBytes(e.KeyChar.ToString());
                // Text-mode typing inserts in insert mode, in an empty file or at the end;
                // otherwise it overwrites one byte, then moves past it.
                if (InsertMode || Length == 0 || Caret == Length) InsertBytes(Caret, data); else SetBytes(Caret, data);
                Go(Caret + data.Length);
                e.Handled = true;
                return;
            }
            if (!Uri.IsHexDigit(e.KeyChar)) return;
            var value = int.Parse(e.KeyChar.ToString(), System.Globalization.NumberStyles.HexNumber);
            // Typing at an insert position adds a new byte with the digit in the high nibble, so
            // "A" inserts 0xA0, and then "7" overwrites it as 0xA7. In overwrite mode, "A" over
            // 0x3C gives 0xAC.
            if (!lowNibble && (InsertMode || Length == 0 || Caret == Length))
            {
                InsertBytes(Caret, [(byte)(value << 4)]); lowNibble = true;
            }
            else
            {
                var current = Read(Caret);
                SetBytes(Caret, [(byte)(lowNibble ? (current & 0xf0) | value : (value << 4) | (current & 0x0f))]);
                if (lowNibble) Go(Caret + 1); else lowNibble = true;
            }
            e.Handled = true;
        });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        void Draw(string text, float x, float by, Color color)
        {
            TextRenderer.DrawText(graphics, text, Font, new Point((int)x, (int)by), color, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        using var header = new SolidBrush(Color.FromArgb(237, 242, 242));
        graphics.FillRectangle(header, 0, 0, Width, 31);
        Draw("OFFSET (h)", 12, 7, Color.DimGray);
        Draw(string.Join(" ", Enumerable.Range(0, 16).Select(x => x.ToString("X2"))), HexX, 7, Color.DimGray);
        Draw("Decoded text", AsciiX, 7, Color.DimGray);
        if (buffer is null) return;

        // Reads only the visible window: Rows + 1 rows to cover the partly shown bottom row, cut
        // to the bytes left.
        var data = new byte[(int)Math.Min((long)(Rows + 1) * 16, Math.Max(0, Length - TopRow * 16))];
        buffer.Read(TopRow * 16, data);
        var low = Math.Min(Anchor, Caret);
        var high = Math.Max(Anchor, Caret);
        var decoder = Encoding.GetEncoding(1252);

        for (var row = 0; row <= Rows; row++)
        {
            var offset = (TopRow + row) * 16;
            if (offset >= Length) break;
            var by = 38 + row * RowHeight;
            Draw(offset.ToString("X16"), 12, by, Color.FromArgb(128, 137, 148));
            for (var col = 0; col < 16 && offset + col < Length; col++)
            {
                var position = offset + col;
                var value = data[row * 16 + col];
                if (position >= low && position <= high)
                {
                    using var selected = new SolidBrush(Color.FromArgb(191, 226, 219));
                    graphics.FillRectangle(selected, HexX + col * 3 * Cell - 1, by - 1, Cell * 2 + 3, RowHeight);
                    graphics.FillRectangle(selected, AsciiX + col * Cell, by - 1, Cell + 1, RowHeight);
                }
                // Bytes the buffer reports as edited are drawn in orange in both columns.
                var color = buffer.IsEdited(position) ? Color.FromArgb(193, 87, 24) : ForeColor;
                Draw(value.ToString("X2"), HexX + col * 3 * Cell, by, color);
                // Bytes below 32 and byte 127 are shown as a middle dot; other bytes are decoded
                // with code page 1252.
                var mark = value is < 32 or 127 ? "·" : decoder.GetString([value]);
                Draw(mark, AsciiX + col * Cell, by, color);
                // The caret box appears only while focused, around the cell in the active column.
                if (Focused && position == Caret)
                {
                    using var pen = new Pen(Color.FromArgb(0, 118, 105));
                    graphics.DrawRectangle(pen, AsciiMode ? AsciiX + col * Cell : HexX + col * 3 * Cell,
                        by - 1, AsciiMode ? Cell : Cell * 2, RowHeight - 1);
                }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The buffer is released only on explicit disposal, not from a finalizer.
        if (disposing) buffer?.Dispose();
        base.Dispose(disposing);
    }
}
