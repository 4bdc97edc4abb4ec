/*
 * Runs the editor's auto-indent through a real MainForm: each case resets the text and caret,
 * sends an Enter key as raw messages, and passes the outcome to check. The last case turns the
 * option off from the menu, closes the form, then opens a new one on the same profile folder to
 * see whether the setting persists.
 */
using System.Windows.Forms;

namespace LitePad;

internal static class AutoIndentTests
{
    /// <summary>
    /// With no position, caret and anchor both go to the end, so Enter starts a new line after the
    /// text.
    /// </summary>
    private static void Reset(Sci s, string text, int mode = 2, long? position = null)
    {
        s.Call(2171);
        s.AutoIndent = true;
        s.Call(2571);
        s.SetText(text);
        s.Call(2031, mode);
        s.Call(2175);
        s.Saved();
        s.Select(position ?? s.Length, position ?? s.Length);
    }

    private static void PressEnter(Sci s)
    {
        s.Call(256, 13, 1835009);
        s.Call(258, 13, 1835009);
        s.Call(257, 13, 3223060481L);
    }

    /// <summary>
    /// Caret is compared to a UTF-8 byte count, not string length: " \t한글 😀 끝\n \t" is 12 UTF-16
    /// units but 20 bytes, so the caret must be at 20; an equal anchor means nothing is selected.
    /// </summary>
    private static bool AtEnd(Sci s, string expected) =>
        s.AllText() == expected &&
        s.Caret == System.Text.Encoding.UTF8.GetByteCount(expected) &&
        s.Anchor == s.Caret;

    internal static async Task CloseAsync(Form app)
    {
        var closed = new TaskCompletionSource();
        // Subscribing before Close avoids missing the event; WaitAsync throws TimeoutException
        // after 15 seconds.
        app.FormClosed += (_, _) => closed.TrySetResult();
        app.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    private static ToolStripMenuItem Option(MainForm app) =>
        app.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
            .Single(item => item.Text?.StartsWith("편집") == true)
            .DropDownItems.OfType<ToolStripMenuItem>()
            .Single(item => item.Text == "자동 들여쓰기");

    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        string profile = Path.Combine(folder, "indent-profile");
        var app = new MainForm(profile, []);
        app.Show(host);
        await app.Ready;
        var s = app.Current.Editor;
        Reset(s, "\tif (ready)");
        PressEnter(s);
        check(AtEnd(s, "\tif (ready)\n\t"), "Enter keeps tab indentation in an LF document");
        Reset(s, "  first\r\n    second", 0);
        PressEnter(s);
        check(AtEnd(s, "  first\r\n    second\r\n    "), "Enter keeps space indentation in a CRLF document");
        Reset(s, " \t한글 😀 끝");
        PressEnter(s);
        check(AtEnd(s, " \t한글 😀 끝\n \t"), "Enter keeps indentation after multibyte text");
        Reset(s, "\tplain");
        Option(app).PerformClick();
        PressEnter(s);
        check(!Option(app).Checked && AtEnd(s, "\tplain\n"), "The Edit menu item turns auto-indent off");
        await CloseAsync(app);
        app.Dispose();
        app = new MainForm(profile, []);
        app.Show(host);
        await app.Ready;
        check(!Option(app).Checked && !app.Current.Editor.AutoIndent, "The auto-indent setting comes back after a restart");
        await CloseAsync(app);
        app.Dispose();
    }
}
