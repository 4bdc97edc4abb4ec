/*
 * Drives a live main window through code-folding checks and reports each result to the check
 * callback as a pass flag and a description. Load puts fixed C, HTML and plain-text samples into
 * the current document's editor, and the one-line helpers read fold state by sending Scintilla
 * messages. Folds are toggled through the folding menu items, through synthetic clicks on margin 2
 * and through the Ctrl+Alt+B shortcut, and each action is followed by a short awaited delay before
 * state is read.
 */
namespace LitePad;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class FoldingTests
{
    /// <summary>
    /// The checks index this sample's lines: 0 opens main, 1 has a brace in a string, 2 has a brace
    /// in a comment, 3 opens the if, 4 is its body and 7 opens other.
    /// </summary>
    const string CSource = """
    int main() {
        const char *literal = "{";
        // } is not a closing brace
        if (ready) {
            hiddenMatch();
        }
    }
    int other() {
        return 1;
    }
    """;
    const string HtmlSource = """
    <div id="outer">
        <img src="image.png">
        <br>
        <section>
            <div>
                nested content
            </div>
        </section>
    </div>
    <p>outside</p>
    """;

    /// <summary>
    /// Scintilla's message numbers and fold flag for what these checks read from the editor.
    /// </summary>
    static class Native
    {
        public const int SCI_GETFOLDLEVEL = 2223, SC_FOLDLEVELHEADERFLAG = 0x2000, SCI_GETFOLDEXPANDED = 2230,
            SCI_GETLINEVISIBLE = 2228, SCI_POSITIONFROMLINE = 2167, SCI_GETMARGINWIDTHN = 2243,
            SCI_POINTYFROMPOSITION = 2165, SCI_TEXTHEIGHT = 2279, SCI_GETLINECOUNT = 2154,
            SCI_EMPTYUNDOBUFFER = 2175, SCI_GOTOLINE = 2024, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
    }

