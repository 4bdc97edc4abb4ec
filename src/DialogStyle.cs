namespace LitePad;

/// <summary>Shared look of the program's dialogs: font, icon, DPI-scaled buttons and layout rows.</summary>
internal static class DialogStyle
{
    public static Font Font { get; } = new(new[] { "Malgun Gothic", "맑은 고딕", "NanumGothic" }
        .FirstOrDefault(n => FontFamily.Families.Any(f => f.Name == n)) ?? SystemFonts.MessageBoxFont.FontFamily.Name, 9f);
    public static Icon AppIcon { get; } = File.Exists(IconPath) ? new Icon(IconPath) : SystemIcons.Application;
    static string IconPath => Path.Combine(AppContext.BaseDirectory, "data", "LitePad.ico");

    // Mono's Control.DeviceDpi throws, and every window there shares the display's DPI.
    internal static readonly int Dpi = ScreenDpi();
    static int ScreenDpi() { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); }
    internal static int Scale(int value) => (int)Math.Round(value * Dpi / 96.0, MidpointRounding.AwayFromZero);

    public static void Add(this Control parent, Control child) => parent.Controls.Add(child);

    public static Label Label(string text, int width, bool wrap = true)
    {
        var label = new Label { Text = text, AutoSize = true, MaximumSize = new(wrap ? width : 0, 0), Margin = new(0, 0, 0, Scale(6)) };
        if (width > 0 && !wrap) { label.AutoSize = false; label.AutoEllipsis = true; label.Size = new(width, label.PreferredHeight); }
        return label;
    }

    public static Button Button(string text, DialogResult result) => new()
    {
        Text = text, DialogResult = result, AutoSize = false, Margin = Padding.Empty, UseVisualStyleBackColor = true,
        Size = new(Math.Max(Scale(80), TextRenderer.MeasureText(text, Font).Width + Scale(24)), Scale(32)),
    };

    /// <summary>With right set, the first button sits at the right edge and the rest follow leftwards.</summary>
    public static Panel Footer(bool right, params Button[] buttons) => Fill(new Stack(true, right) { Dock = DockStyle.Top, Margin = new(0, Scale(8), 0, 0) }, buttons);

    public static Panel Row(params Control[] controls) => Fill(new Stack(true) { Dock = DockStyle.Top, Margin = new(0, 0, 0, Scale(8)) }, controls);

    public static Panel Field(string label, Control control)
    {
        var caption = Label(label, 0);
        caption.Margin = Padding.Empty;
        // AutoSize lets a foreign container such as a FlowLayoutPanel ask the field for its size.
        return Fill(new Stack(true) { AutoSize = true, Margin = new(0, 0, 0, Scale(8)) }, [caption, control]);
    }

    static Panel Fill(Panel panel, Control[] controls)
    {
        panel.Controls.AddRange(controls);
        return panel;
    }
}

