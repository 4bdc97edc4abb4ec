/*
 * Drives a MainForm with its own profile folder through monitoring one log file that this code
 * keeps changing. Each step changes the file, runs PollMonitorsAsync and hands a condition with
 * its description to check. The steps cover appends, following the tail, truncation, replacing the
 * file, stopping, and bytes that fail to decode.
 */
using System.Text;

namespace LitePad;

/// <summary>Log monitoring driven through the main window on a real file that another writer changes.</summary>
internal static class FileMonitoringTests
{
    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        string log = Path.Combine(folder, "monitor.log");
        File.WriteAllText(log, "시작\n");
        using var app = new MainForm(Path.Combine(folder, "monitor-profile"), []);
        app.Show(host);
        await app.Ready;
        await app.OpenAsync(log);
        var d = app.Current;
        var s = d.Editor;
        // Single throws unless exactly one ToolStrip is neither the menu nor the status strip.
        var toolbar = app.Controls.OfType<ToolStrip>().Single(c => c is not MenuStrip and not StatusStrip);
        var followTail = toolbar.Items.OfType<ToolStripButton>().Single(b => b.Text == "끝 따라가기");
        await app.StartMonitoringAsync(d);
        check(d.Monitoring && s.Call(2140) != 0, "Monitoring a saved log makes its tab read-only"); // SCI_GETREADONLY

        File.AppendAllText(log, "둘째 줄\n");
        await app.PollMonitorsAsync();
        check(s.AllText() == "시작\n둘째 줄\n" && !d.Dirty, "Appended lines appear without dirtying the tab");

        // Each PerformClick toggles follow tail, so the second click below turns it off again.
        followTail.PerformClick();
        File.AppendAllText(log, "셋째 줄\n");
        await app.PollMonitorsAsync();
        check(d.FollowTail && s.Caret == s.Length, "Follow tail moves to the end after an append");
        followTail.PerformClick();
        s.Select(0, 0);
        File.AppendAllText(log, "넷째 줄\n");
        await app.PollMonitorsAsync();
        check(!d.FollowTail && s.Caret == 0 && s.AllText().EndsWith("넷째 줄\n"), "Without follow tail the reading position stays");

        // The new content is shorter than what was already read, which the monitor has to treat as
        // a new start.
        File.WriteAllText(log, "잘림\n");
        await app.PollMonitorsAsync();
        check(s.AllText() == "잘림\n", "A truncated log starts over");
        // Deleting the log and moving a new file into its place leaves a different file under the
        // same path.
        File.WriteAllText(log + ".new", "새 파일의 첫 줄입니다\n");
        File.Delete(log);
        File.Move(log + ".new", log);
        await app.PollMonitorsAsync();
        check(s.AllText() == "새 파일의 첫 줄입니다\n" && !d.Dirty, "A replaced log starts over from the new file");

        app.StopMonitoring(d);
        check(!d.Monitoring && s.Call(2140) == 0 && !d.Dirty, "Stopping monitoring restores editing");

        await app.StartMonitoringAsync(d);
        // File.WriteAllText wrote UTF-8, and the bytes 0xFF and 0xFE never occur in UTF-8, so the
        // appended text cannot decode.
        using (var file = new FileStream(log, FileMode.Append)) file.Write([0xFF, 0xFE, 0x0A], 0, 3);
        await app.PollMonitorsAsync();
        check(!d.Monitoring && s.Call(2140) == 0, "An encoding mismatch stops monitoring");
        await AutoIndentTests.CloseAsync(app);
    }
}
