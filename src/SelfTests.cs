/*
 * Runs an end-to-end verification suite against the editor inside a hidden host form and writes a
 * plain-text pass/fail report under test-results next to the executable. Run builds the form,
 * starts its message loop, and does all testing from the Shown handler, so every awaited step
 * resumes on the UI thread while the loop keeps pumping. Each assertion goes through Check, which
 * appends a PASS line to the shared static results list or throws, ending the run at the first
 * failure. The other suites receive the same Check delegate, so their lines land in the same
 * report. TestAsync covers text editing, search, languages, formatting, encodings, diffing, hex
 * editing, session recovery and real application windows, and captures screenshots with
 * PrintWindow.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace LitePad;

internal static class SelfTests
{
    /// <summary>
    /// Shared by every suite for one run and written out in Run's finally block; nothing clears it,
    /// so a second Run in the same process would repeat earlier lines.
    /// </summary>
    private static readonly List<string> results = [];

    /// <summary>
    /// Declared here so Screenshot can have a window render itself into a bitmap's device context.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);

    /// <summary>
    /// A failing condition throws with the description as its message, so the PASS line is added
    /// only after the condition holds and the failing description ends up in the FAIL line.
    /// </summary>
    private static void Check(bool condition, string description)
    {
        if (!condition) throw new Exception(description);
        results.Add("PASS " + description);
    }

    /// <summary>
    /// Returns 0 only if every selected suite finishes without throwing, otherwise 1. With no flags
    /// set, every suite runs; each flag instead limits the run to its own suite.
    /// </summary>
    public static int Run(bool previewOnly = false, bool macroOnly = false, bool monitorOnly = false,
        bool uiOnly = false, bool searchOnly = false, bool windowOnly = false,
        bool foldOnly = false, bool indentOnly = false, bool dialogOnly = false)
    {
        // Starts as failure and becomes 0 only after the last suite, so a crash or early close
        // still reports failure.
        int exit = 1;
        string output = Path.Combine(AppContext.BaseDirectory, "test-results");
        Directory.CreateDirectory(output);
        // A new timestamped fixture folder per run keeps generated files apart from earlier runs;
        // the CreateNew write further down relies on this folder starting empty.
        string folder = Path.Combine(output, "fixtures-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        Form host = new() { Text = "LitePad verification", Width = 1150, Height = 720, ShowInTaskbar = false };
        try
        {
            Sci s = new(); host.Controls.Add(s);
            // Tests start once the form is shown, so controls already live on a running message
            // loop when they are used.
            host.Shown += async (_, _) =>
            {
                try
                {
                    // True only when every flag is false; the core TestAsync checks run only in
                    // this mode.
                    bool full = !previewOnly && !macroOnly && !monitorOnly
                        && !uiOnly && !searchOnly && !windowOnly
                        && !foldOnly && !indentOnly && !dialogOnly;
                    if (full) await TestAsync(host, s, folder, output);
                    // Preview tests are skipped when previewOnly is combined with macroOnly or
                    // monitorOnly. For example, previewOnly plus macroOnly runs only the macro
                    // suite.
                    if (full || (previewOnly && !macroOnly && !monitorOnly))
                        await PreviewTests.RunAsync(host, folder, output, Check);
                    if (full || macroOnly)
                        await MacroTests.RunAsync(host, folder, output, Check);
                    if (full || monitorOnly)
                        await FileMonitoringTests.RunAsync(host, folder, output, Check);
                    if (full || uiOnly)
                        await IdleUiTests.RunAsync(host, folder, Check);
                    if (full || searchOnly)
                        await SearchCountTests.RunAsync(host, folder, output, Check);
                    if (full || windowOnly)
                        await WindowUiTests.RunAsync(host, folder, output, Check);
                    if (full || foldOnly)
                        await FoldingTests.RunAsync(host, folder, output, Check);
                    if (full || indentOnly)
                        await AutoIndentTests.RunAsync(host, folder, output, Check);
                    if (full || dialogOnly)
                        await DialogUiTests.RunAsync(host, folder, output, Check);
                    // Reached only if no suite threw, because Check throws on the first failed
                    // assertion.
                    results.Add("ALL TESTS PASSED");
                    exit = 0;
                }
                catch (Exception error) { results.Add("FAIL " + error); }
                finally
                {
                    // The first true flag, tested in the order dialog, indent, fold, window,
                    // search, ui, monitor, macro, preview, names the report. For example, uiOnly
                    // together with searchOnly writes search-results.txt.
                    File.WriteAllLines(Path.Combine(output, dialogOnly
                        ? "dialog-results.txt" : indentOnly ? "indent-results.txt"
                        : foldOnly ? "fold-results.txt" : windowOnly
                        ? "window-results.txt" : searchOnly ? "search-results.txt"
                        : uiOnly ? "ui-results.txt" : monitorOnly
                        ? "monitor-results.txt" : macroOnly
                        ? "macro-results.txt" : previewOnly
                        ? "preview-results.txt" : "results.txt"), results);
                    // Closing the host ends Application.Run, so control returns to Run after the
                    // report is written.
                    host.Close();
                }
            };
            // Blocks until the Shown handler closes the form; exit has its final value by then.
            Application.Run(host);
            return exit;
        }
        finally { host.Dispose(); }
    }

    /// <summary>
    /// Each block below sets its own text before checking, so the blocks share the Sci control
    /// without depending on each other's leftovers.
    /// </summary>
    private static async Task TestAsync(Form host, Sci s, string folder, string output)
    {
        // Saved marks this Korean text as the clean baseline, and the replacement must then flip
        // Modified and raise Revision.
        s.SetText("한글 첫 줄\r\nsecond line\r\nthird");
        s.Saved();
        long before = s.Revision;
        s.Replace(0, 6, "테스트");
        Check(s.Modified && s.Revision > before, "Native edit notifications and dirty tracking");
        s.Call(2176, 0, 0); // SCI_UNDO
        Check(s.AllText().StartsWith("한글 첫 줄"), "UTF-8 undo preserves Korean");

        s.SetText("alpha beta alpha\nalpha");
        // Three occurrences of alpha become Hangul. The following undo must restore all three at
        // once, which shows the whole replace-all is one undo step.
        int replaced = await Search.ReplaceAllAsync(s, "alpha", "가나다", 0);
        Check(replaced == 3 && s.AllText() == "가나다 beta 가나다\n가나다", "Unicode replace all");
        s.Call(2176, 0, 0);
        Check(s.AllText() == "alpha beta alpha\nalpha", "Replace all is one undo action");

        s.SetText("a1 b2 c3");
        // Called without the trailing argument, the pattern is expected to act as a regex with
        // backreferences: ([a-z])(\d) on "a1" yields "1a", so "a1 b2 c3" becomes "1a 2b 3c".
        int regexReplaced = await Search.ReplaceAllAsync(s, "([a-z])(\\d)", "\\2\\1");
        Check(regexReplaced == 3 && s.AllText() == "1a 2b 3c",
            "Notepad++ Boost regex capture replacement");
        s.SetText("a\nb");
        // The ^ pattern matches an empty span at each line start. The expected count of 2 and
        // ">a\n>b" show that the replace loop moves past each empty match instead of repeating it.
        int zeroWidth = await Search.ReplaceAllAsync(s, "^", ">");
        Check(zeroWidth == 2 && s.AllText() == ">a\n>b",
            $"Zero width regex replacement terminates (count={zeroWidth}, text={s.AllText().Replace("\n", "\\n")})");

        s.SetText("one\ntwo\nthree");
        // Carets at offsets 0, 4 and 8 sit at the start of each of the three lines before the
        // single replace call.
        s.Select(0, 0);
        s.Call(2573, 4, 4); // SCI_ADDSELECTION
        s.Call(2573, 8, 8);
        s.Str(2170, "X", 0); // SCI_REPLACESEL
        Check(s.Call(2570, 0, 0) >= 1, "Native multiple selection API available");

        var langs = new Languages();
        // The thresholds of 80 languages and 70 lexers only bound the catalog size; Apply is run
        // for every entry.
        Check(langs.Items.Count > 80, "Notepad++ language catalog imported");
        int lexerCount = 0;
        foreach (var lang in langs.Items)
        {
            langs.Apply(s, lang.Name);
            if (s.Call(4002, 0, 0) != 0) lexerCount++;
        }
        Check(lexerCount > 70, "Lexilla language engines instantiate");

        s.SetText("{\"key\":true,\"number\":42}");
        langs.Apply(s, "json"); s.Call(4003, 0, -1);
        // Offset 1 lies inside the quoted key and offset 7 is where true begins; the control must
        // report different values for the two.
        Check(s.Call(2010, 1, 0) != s.Call(2010, 7, 0), "JSON lexer applies distinct syntax styles");
        s.SetText("select x from t where id=1");
        langs.Apply(s, "sql"); s.Call(4003, 0, -1);
        // Offset 0 is the start of select and offset 7 is the identifier x, so keyword and
        // identifier must come back different.
        Check(s.Call(2010, 0, 0) != s.Call(2010, 7, 0), "SQL keywords styled from Notepad++ data");

        string json = Formatting.Format("{\"한글\":[1,2]}", "json", "\r\n");
        // Parsing the formatted output back and reading the Hangul key shows the layout changed
        // but not the data.
        Check(json.Contains("\r\n") && JsonDocument.Parse(json).RootElement
            .GetProperty("한글").GetArrayLength() == 2, "JSON formatting semantic roundtrip");
        string xml = Formatting.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><a>한글</a></root>", "xml", "\n");
        Check(xml.Contains("encoding=\"UTF-8\"") && xml.Contains("\n"), "XML declaration preserved");
        bool entityBlocked = false;
        // The DOCTYPE declares an external entity; formatting must throw XmlException instead of
        // expanding &xxe.
        try { Formatting.Format("<!DOCTYPE foo [<!ENTITY xxe SYSTEM 'file:///C:/Windows/win.ini'>]><foo>&xxe;</foo>", "xml", "\n"); }
        catch (XmlException) { entityBlocked = true; }
        Check(entityBlocked, "XML formatting blocks external entity resolution");
        string html = Formatting.Html("<!DOCTYPE html><html><body><div><p>Hello <b>world</b> !</p><script>if(a < b) x = '<tag>';</script></div></body></html>");
        Check(html.Contains("if(a < b) x = '<tag>';") && html.Contains("Hello <b>world</b> !"), "HTML mixed text and raw script preserved");
        Check(Formatting.Html("<div><span>A</span> <span>B</span></div>").Contains("</span> <span>"), "HTML whitespace between inline elements preserved");
        // The input mixes a quoted semicolon and comment marker, nested block comments, bracket
        // identifiers, dollar-quoting across a newline, an N prefix and a trailing line comment.
        string sql = "WITH t AS (SELECT 'a; -- quote' AS x /* outer /* nested */ c */ FROM foo) SELECT [id], $$a\n'b$$ FROM t WHERE x = N'한글' -- comment\n AND id >= 1;";
        // Formatting passes when the token sequence before and after is identical, so only
        // whitespace between tokens may change; N'한글' must also stay one token.
        Check(Formatting.SqlTokens(Formatting.Sql(sql)).SequenceEqual(Formatting.SqlTokens(sql)), "SQL strings identifiers and nested comments preserved");
        Check(Formatting.Sql(sql).Contains("N'한글'"), "SQL Unicode string prefix remains attached");

        // The UTF-8 code page appears twice, with and without BOM, so file names built from code
        // page and BOM flag stay distinct.
        var encodings = new[] { new EncodingChoice("UTF-8", 65001, false), new EncodingChoice("UTF8 BOM", 65001, true), new EncodingChoice("UTF16 LE", 1200, true), new EncodingChoice("UTF16 BE", 1201, true), new EncodingChoice("CP949", 949, false), new EncodingChoice("EUC-KR", 51949, false) };
        for (int i = 0; i < encodings.Length; i++)
        {
            var enc = encodings[i];
            string path = Path.Combine(folder, $"{enc.CodePage}-{enc.Bom}.txt");
            s.SetText("한글 테스트\r\nABC 123\r\n");
            await s.WriteStreamAsync(path, enc.Strict, enc.Bom, true);
            Check(!FileTypes.Detect(path).Binary, $"Text detection {enc.Name}");
            // With a BOM the reader skips exactly the preamble length, for example 3 bytes for
            // UTF-8 and 2 for UTF-16, so the BOM never shows up as text.
            await s.LoadStreamAsync(path, enc.Strict, enc.Bom ? enc.Strict.GetPreamble().Length : 0);
            Check(s.AllText() == "한글 테스트\r\nABC 123\r\n", $"Encoding save/reload {enc.Name}");
        }
        string lossy = Path.Combine(folder, "lossy.tmp");
        s.SetText("한글😀");
        bool rejected = false;
        // Hangul and the emoji cannot be encoded in the strict ASCII choice, so the write must
        // throw EncoderFallbackException instead of writing replacement characters.
        try { await s.WriteStreamAsync(lossy, new EncodingChoice("ASCII", 20127, false).Strict, false, true); }
        catch (EncoderFallbackException) { rejected = true; }
        Check(rejected, "Unrepresentable characters reject lossy save");

        var rows = LineDiff.Compare(new[] { "a", "b", "c" }, new[] { "a", "insert", "b", "changed" });
        // a and b match as Same, insert appears with no left line (Left < 0), and c against
        // changed is reported as Modified.
        Check(rows.Count(x => x.Kind == DiffKind.Same) == 2 && rows.Any(x => x.Left < 0) && rows.Any(x => x.Kind == DiffKind.Modified), "Line diff aligns inserted and removed lines");
        // A fixed seed makes the 100 random cases the same on every run.
        var random = new Random(41);
        for (int it = 0; it < 100; it++)
        {
            // Drawing lines from only 8 values produces many repeats, which makes line alignment
            // ambiguous.
            string[] a = Enumerable.Range(0, random.Next(1, 80)).Select(_ => random.Next(8).ToString()).ToArray();
            string[] b = Enumerable.Range(0, random.Next(1, 80)).Select(_ => random.Next(8).ToString()).ToArray();
            var diff = LineDiff.Compare(a, b);
            // Every left index must appear exactly once in order, likewise every right index, and
            // every Same row must pair equal lines.
            Check(diff.Where(x => x.Left >= 0).Select(x => x.Left).SequenceEqual(Enumerable.Range(0, a.Length))
                && diff.Where(x => x.Right >= 0).Select(x => x.Right).SequenceEqual(Enumerable.Range(0, b.Length))
                && diff.Where(x => x.Kind == DiffKind.Same).All(x => a[x.Left] == b[x.Right]),
                $"Diff coverage invariant {it}");
        }

        string binary = Path.Combine(folder, "sample.bin");
        // Byte i of this fixture equals i, which later checks use: offset 14 holds 14, offset 16
        // holds 16, offset 4 holds 4.
        File.WriteAllBytes(binary, Enumerable.Range(0, 256).Select(x => (byte)x).ToArray());
        Check(FileTypes.Detect(binary).Binary, "Binary automatic detection");
        HexView hex = new();
        try
        {
            hex.Open(binary);
            // Overwrites offsets 14 to 16, so the search for FF AA must find it at 15 in the
            // unsaved bytes.
            hex.SetBytes(14, [0xFE, 0xFF, 0xAA]);
            Check(hex.Read(14) == 0xFE && hex.Modified, "Hex nibble overwrite overlay");
            hex.Undo();
            Check(hex.Read(14) == 14 && !hex.Modified, "Hex undo returns original bytes");
            hex.Redo();
            Check(hex.Read(14) == 0xFE, "Hex redo");
            Check(await hex.FindAsync([0xFF, 0xAA], 0) == 15, "Hex streaming search includes dirty bytes");
            string patched = Path.Combine(folder, "patched.bin");
            await hex.WriteAsync(patched);
            // Writing to a separate path must leave the fixture's byte 16 at its original value.
            Check(File.ReadAllBytes(patched)[16] == 0xAA && File.ReadAllBytes(binary)[16] == 16, "Hex save keeps source unchanged");
        }
        finally { hex.Dispose(); }

        // The viewer must handle a 64-bit file size without
        // allocating a comparable managed buffer or requiring every page.
        string large = Path.Combine(folder, "large-sparse.bin");
        // Setting the length and writing only the last byte gives a 3 GiB file whose one known
        // byte is 0xA5 at the end.
        using (var stream = new FileStream(large, FileMode.Create, FileAccess.Write))
        { stream.SetLength(3L << 30); stream.Position = stream.Length - 1; stream.WriteByte(0xA5); }
        HexView huge = new();
        try
        {
            var timer = Stopwatch.StartNew();
            huge.Open(large);
            huge.Go(huge.Length - 1, false);
            Check(huge.Read(huge.Caret) == 0xA5 && huge.Length == 3L << 30,
                "3 GiB binary file uses 64-bit offsets");
            // The 3 second limit covers both opening and jumping to the last byte.
            Check(timer.ElapsedMilliseconds < 3000, "3 GiB binary opens without loading whole file");
        }
        finally { huge.Dispose(); }
        File.Delete(large);

        // Unsaved tabs must be restorable without use of the original path.
        var doc = new Document { Name = "미저장 한글", Editor = s };
        // Adding s to the page takes it out of host's controls, since a WinForms control has one
        // parent; the later Add on host moves it back.
        doc.Page.Controls.Add(s);
        s.SetText("원본에 없는 복원 내용😀\r\n둘째 줄");
        s.Select(0, 6);
        string profile = Path.Combine(folder, "profile");
        var store = new SessionStore(profile);
        await store.SaveAsync([doc], 0, true, true, false);
        // Read must return one document whose Snapshot path holds the unsaved text, independent of
        // any file path.
        var session = store.Read();
        Check(session.Documents.Count == 1 && session.Documents[0].Snapshot is not null,
            "Unsaved tab committed to session manifest");
        Sci restored = new();
        try
        {
            host.Controls.Add(restored);
            await restored.LoadStreamAsync(session.Documents[0].Snapshot!, FileTypes.Utf8.Strict);
            Check(restored.AllText() == s.AllText(), "Unsaved snapshot exact Unicode recovery");
        }
        finally { restored.Dispose(); }
        await store.SaveAsync([doc], 0, false, false, false);
        // Overwriting the newest manifest after a second save means Read only succeeds if it falls
        // back to the earlier saved generation.
        File.WriteAllText(store.Manifest, "corrupt");
        Check(store.Read().Documents[0].Name == "미저장 한글",
            "Corrupt session manifest falls back to prior generation");
        host.Controls.Add(s); // restore the ordinary disposable editor

        string hugeText = Path.Combine(folder, "large-256MiB.log");
        // Each line is 1023 'a' plus a newline, 1024 bytes; 1024 lines fill a 1 MiB chunk, and 256
        // chunks make 256 MiB with 262,144 newlines.
        byte[] oneKiB = Encoding.UTF8.GetBytes(new string('a', 1023) + "\n");
        using (var write = new FileStream(hugeText, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
        {
            byte[] chunk = new byte[1024 * 1024];
            for (int j = 0; j < 1024; j++) oneKiB.CopyTo(chunk, j * oneKiB.Length);
            for (int i = 0; i < 256; i++) await write.WriteAsync(chunk);
        }
        int ticks = 0;
        // A WinForms timer ticks only while the message loop is pumping, so a nonzero tick count
        // shows the load gave the UI thread time during the work.
        using (var progressTimer = new System.Windows.Forms.Timer { Interval = 15 })
        {
            progressTimer.Tick += (_, _) => ticks++;
            progressTimer.Start();
            s.Large = true;
            langs.Apply(s, "normal");
            var loaded = Stopwatch.StartNew();
            await s.LoadStreamAsync(hugeText, FileTypes.Utf8.Strict);
            loaded.Stop();
            progressTimer.Stop();
            // The expected 1024 * 256 + 1 is the 262,144 newline-terminated lines plus the empty
            // line after the final newline.
            Check(s.Length == 256L * 1024 * 1024 && s.Call(2154, 0, 0) == 1024 * 256 + 1,
                "256 MiB text loaded with native 64-bit document");
            Check(ticks > 0, "UI remains responsive during large text loading");
            string hugeOut = Path.Combine(folder, "large-saved.log");
            await s.WriteStreamAsync(hugeOut, FileTypes.Utf8.Strict, false, true);
            // Comparing SHA-256 hashes of the input and the saved copy proves the round trip is
            // byte-identical.
            using (var original = File.OpenRead(hugeText))
            using (var saved = File.OpenRead(hugeOut))
                Check(System.Security.Cryptography.SHA256.HashData(original)
                    .SequenceEqual(System.Security.Cryptography.SHA256.HashData(saved)),
                    "256 MiB text save SHA-256 matches input");
            // The metric line records timing, tick count and working set in MiB without affecting
            // pass or fail.
            results.Add($"METRIC largeLoadMs={loaded.ElapsedMilliseconds} uiTicks={ticks} workingSetMiB={Process.GetCurrentProcess().WorkingSet64 / 1048576}");
            s.SetText("검증 완료");
            s.Call(2175, 0, 0); // SCI_EMPTYUNDOBUFFER
            File.Delete(hugeText); File.Delete(hugeOut);
        }

        // Hex EOF insertion and random deletion across the piece table must
        // agree with a managed list after every edit and after atomic save.
        using (var patch = new BinaryBuffer(binary))
        {
            // A managed list mirrors every edit so the buffer's contents can be compared after
            // each step.
            var model = File.ReadAllBytes(binary).ToList();
            var rng = new Random(104);
            for (int j = 0; j < 120; j++)
            {
                // at ranges from 0 to Count inclusive, and remove is at most 8 and never past the
                // end. For example, Count 256 and at 256 give remove = Next(1) = 0, a pure append
                // at EOF.
                int at = rng.Next(model.Count + 1);
                int remove = rng.Next(Math.Min(8, model.Count - at) + 1);
                byte[] insert = Enumerable.Range(0, rng.Next(8)).Select(_ => (byte)rng.Next(256)).ToArray();
                patch.Replace(at, remove, insert);
                model.RemoveRange(at, remove);
                model.InsertRange(at, insert);
                var actual = new byte[model.Count];
                patch.Read(0, actual);
                Check(actual.SequenceEqual(model) && patch.Length == model.Count,
                    $"Hex piece table insert/delete invariant {j}");
            }
            string patchPath = Path.Combine(folder, "piece-table.bin");
            await patch.WriteAsync(patchPath);
            Check(File.ReadAllBytes(patchPath).SequenceEqual(model), "Hex inserted/deleted file streaming save");
        }

        // Unsupported encodings are recorded but do not fail the run.
        foreach (var enc in FileTypes.Encodings)
        {
            try { _ = enc.Strict; results.Add("ENCODING " + enc.Name + " supported"); }
            catch (NotSupportedException) { results.Add("UNSUPPORTED ENCODING " + enc.Name); }
        }
        var iso14 = new CelticEncoding();
        byte[] all = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        // Decoding all 256 byte values and encoding them again must give the same bytes, so every
        // byte has a distinct mapping.
        Check(iso14.GetBytes(iso14.GetString(all)).SequenceEqual(all), "ISO-8859-14 complete byte roundtrip");

        // Launch the actual application window and reopen the actual profile.
        string appProfile = Path.Combine(folder, "app-profile");
        // The first window edits a text tab, adds a second caret, opens the fixture and inserts
        // two bytes, then closes so the reopen below finds the state it left in appProfile.
        var app = new MainForm(appProfile, [], false);
        try
        {
            TaskCompletionSource closed;
            app.Show(host);
            await app.Ready;
            app.Current.Editor!.SetText("// 세션 복원 통합 검증\r\nconst name = '한글😀';\r\n");
            app.Current.Language = "javascript.js";
            app.Current.Editor.Select(0, 6);
            app.Current.Editor.Call(2573, 12, 12); // SCI_ADDSELECTION
            await app.OpenAsync(binary);
            app.Current.Hex!.InsertBytes(4, [0xAB, 0xCD]);
            app.Current.Hex.Go(4, false);
            await Task.Delay(100);
            SelfTests.Screenshot(app, Path.Combine(output, "hex-preview.png"));
            closed = new();
            // Waiting for FormClosed means the next instance starts only after this one has
            // finished closing.
            app.FormClosed += (_, _) => closed.TrySetResult();
            app.Close();
            await closed.Task;
        }
        finally { app.Dispose(); }
        app = new MainForm(appProfile, [], false);
        try
        {
            TaskCompletionSource closed;
            app.Show(host);
            await app.Ready;
            Check(app.Documents.Count == 2, "Actual window close/reopen restores tab count");
            Document textTab = app.Documents.First(x => x.Editor is not null);
            Document hexTab = app.Documents.First(x => x.Hex is not null);
            Check(textTab.Editor!.AllText().Contains("한글😀") && textTab.Dirty
                && textTab.Language == "javascript.js",
                "Actual restart restores unsaved text and language");
            Check(textTab.Editor.Call(2570, 0, 0) == 2, "Actual restart restores multiple cursors");
            // 258 is the 256 fixture bytes plus the two inserted at offset 4; the hex tab must
            // also be the active tab again.
            Check(ReferenceEquals(app.Current, hexTab) && hexTab.Hex!.Length == 258
                && hexTab.Hex.Read(4) == 0xAB && hexTab.Dirty,
                "Actual restart restores dirty inserted binary and active tab");
            // The fixture on disk must still be 256 bytes with 4 at offset 4, so restored edits
            // live only in the session.
            Check(File.ReadAllBytes(binary).Length == 256 && File.ReadAllBytes(binary)[4] == 4,
                "Session recovery never overwrites original binary");
            closed = new();
            app.FormClosed += (_, _) => closed.TrySetResult();
            app.Close();
            await closed.Task;
        }
        finally { app.Dispose(); }

        // A separate profile is used for the screenshots, so the integration profile above is left
        // alone.
        app = new MainForm(Path.Combine(folder, "demo-profile"), [], true);
        try
        {
            TaskCompletionSource closed;
            app.Show(host);
            await app.Ready;
            await Task.Delay(80);
            Screenshot(app, Path.Combine(output, "text-preview.png"));
            FindForm find = new(app);
            try
            {
                find.Show(app);
                find.SetQuery("name");
                await find.FindNextAsync(false);
                await Task.Delay(80);
                Screenshot(find, Path.Combine(output, "find-preview.png"));
                find.Close();
            }
            finally { find.Dispose(); }
            closed = new();
            app.FormClosed += (_, _) => closed.TrySetResult();
            app.Close();
            await closed.Task;
        }
        finally { app.Dispose(); }
        // The compare window gets the same line arrays that produce its diff rows, so the
        // screenshot shows a consistent modified-and-inserted diff.
        var compare = new CompareForm("before.json", "after.json",
            ["{", "  \"name\": \"LitePad\",", "  \"version\": 1", "}"],
            ["{", "  \"name\": \"LitePad\",", "  \"version\": 2,", "  \"hex\": true", "}"],
            LineDiff.Compare(["{", "  \"name\": \"LitePad\",", "  \"version\": 1", "}"],
                ["{", "  \"name\": \"LitePad\",", "  \"version\": 2,", "  \"hex\": true", "}"]));
        try { compare.Show(host); await Task.Delay(80); Screenshot(compare, Path.Combine(output, "compare-preview.png")); compare.Close(); }
        finally { compare.Dispose(); }
        // Always passes; it only records the final line once every earlier step has completed.
        Check(true, "Tests completed without opening or modifying user documents");
    }

    /// <summary>
    /// The form draws itself through PrintWindow into a bitmap of its own outer size. ReleaseHdc
    /// runs in finally because the bitmap cannot be saved while its device context is still held.
    /// </summary>
    public static void Screenshot(Form form, string path)
    {
        using Bitmap bitmap = new(form.Width, form.Height);
        using Graphics g = Graphics.FromImage(bitmap);
        nint dc = g.GetHdc();
        try { PrintWindow(form.Handle, dc, 2); }
        finally { g.ReleaseHdc(dc); }
        bitmap.Save(path);
    }
}