/// <summary>
/// Lays its visible children out in order, each inside its margin: one under another (docked ones take the full
/// width), or side by side wrapping into further lines and centred vertically in their line. Mono's own flow and
/// AutoSize handling misreport wrapped sizes, so the sizes are measured here.
/// </summary>
file sealed class Stack(bool horizontal, bool right = false) : Panel
{
    protected override void OnControlAdded(ControlEventArgs e)
    {
        // Mono keeps an AutoSize label to one line even when MaximumSize asks it to wrap, so such labels get their
        // size from here, and a label's new text may need a new size.
        if (e.Control is Label label)
        {
            if (label.AutoSize && label.MaximumSize.Width > 0) label.AutoSize = false;
            label.TextChanged += (_, _) => PerformLayout();
        }
        base.OnControlAdded(e);
    }

    static Size Measure(Control c, int width) =>
        c is Stack || c is Label { MaximumSize.Width: > 0 } || c.AutoSize && c is not TextBoxBase
            ? c.GetPreferredSize(new(c.MaximumSize.Width > 0 ? Math.Min(width, c.MaximumSize.Width) : width, 0))
            : c.Size;

    public override Size GetPreferredSize(Size proposedSize) => Arrange(proposedSize.Width > 0 ? proposedSize.Width : int.MaxValue / 2, false);

    protected override void OnLayout(LayoutEventArgs e)
    {
        var size = Arrange(ClientSize.Width, true);
        if (!horizontal && Parent is StyledDialog { Visible: true } dialog && dialog.ClientSize.Height != size.Height)
            dialog.ClientSize = new(dialog.ClientSize.Width, size.Height);
    }

    /// <summary>Places the children when apply is set and answers the size they need within the given width.</summary>
    Size Arrange(int width, bool apply)
    {
        int inner = width - Padding.Horizontal, gap = DialogStyle.Scale(8), y = Padding.Top, used = 0;
        var line = new List<(Control C, Size S)>();
        int lineWidth = 0;
        void Flush()
        {
            if (line.Count == 0) return;
            int height = line.Max(i => i.S.Height + i.C.Margin.Vertical), x = right ? Padding.Left + inner : Padding.Left;
            foreach (var (c, s) in line)
            {
                var m = c.Margin;
                if (right) x -= s.Width + m.Horizontal;
                if (apply) c.SetBounds(x + m.Left, y + m.Top + (height - s.Height - m.Vertical) / 2, s.Width, s.Height);
                x += right ? -gap : s.Width + m.Horizontal + gap;
            }
            used = Math.Max(used, lineWidth);
            y += height + gap;
            line.Clear();
            lineWidth = 0;
        }
        foreach (Control c in Controls)
        {
            // Before the form is shown every child reads as hidden, so a mere measurement counts them all.
            if (!c.Visible && apply) continue;
            var m = c.Margin;
            var s = Measure(c, inner - m.Horizontal);
            if (!horizontal)
            {
                if (c.Dock != DockStyle.None) s.Width = inner - m.Horizontal;
                if (apply) { c.SetBounds(Padding.Left + m.Left, y + m.Top, s.Width, s.Height); s = c.Size; }
                y += s.Height + m.Vertical;
                used = Math.Max(used, s.Width + m.Horizontal);
                continue;
            }
            if (line.Count > 0 && lineWidth + gap + s.Width + m.Horizontal > inner) Flush();
            lineWidth += (line.Count > 0 ? gap : 0) + s.Width + m.Horizontal;
            line.Add((c, s));
        }
        Flush();
        if (horizontal && y > Padding.Top) y -= gap;
        return new(used + Padding.Horizontal, y + Padding.Bottom);
    }
}

/// <summary>Fixed-size dialog whose height follows the controls stacked in Body.</summary>
internal class StyledDialog : Form
{
    public Panel Body { get; }
    public int ContentWidth => ClientSize.Width - Body.Padding.Horizontal;
    public new int DeviceDpi => DialogStyle.Dpi;
    public new int LogicalToDeviceUnits(int value) => DialogStyle.Scale(value);

    public StyledDialog(string title, int width)
    {
        Text = title;
        Font = DialogStyle.Font;
        Icon = DialogStyle.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Body = new Stack(false) { Dock = DockStyle.Fill, Padding = new(LogicalToDeviceUnits(20), LogicalToDeviceUnits(18), LogicalToDeviceUnits(20), LogicalToDeviceUnits(16)) };
        Controls.Add(Body);
        ClientSize = new(LogicalToDeviceUnits(width), Body.Padding.Vertical);
    }

    // Children only count as visible once the form is; Load comes before the window is centred on its owner.
    protected override void OnLoad(EventArgs e)
    {
        Body.PerformLayout();
        base.OnLoad(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) Body.PerformLayout();
    }
}

