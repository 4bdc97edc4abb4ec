/*
 * Runs a scripted UI check of the app's dialogs. A main window is opened on its own profile
 * folder, and each dialog is shown beside it, saved as a screenshot in the output folder and
 * measured. Every outcome goes to the caller's check callback with a description. Inspect does the
 * layout checks shared by all dialogs, and RunAsync adds checks for each dialog's own behaviour,
 * then closes the main window and waits for it. Inspect hides a dialog rather than closing it,
 * which lets the find dialog be shown again in three layouts.
 */
using System.Runtime.InteropServices;

namespace LitePad;

internal static class DialogUiTests
{
    /// <summary>
    /// Walks the control tree depth-first, yielding each child before that child's own descendants.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control c in Descendants(child)) yield return c;
        }
    }

    /// <summary>
    /// Shows the dialog modelessly and waits 100 ms so layout settles. It then takes a screenshot
    /// and runs three checks: button height, button clipping and fit of the dialog height to its
    /// content.
    /// </summary>
    private static async Task Inspect(Form host, StyledDialog dialog, string output, string name, Action<bool, string> check)
    {
        dialog.Show(host);
        await Task.Delay(100);
        Button[] buttons = [.. Descendants(dialog).OfType<Button>().Where(b => b.Visible)];
        SelfTests.Screenshot(dialog, Path.Combine(output, name + ".png"));
        // At 144 DPI, LogicalToDeviceUnits(32) gives 48, so every visible button must be exactly
        // 48 pixels tall. The check fails when a dialog has no visible buttons.
        check(buttons.Length > 0 && buttons.All(b => b.Height == dialog.LogicalToDeviceUnits(32)),
            $"{name}: every action button has the shared DPI-scaled height (DPI {dialog.DeviceDpi}, expected {dialog.LogicalToDeviceUnits(32)}, actual {string.Join(", ", buttons.Select(b => b.Text + ":" + b.Height))})");
        // Each button's screen rectangle is mapped back into dialog client coordinates, so a
        // button clipped by any ancestor fails even if it fits its own parent.
        check(buttons.All(b => dialog.ClientRectangle.Contains(dialog.RectangleToClient(b.RectangleToScreen(b.ClientRectangle)))) &&
              buttons.All(b => b.Parent.ClientRectangle.Contains(b.Bounds)),
            $"{name}: action buttons fit inside their rows and the dialog without clipping");
        // Max throws on an empty sequence, so the dialog's Body must hold at least one visible
        // control.
        int contentBottom = dialog.Body.Controls.Cast<Control>().Where(c => c.Visible).Max(c => c.Bottom + c.Margin.Bottom);
        // Example: a client height of 200, a content bottom of 180 and a bottom padding of 18
        // leave 2 pixels, within the 3-pixel tolerance.
        check(Math.Abs(dialog.ClientSize.Height - contentBottom - dialog.Body.Padding.Bottom) <= 3, $"{name}: dialog height follows the content without an unused bottom area");
        dialog.Hide();
    }

    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        using var app = new MainForm(Path.Combine(folder, "dialogs-profile"), []);
        app.Show(host);
        await app.Ready;
        app.Current.Editor.SetText("alpha beta alpha");

        using (var find = new FindForm(app))
        {
            await Inspect(app, find, output, "dialog-find-text", check);
            // The height in plain text mode is the baseline for both later size checks.
            int shortHeight = find.Height;
            find.SetQuery("alpha");
            await find.CountMatchesAsync();
            find.Show(app);
            await Task.Delay(60);
            // The editor text contains "alpha" twice. After counting, the dialog may grow by at
            // most 40 logical units.
            check(find.ResultText.Contains("2개") && find.Height <= shortHeight + find.LogicalToDeviceUnits(40),
                "Find count remains visible in the compact text dialog");
            find.Hide();

            string binary = Path.Combine(folder, "dialogs.bin");
            // The file starts with "MZ" and still contains "alpha" twice.
            await File.WriteAllBytesAsync(binary, "MZ alpha alpha"u8.ToArray());
            await app.OpenAsync(binary, true);
            // This runs after the binary file is opened, and the hex inspection below depends on
            // the dialog having picked up that context.
            find.UpdateSearchContext();
            await Inspect(app, find, output, "dialog-find-hex", check);
            // The 150 bound is in raw pixels and is not DPI-scaled, unlike the other limits.
            check(find.Height > shortHeight && find.Height < shortHeight + 150,
                "Hex search adds only the format and hint rows to the compact dialog");
            // Format 0 with a query that is not hex should produce validation text in the result
            // line.
            find.SetHexSearchFormat(0);
            find.SetQuery("not hex");
            await find.CountMatchesAsync();
            await Inspect(app, find, output, "dialog-find-validation", check);
            check(find.ResultText.Contains("16진수"), "Long Hex validation feedback stays available after the layout change");
        }

        using (var input = new InputDialog("줄 이동", "이동할 줄 번호", "1"))
        {
            await Inspect(app, input, output, "dialog-go-to", check);
            check(input.Value == "1" && input.AcceptButton is Button { DialogResult: DialogResult.OK } && input.CancelButton is Button { DialogResult: DialogResult.Cancel },
                "Input dialog retains initial value and Enter/Escape actions");
        }

        using (var column = new ColumnDialog())
        {
            await Inspect(app, column, output, "dialog-column", check);
            // Single throws unless the dialog has exactly one check box.
            Descendants(column).OfType<CheckBox>().Single().Checked = true;
            check(column.Value.Item1 && Descendants(column).OfType<NumericUpDown>().All(n => n.Enabled), "Column editor still switches between string and numeric entry");
        }

        // Recording one edit between Start and Stop, then saving it under a name, gives the repeat
        // dialog at least one step to show.
        app.Macros.Start();
        app.NewDocument().Editor.Str(2170, "example");
        app.Macros.Stop();
        app.Macros.SaveLast("예제 매크로");

        using (var repeat = new MacroRunDialog(app.Macros))
        {
            await Inspect(app, repeat, output, "dialog-macro-repeat", check);
            // The radio button is chosen by its label text, so changing that label breaks this
            // lookup.
            Descendants(repeat).OfType<RadioButton>().Single(r => r.Text.Contains("문서 끝")).Checked = true;
            check(repeat.UntilEnd && !Descendants(repeat).OfType<NumericUpDown>().Single().Enabled && repeat.Steps.Count > 0,
                "Macro repeat keeps EOF mode, count disabling and selected steps");
        }

        using (var manager = new MacroManagerDialog(app.Macros)) await Inspect(app, manager, output, "dialog-macro-manager", check);

        using (var about = new AboutDialog())
        {
            await Inspect(app, about, output, "dialog-about", check);
            var picture = Descendants(about).OfType<PictureBox>().Single();
            // The icon must be a 128-logical-unit square whose bottom lies above the top of every
            // label.
            check(picture.Image is not null && picture.Width == about.LogicalToDeviceUnits(128) && picture.Height == picture.Width &&
                picture.Bottom < Descendants(about).OfType<Label>().Min(l => l.Top),
                "About dialog shows a large centered app icon above the information");
        }

        using (var message = new MessageDialog("문서가 외부에서 변경되었습니다.\n디스크의 최신 내용으로 다시 불러올까요?", "외부 변경",
                   MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
        {
            await Inspect(app, message, output, "dialog-confirm", check);
            check(message.AcceptButton is Button { DialogResult: DialogResult.Yes } && message.CancelButton is Button { DialogResult: DialogResult.Cancel },
                "Confirmation dialog preserves its explicit Yes and Cancel results");
        }

        // Thirty-five copies of one line, joined by newlines, make the message too tall for a
        // window capped at 500 logical units.
        using (var message = new MessageDialog(string.Join("\n", Enumerable.Repeat("복원 파일을 읽지 못했습니다. 원본 파일 경로와 인코딩을 확인해 주세요.", 35)), "복원 오류",
                   MessageBoxButtons.OK, MessageBoxIcon.Warning))
        {
            await Inspect(app, message, output, "dialog-long-message", check);
            // Mono reports a hidden panel's scroll bar as invisible, so the scrolled extent is compared instead.
            check(message.Height <= message.LogicalToDeviceUnits(500) && Descendants(message).OfType<Panel>().Any(p => p.AutoScroll && p.DisplayRectangle.Height > p.ClientSize.Height),
                "Lengthy messages use scrolling instead of an oversized window");
        }

        // Each expected result gets a fresh modal dialog. The Shown handler uses BeginInvoke so it
        // runs once the modal loop is active. It reads the Yes button's focus, then clicks the
        // button under test.
        foreach (var expected in new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel })
        using (var message = new MessageDialog("변경 내용을 저장할까요?", "탭 닫기", MessageBoxButtons.YesNoCancel, MessageBoxIcon.None))
        {
            bool primaryFocused = false;
            message.Shown += (_, _) => message.BeginInvoke(() =>
            {
                primaryFocused = Descendants(message).OfType<Button>().Single(b => b.DialogResult == DialogResult.Yes).Focused;
                Descendants(message).OfType<Button>().Single(b => b.DialogResult == expected).PerformClick();
            });
            var result = message.ShowDialog(app);
            check(primaryFocused && result == expected, $"Modal confirmation focuses its primary action and returns the selected {expected} result");
        }
        using (var message = new MessageDialog("외부 변경을 다시 불러올까요?", "외부 변경", MessageBoxButtons.YesNo, MessageBoxIcon.None))
        {
            // Closing through the title bar, with no button pressed, must yield No.
            message.Shown += (_, _) => message.BeginInvoke(message.Close);
            check(message.ShowDialog(app) == DialogResult.No, "Closing a Yes/No confirmation does not approve the action");
        }

        // FormClosed completes the task. WaitAsync throws a TimeoutException if the window has not
        // closed within 15 seconds.
        var closed = new TaskCompletionSource();
        app.FormClosed += (_, _) => closed.TrySetResult();
        app.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
