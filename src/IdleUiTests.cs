/*
 * Runs a UI regression check on a real MainForm that has its own profile folder. It counts
 * tab-control invalidations and toolbar EnabledChanged events, and reports each expectation
 * through check as a pass flag plus a description. The phases share one form and run in order: an
 * idle wait, an edit and a save, caret movement, macro recording, and a monitored log that gets
 * appended to. The counters are reset before each measured phase. At the end it closes the form
 * and waits for FormClosed.
 */
namespace LitePad;

static class IdleUiTests
{
    public static async Task RunAsync(Form host, string folder, Action<bool, string> check)
    {
        using var app = new MainForm(Path.Combine(folder, "idle-ui-profile"), [], false);
        app.Show(host);
        await app.Ready;
        var editor = app.Current!.Editor;
        editor.Focus();
        // The counters are attached only after this pause, so start-up repaints are not counted.
        await Task.Delay(250);

        var tabs = app.Controls.OfType<TabControl>().Single();
        var toolbar = app.Controls.OfType<ToolStrip>().Single(c => c is not MenuStrip and not StatusStrip);
        var invalidations = 0;
        var enabledChanges = 0;
        tabs.Invalidated += (_, _) => invalidations++;
        foreach (ToolStripItem item in toolbar.Items)
            item.EnabledChanged += (_, _) => enabledChanges++;
        // Periodic UI updates run during this wait while nothing changes; any tab repaint or
        // toolbar toggle fails the next two checks.
        await Task.Delay(2300);
        check(invalidations == 0,
            $"Idle editor leaves tab headers unchanged across timer ticks (invalidations={invalidations})");
        check(enabledChanges == 0,
            $"Idle toolbar has no transient enable/disable changes (changes={enabledChanges})");

        editor.Str(2170, "first line\nsecond line");
        await Task.Delay(80);
        // The edit must both mark the document dirty and repaint the tabs at least once.
        check(app.Current.Dirty && invalidations > 0, "Editing still refreshes the document's unsaved tab indicator");
        editor.Saved();
        app.UpdateStatus();
        await Task.Delay(80);
        check(!app.Current.Dirty, "Saved state still clears the unsaved tab indicator");

        invalidations = enabledChanges = 0;
        editor.Select(2, 2);
        await Task.Delay(120);
        check(invalidations == 0 && enabledChanges == 0,
            "Caret movement updates position without repainting tab headers or toggling toolbar controls");

        app.Macros.Start();
        var record = toolbar.Items.OfType<ToolStripButton>().Single(b => b.Text == "녹화");
        // The image is captured while recording, and stopping must replace it.
        var idleRecordStatus = record.Image;
        app.Macros.Stop();
        check(!ReferenceEquals(idleRecordStatus, record.Image), "Recording still changes the button's status color");

        var logPath = Path.Combine(folder, "idle.log");
        await File.WriteAllTextAsync(logPath, "initial log\n", new System.Text.UTF8Encoding(false));
        await app.OpenAsync(logPath);
        var log = app.Current!;
        // The short delay after starting to monitor lets set-up work finish before the counters
        // are reset.
        await app.StartMonitoringAsync(log);
        await Task.Delay(200);
        invalidations = enabledChanges = 0;
        await Task.Delay(2300);
        check(invalidations == 0 && enabledChanges == 0,
            "An unchanged monitored log leaves tab headers and toolbar state stable");
        await File.AppendAllTextAsync(logPath, "appended entry\n");
        // Polling is triggered directly so that the appended line is read at once.
        await app.PollMonitorsAsync();
        await Task.Delay(80);
        check(log.Editor.AllText().EndsWith("appended entry\n") && !log.Dirty && invalidations == 0,
            "Live log append updates content without flashing an unsaved tab icon");
        app.StopMonitoring(log);

        var closed = new TaskCompletionSource();
        app.FormClosed += (_, _) => closed.TrySetResult();
        app.Close();
        await closed.Task;
    }
}