internal sealed class AboutDialog : StyledDialog
{
    public AboutDialog() : base("LitePad 정보", 360)
    {
        int size = LogicalToDeviceUnits(128);
        Body.Add(new PictureBox
        {
            Image = new Icon(DialogStyle.AppIcon, size, size).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new(size, size),
            Margin = new((ContentWidth - size) / 2, 0, 0, LogicalToDeviceUnits(12)),
        });
        foreach (var (text, style) in new[] { ("LitePad", FontStyle.Bold), ("가볍게 쓰는 텍스트 · Hex 편집기", FontStyle.Regular), ("Scintilla + Lexilla", FontStyle.Regular) })
        {
            var label = DialogStyle.Label(text, ContentWidth);
            label.Dock = DockStyle.Top;
            label.TextAlign = ContentAlignment.TopCenter;
            if (style == FontStyle.Bold) label.Font = new Font(DialogStyle.Font.FontFamily, 14f, style);
            else label.ForeColor = Color.DimGray;
            Body.Add(label);
        }
        var ok = DialogStyle.Button("확인", DialogResult.OK);
        Body.Add(DialogStyle.Footer(true, ok));
        AcceptButton = CancelButton = ok;
    }
}

/// <summary>The program's message box: Korean buttons, the primary one focused, long text scrolled.</summary>
internal sealed class MessageDialog : StyledDialog
{
    public MessageDialog(string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon) : base(title, 460)
    {
        (string, DialogResult)[] choices = buttons switch
        {
            MessageBoxButtons.OKCancel => [("확인", DialogResult.OK), ("취소", DialogResult.Cancel)],
            MessageBoxButtons.YesNo => [("예", DialogResult.Yes), ("아니요", DialogResult.No)],
            MessageBoxButtons.YesNoCancel => [("예", DialogResult.Yes), ("아니요", DialogResult.No), ("취소", DialogResult.Cancel)],
            MessageBoxButtons.RetryCancel => [("다시 시도", DialogResult.Retry), ("취소", DialogResult.Cancel)],
            MessageBoxButtons.AbortRetryIgnore => [("중단", DialogResult.Abort), ("다시 시도", DialogResult.Retry), ("무시", DialogResult.Ignore)],
            _ => [("확인", DialogResult.OK)],
        };
        var glyph = icon switch
        {
            MessageBoxIcon.Error => SystemIcons.Error,
            MessageBoxIcon.Question => SystemIcons.Question,
            MessageBoxIcon.Warning => SystemIcons.Warning,
            MessageBoxIcon.Information => SystemIcons.Information,
            _ => null,
        };
        int iconSize = LogicalToDeviceUnits(32), textWidth = ContentWidth - (glyph is null ? 0 : iconSize + LogicalToDeviceUnits(20));
        var footer = DialogStyle.Footer(true, [.. choices.Reverse().Select(c => DialogStyle.Button(c.Item1, c.Item2))]);
        // The whole window, frame included, stays within 500 logical px; the rest of the text scrolls.
        int limit = LogicalToDeviceUnits(500) - (Height - ClientSize.Height) - Body.Padding.Vertical - footer.Margin.Vertical - LogicalToDeviceUnits(32);
        var label = new Label { Text = text, Margin = Padding.Empty, Font = DialogStyle.Font, Location = Point.Empty };
        var needed = label.GetPreferredSize(new(textWidth, 0));
        if (needed.Height > limit) needed = label.GetPreferredSize(new(textWidth - SystemInformation.VerticalScrollBarWidth, 0));
        label.Size = needed;
        var scroll = new Panel { AutoScroll = true, Margin = Padding.Empty, Size = new(textWidth, Math.Min(needed.Height, limit - LogicalToDeviceUnits(12))) };
        scroll.Controls.Add(label);
        Control content = glyph is null ? scroll : DialogStyle.Row(new PictureBox { Image = glyph.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new(iconSize, iconSize), Margin = new(0, 0, LogicalToDeviceUnits(12), 0) }, scroll);
        content.Margin = new(0, 0, 0, LogicalToDeviceUnits(12));
        Body.Add(content);
        Body.Add(footer);
        var primary = (Button)footer.Controls[footer.Controls.Count - 1];
        AcceptButton = primary;
        CancelButton = footer.Controls.Cast<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Cancel) ?? (buttons == MessageBoxButtons.AbortRetryIgnore ? null : footer.Controls[0] as Button);
        ActiveControl = primary;
    }

    // Closing the window without a button gives the answer of the Esc button, so a Yes/No box answers No.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult is DialogResult.None or DialogResult.Cancel && CancelButton is Button { DialogResult: var result }) DialogResult = result;
        base.OnFormClosing(e);
    }
}