    /// <summary>
    /// Only the header flag bit of the fold level is tested, and the level number itself is
    /// ignored.
    /// </summary>
    static bool Header(Sci s, int line) => ((int)s.Call(Native.SCI_GETFOLDLEVEL, line) & Native.SC_FOLDLEVELHEADERFLAG) != 0;
    static bool Expanded(Sci s, int line) => s.Call(Native.SCI_GETFOLDEXPANDED, line) != 0;
    static bool Visible(Sci s, int line) => s.Call(Native.SCI_GETLINEVISIBLE, line) != 0;
    static long Position(Sci s, int line) => s.Call(Native.SCI_POSITIONFROMLINE, line);
    /// <summary>
    /// The text is set before the language is applied, then marked saved with an empty undo history
    /// and the caret at the start, so each sample begins unmodified.
    /// </summary>
    static void Load(Sci s, Languages languages, string language, string content)
    {
        s.SetAllFolds(true);
        s.SetText(content);
        languages.Apply(s, language);
        s.Saved();
        s.Call(Native.SCI_EMPTYUNDOBUFFER);
        s.Select(0, 0);
    }
    static void ClickMargin(Sci s, int margin, int line)
    {
        // x is the summed width of the margins left of the target plus half its own width; with
        // widths 30, 16 and 20 and margin 2, x = 30 + 16 + 10 = 56.
        int x = Enumerable.Range(0, margin).Sum(i => (int)s.Call(Native.SCI_GETMARGINWIDTHN, i)) + (int)s.Call(Native.SCI_GETMARGINWIDTHN, margin) / 2;
        int y = (int)s.Call(Native.SCI_POINTYFROMPOSITION, 0, Position(s, line)) + (int)s.Call(Native.SCI_TEXTHEIGHT, line) / 2;
        // x goes in the low 16 bits and y in the high 16 bits, and wParam 1 on the button-down is
        // the left-button flag.
        long lParam = (ushort)x | ((long)(ushort)y << 16);
        s.Call(Native.WM_LBUTTONDOWN, 1, lParam);
        s.Call(Native.WM_LBUTTONUP, 0, lParam);
    }
    internal static bool DispatchShortcut(MainForm app, Keys key)
    {
        // WM_SYSKEYDOWN with the Alt context bit set.
        Message message = Message.Create(app.Handle, 0x0104, (nint)((int)key & 0xFFFF), (nint)0x20000000);
        // The form's non-public ProcessCmdKey is called through reflection, so the shortcut takes
        // the form's own key path; true means the key was handled.
        return (bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app, [message, key])!;
    }

    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        var languages = new Languages();
        var app = new MainForm(Path.Combine(folder, "fold-profile"), []);
        var closed = new TaskCompletionSource();
        app.FormClosed += (_, _) => closed.TrySetResult();
        app.Show(); app.Activate(); await app.Ready; await Task.Delay(500);
        Document d = app.Current;
        Sci s = d.Editor;
        Load(s, languages, "c", CSource);
        // Single throws if a caption is missing or appears twice.
        ToolStripMenuItem view = app.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text?.StartsWith("보기") == true);
        ToolStripMenuItem foldMenu = view.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "코드 접기");
        ToolStripMenuItem current = foldMenu.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "현재 구간 접기 / 펼치기");
        ToolStripMenuItem all = foldMenu.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "모두 접기");
        ToolStripMenuItem expand = foldMenu.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "모두 펼치기");

        int main = 0, literal = 1, inner = 3, innerBody = 4, other = 7;
        check(Header(s, main) && !Header(s, literal) && Header(s, inner) && Header(s, other), "braces in strings and comments do not open folds");
        // Header lines are taken once, before any folding, so collapse-all and expand-all are
        // judged against the same set.
        int[] headers = Enumerable.Range(0, (int)s.Call(Native.SCI_GETLINECOUNT)).Where(line => Header(s, line)).ToArray();
        string previousText = s.AllText();

        s.Call(Native.SCI_GOTOLINE, innerBody); await Task.Delay(100);
        current.PerformClick(); await Task.Delay(100);
        check(!Expanded(s, inner) && Expanded(s, main) && !Visible(s, innerBody), "current section collapses the nearest enclosing level");
        current.PerformClick(); await Task.Delay(100);
        check(Expanded(s, inner) && Visible(s, innerBody), "current section expands again");

        ClickMargin(s, 2, main); await Task.Delay(100);
        check(!Expanded(s, main) && !Visible(s, literal), "margin click collapses a fold");
        ClickMargin(s, 2, main); await Task.Delay(100);
        check(Expanded(s, main) && Visible(s, literal), "margin click expands a fold");

        all.PerformClick(); await Task.Delay(100);
        check(headers.All(line => !Expanded(s, line)), "collapse all folds");
        expand.PerformClick(); await Task.Delay(100);
        check(headers.All(line => Expanded(s, line)), "expand all unfolds");
        check(s.AllText() == previousText, "folding leaves the text unchanged");

        s.Call(Native.SCI_GOTOLINE, innerBody); await Task.Delay(100);
        DispatchShortcut(app, Keys.Control | Keys.Alt | Keys.B); await Task.Delay(100);
        check(!Visible(s, innerBody), "collapse shortcut collapses the nearest enclosing level");
        DispatchShortcut(app, Keys.Control | Keys.Alt | Keys.B); await Task.Delay(100);
        check(Visible(s, innerBody), "expand shortcut expands the nearest enclosing level");

        Load(s, languages, "html", HtmlSource);
        check(Header(s, 0) && !Header(s, 1) && !Header(s, 2) && Header(s, 3) && Header(s, 4), "void tags do not open folds");

        // Plain text has no folding, so its fold headers go and the folding menu is disabled.
        Load(s, languages, "normal", HtmlSource);
        app.UpdateStatus();
        int lineCount = (int)s.Call(Native.SCI_GETLINECOUNT);
        check(Enumerable.Range(0, lineCount).All(line => !Header(s, line)) && !foldMenu.Enabled, "plain text removes fold headers and disables code folding");

        app.Close();
        // If FormClosed has not fired within four seconds, the check fails instead of the run
        // waiting forever.
        var closeResult = await Task.WhenAny(closed.Task, Task.Delay(4_000));
        check(closeResult == closed.Task, "window closes after the folding checks");
    }
}
