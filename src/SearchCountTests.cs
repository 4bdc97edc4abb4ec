/*
 * Checks match counting at three levels: the Sci editor, a BinaryBuffer over a generated binary
 * file, and the FindForm dialog driving a MainForm in Hex and text mode. Each result goes to the
 * check callback as a boolean with a description. The file written in the middle section is
 * reopened by the app, so the positions array also drives the dialog's expected Hex offsets. The
 * app is closed at the end, and the method waits for FormClosed before returning.
 */
using System.Text;

namespace LitePad;

/// <summary>Regression checks for counting search matches in text and Hex modes.</summary>
internal static class SearchCountTests
{
    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        using (Sci s = new())
        {
            // Reading Handle creates the native window before any text or selection is set on the
            // control.
            _ = s.Handle;
            s.SetText("program Program programer program\n한글 한글");
            s.Saved();
            // This selection, the revision read next, and the earlier Saved call form the baseline
            // that the check after the counts compares against.
            s.Select(2, 5);
            var revision = s.Revision;
            // With flag 0, "Program" and the prefix of "programer" both match, giving 4. With 4,
            // "Program" drops out, giving 3. With 6, "programer" also drops out, giving 2.
            check(await Search.CountAsync(s, "program", 0) == 4, "Text count honors case-insensitive matching");
            check(await Search.CountAsync(s, "program", 4) == 3, "Text count honors case sensitivity");
            check(await Search.CountAsync(s, "program", 6) == 2, "Text count honors whole-word matching");
            check(await Search.CountAsync(s, "한글", 0) == 2, "Text count handles Korean UTF-8 positions");
            // A zero-width lookahead matches before each of the two Korean words, so the count
            // only finishes if each empty match still advances the position.
            check(await Search.CountAsync(s, "(?=한)", 10485760) == 2, "Zero-width regular expression counting makes Unicode-safe progress");
            check(s.Anchor == 2 && s.Caret == 5 && s.Revision == revision && !s.Modified,
                "Counting leaves selection, cursor, content and saved state intact");
            check(await Search.CountAsync(s, "missing", 0) == 0, "Text count reports zero when no matches exist");
            check(await Search.CountAsync(s, "", 0) == 0, "An empty text count terminates without matching every position");
            s.SetText("aaaaa");
            // In "aaaaa" the matches are at 0 and 2. The single "a" left at 4 is too short, so the
            // count is 2, not 4.
            check(await Search.CountAsync(s, "aa", 0) == 2, "Text count uses non-overlapping matches");
            using (CancellationTokenSource cancel = new())
            {
                // The token is cancelled before the call, so CountAsync must throw
                // OperationCanceledException rather than return a count.
                cancel.Cancel();
                var cancelled = false;
                try { await Search.CountAsync(s, "a", 0, cancel.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                check(cancelled, "Text count supports cancellation");
            }
        }

        var path = Path.Combine(folder, "count-search.bin");
        var bytes = new byte[2 * 1024 * 1024 + 512];
        // The match at 1 MiB - 3 spans bytes 1048573 to 1048579 and crosses a 1 MiB boundary. The
        // last match ends at 2 MiB + 16, inside the 512 spare bytes.
        long[] positions = [0, 1024 * 1024 - 3, 1024 * 1024 + 25, 2 * 1024 * 1024 + 9];
        foreach (var position in positions) Encoding.UTF8.GetBytes("program").CopyTo(bytes, (int)position);
        // The UTF-16 and UTF-8 samples sit at 128 to 512, clear of the "program" bytes at 0 to 6.
        foreach (var offset in new[] { 128, 256 }) Encoding.Unicode.GetBytes("테스트").CopyTo(bytes, offset);
        foreach (var offset in new[] { 384, 512 }) Encoding.UTF8.GetBytes("한글").CopyTo(bytes, offset);
        await File.WriteAllBytesAsync(path, bytes);
        using (BinaryBuffer buffer = new(path))
        {
            check(await buffer.CountAsync("program"u8.ToArray()) == 4,
                "Hex streaming count includes offset zero and matches crossing the 1 MiB read boundary");
            // Inserting seven bytes at 32 without removing any raises the count to 5, and a
            // forward search from 1 reaches 32 first. The buffer is never saved, so the file on
            // disk keeps only the four original copies.
            buffer.Replace(32, 0, "program"u8.ToArray());
            check(await buffer.CountAsync("program"u8.ToArray()) == 5, "Hex count includes unsaved piece-table insertions");
            check(await buffer.FindAsync("program"u8.ToArray(), 1, buffer.Length) == 32,
                "Forward Hex search still sees inserted bytes after the streaming scan change");
            using CancellationTokenSource cancel = new();
            cancel.Cancel();
            var cancelled = false;
            try { await buffer.CountAsync(new byte[] { 0 }, cancel.Token); }
            catch (OperationCanceledException) { cancelled = true; }
            check(cancelled, "Hex count supports cancellation");
        }

        using MainForm app = new(Path.Combine(folder, "search-count-profile"), [], false);
        app.Show(host);
        await app.Ready;
        await app.OpenAsync(path, true);
        var h = app.Current.Hex;
        using (FindForm find = new(app))
        {
            find.Show(app);
            find.SetQuery("program");
            await find.FindNextAsync();
            // The first match covers bytes 0 through 6, so anchor and caret are six apart.
            check(Math.Min(h.Anchor, h.Caret) == 0 && Math.Abs(h.Caret - h.Anchor) == 6,
                "Default Hex search accepts the visible program string and includes the current first byte");
            await find.FindNextAsync();
            check(Math.Min(h.Anchor, h.Caret) == positions[1], "Repeating a Hex text search advances to the next occurrence");
            var selection = h.Anchor; var caret = h.Caret; var revision = h.Revision;
            await find.CountMatchesAsync();
            // The expected total is 4 because the reopened file has only the copies written by the
            // loop.
            check(find.ResultText.Contains("총 4개"), "Find dialog displays only the total number of Hex matches");
            check(h.Anchor == selection && h.Caret == caret && h.Revision == revision && !h.Modified,
                "Hex count preserves the current byte selection and file contents");
            // Format 0 expects hex byte digits, so the word "program" is rejected and an inline
            // hint is shown.
            find.SetHexSearchFormat(0);
            find.SetQuery("program");
            await find.FindNextAsync();
            check(find.ResultText.Contains("텍스트 UTF-8"), "Invalid raw Hex input gives an inline Korean hint instead of an English exception dialog");
            find.SetQuery("70 72 6F 67 72 61 6D");
            await find.CountMatchesAsync();
            check(find.ResultText.Contains("총 4개"), "Explicit raw Hex byte count remains available");
            find.SetHexSearchFormat(2);
            find.SetQuery("테스트");
            await find.CountMatchesAsync();
            check(find.ResultText.Contains("총 2개"), "UTF-16 LE strings can be counted inside binary data");
            find.SetHexSearchFormat(3);
            find.SetQuery("한글");
            await find.CountMatchesAsync();
            check(find.ResultText.Contains("표현할 수 없는"), "ASCII search rejects unrepresentable Korean instead of silently searching question marks");
            find.SetHexSearchFormat(1);
            await find.CountMatchesAsync();
            // The query is still "한글" from the ASCII step, and format 1 finds the two UTF-8 copies
            // at 384 and 512.
            check(find.ResultText.Contains("총 2개"), "UTF-8 Korean strings can be counted inside binary data");
            find.SetQuery("Program");
            await find.CountMatchesAsync();
            // Only lowercase "program" bytes were written, so the capitalised query matches
            // nothing.
            check(find.ResultText.Contains("총 0개"), "Hex text count uses explicit case-sensitive byte matching");
            find.SetQuery("program");
            await find.CountMatchesAsync();
            await Task.Delay(80);
            SelfTests.Screenshot(find, Path.Combine(output, "hex-search-count-preview.png"));
            find.Close();
        }

        var text = app.NewDocument("count.txt", false);
        text.Editor.SetText("program program");
        // The one-character selection at 3 must be unchanged after counting, as checked below.
        text.Editor.Select(3, 4);
        using (FindForm find = new(app))
        {
            find.SetQuery("program");
            await find.CountMatchesAsync();
            check(find.ResultText.Contains("총 2개") && text.Editor.Anchor == 3 && text.Editor.Caret == 4,
                "The same count button works in text mode without moving its cursor");
        }
        // The handler is attached before Close so the FormClosed event cannot be missed, and the
        // awaited task completes only after the form has closed.
        var closed = new TaskCompletionSource();
        app.FormClosed += (_, _) => closed.TrySetResult();
        app.Close();
        await closed.Task;
    }
}
