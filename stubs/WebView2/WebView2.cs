// Stand-in for the WebView2 SDK/runtime (Microsoft.Web.WebView2.WinForms.WebView2): Edge cannot run under Mono, so this control paints the page's text and links itself.
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    const int Inset = 16;
    const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
    readonly VScrollBar bar = new() { Dock = DockStyle.Right };
    readonly List<(Rectangle Box, string Text, string? Href)> boxes = [];
    readonly Dictionary<string, int> widths = [];
    List<(string Text, string? Href)> runs = [];

    public WebView2()
    {
        BackColor = Color.White; ForeColor = Color.Black;
        // Painted here rather than by child controls, so that DrawToBitmap (which Mono runs on this control only) captures the page.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        bar.ValueChanged += (_, _) => Invalidate();
        Controls.Add(bar);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>
    /// The environment is ignored and the core exists at once in this stub; WebView2 starts a
    /// browser process, from the given or default environment, and completes later.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    internal void Show(List<(string Text, string? Href)> page) { runs = page; bar.Value = 0; Relayout(); }

    void Relayout()
    {
        boxes.Clear();
        int x = Inset, y = Inset, line = Font.Height, right = Width - bar.Width - Inset, space = Math.Max(1, Font.Height / 3);
        foreach (var (text, href) in runs)
            foreach (Match m in Regex.Matches(text, @"\n|[ \t]+|[^\s]+"))
            {
                if (m.Value == "\n") { x = Inset; y += line; continue; }
                bool blank = char.IsWhiteSpace(m.Value[0]);
                int w = blank ? m.Length * space
                    : widths.TryGetValue(m.Value, out var known) ? known : widths[m.Value] = TextRenderer.MeasureText(m.Value, Font, Size.Empty, Flags).Width;
                if (x + w > right && x > Inset) { x = Inset; y += line; if (blank) continue; }
                boxes.Add((new Rectangle(x, y, w, line), m.Value, href));
                x += w;
            }
        bar.Maximum = y + line + Inset;
        bar.LargeChange = Math.Max(1, Height);
        Invalidate();
    }

    (Rectangle Box, string Text, string? Href) Hit(Point p) => boxes.FirstOrDefault(b => b.Href != null && b.Box.Contains(p.X, p.Y + bar.Value));

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    protected override void OnFontChanged(EventArgs e) { widths.Clear(); base.OnFontChanged(e); Relayout(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        foreach (var (box, text, href) in boxes)
            if (box.Bottom > bar.Value && box.Top < bar.Value + Height)
                TextRenderer.DrawText(e.Graphics, text, Font, new Point(box.X, box.Y - bar.Value), href == null ? ForeColor : Color.FromArgb(0, 102, 204), Flags);
    }

    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }

    protected override void OnMouseMove(MouseEventArgs e) { Cursor = Hit(e.Location).Href != null ? Cursors.Hand : Cursors.Default; base.OnMouseMove(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && Hit(e.Location).Href is { } href) CoreWebView2?.Follow(href);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        bar.Value = Math.Max(0, Math.Min(Math.Max(0, bar.Maximum - bar.LargeChange + 1), bar.Value - e.Delta));
        base.OnMouseWheel(e);
    }
}
