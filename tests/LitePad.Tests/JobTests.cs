using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace LitePad.Tests;

/// <summary>One test a job, through MainForm as the program joins it.</summary>
public class JobTests
{
    /// <summary>
    /// Joins the text of every status-strip item with " | ", so an assert can use Contains with
    /// "Hex / ASCII" or an encoding name without knowing which item holds it; Single throws if the
    /// form has no StatusStrip or more than one.
    /// </summary>
    static string Status(MainForm app) => string.Join(" | ", app.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(x => x.Text));
    /// <summary>
    /// Writes raw bytes rather than text, so the encoding tests control every byte, BOMs included;
    /// returns the full path for OpenAsync or a start argument.
    /// </summary>
    static string Write(string folder, string name, byte[] bytes) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, bytes); return path; }

    [Fact]
    public void StartOpensTheWindowWithOneTabAndTheFilesNamed() => Ui.Run(async () =>
    {
        var folder = Ui.Folder();
        var app = await Ui.StartAsync();
        // A start with no file arguments shows a single untitled tab, "새 문서 1" (new document 1).
        Assert.Equal(["새 문서 1"], app.Documents.Select(x => x.Name));
        Assert.True(app.MainMenuStrip!.Items.Count >= 8 && app.Current.Editor != null);
        await Ui.CloseAsync(app);
        // The code page 949 bytes carry no BOM, so the status text naming CP949 shows the encoding
        // was found from the content; the CRLF ending must also come through unchanged.
        var file = Write(folder, "옛글.txt", Encoding.GetEncoding(949).GetBytes("한글 문서\r\n"));
        app = await Ui.StartAsync(null, file);
        Assert.Equal(file, app.Current.Path);
        Assert.Equal("한글 문서\r\n", app.Current.Editor.AllText());
        Assert.Contains("한국어 Windows-949 (CP949)", Status(app));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void SecondStartOnTheSameProfileIsRefused() => Ui.Run(async () =>
    {
        var profile = Ui.Folder();
        // The first instance runs as a separate mono process on the same profile, so the second
        // start below meets a lock held by another process.
        using var first = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
            $"\"{Path.Combine(AppContext.BaseDirectory, "LitePad.exe")}\" --profile \"{profile}\"") { UseShellExecute = false });
        try
        {
            // The .lock file appearing is taken as the sign that the first instance owns the
            // profile; the 1.5 second wait follows it.
            await Ui.Until(() => File.Exists(Path.Combine(profile, ".lock")), "the first instance holds its profile");
            await Task.Delay(1500);
            string shown = null;
            Ui.Answer(DialogResult.OK, text => shown = text);
            // Main is static and non-public, so it is found by reflection; the argument list is
            // wrapped once more because Invoke takes an object array whose single element is
            // Main's string array.
            var main = typeof(MainForm).Assembly.GetType("LitePad.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
            Assert.Equal(1, main.Invoke(null, [new[] { "--profile", profile }]));
            // The refusal message says LitePad is already running; the finally block kills the
            // first process even when an assert fails.
            Assert.Contains("LitePad가 이미 실행 중입니다", shown);
        }
        finally { first.Kill(); }
    });

    [Fact]
    public void NewDocumentAddsAnEmptySelectedTab() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        // "파일" is File and "새 문서" is New document; the new tab becomes current and is numbered 2.
        Ui.Click(app, "파일", "새 문서");
        Assert.Equal(2, app.Documents.Count);
        Assert.Equal("새 문서 2", app.Current.Name);
        Assert.Equal(0, app.Current.Editor.Length);
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void OpenDetectsBomLegacyEncodingAndBinary() => Ui.Run(async () =>
    {
        var folder = Ui.Folder();
        var app = await Ui.StartAsync();
        // EF BB BF is the UTF-8 BOM; the editor text must not contain it, while the encoding name
        // keeps it.
        await app.OpenAsync(Write(folder, "bom.txt", [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("첫 줄\n")]));
        Assert.Equal(("UTF-8 BOM", "첫 줄\n", 2), (app.Current.Encoding.Name, app.Current.Editor.AllText(), (int)app.Current.Editor.Call(2030)));
        await app.OpenAsync(Write(folder, "legacy.txt", Encoding.GetEncoding(949).GetBytes("가나다")));
        Assert.Equal((949, "가나다"), (app.Current.Encoding.CodePage, app.Current.Editor.AllText()));
        // Bytes starting with MZ and holding zeros, under an .exe name, open in the hex view: all
        // 5 bytes are kept and the document has no editor.
        await app.OpenAsync(Write(folder, "tool.exe", [(byte)'M', (byte)'Z', 0, 1, 2]));
        Assert.True(app.Current.Hex is { Length: 5 } && app.Current.Editor is null);
        Assert.Contains("Hex / ASCII", Status(app));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void SaveKeepsEncodingAndBomAndRefusesWhatCannotBeWritten() => Ui.Run(async () =>
    {
        var folder = Ui.Folder();
        var app = await Ui.StartAsync();
        // FF FE starts a UTF-16 LE file; after "한" goes in before "abc", the saved file must again
        // start with FF FE and hold "한abc" in UTF-16 LE, and the tab is no longer dirty.
        var utf16 = Write(folder, "utf16.txt", [0xFF, 0xFE, .. Encoding.Unicode.GetBytes("abc")]);
        await app.OpenAsync(utf16);
        app.Current.Editor.Str(2170, "한");
        Assert.True(await app.SaveAsync(app.Current));
        Assert.Equal([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("한abc")], File.ReadAllBytes(utf16));
        Assert.False(app.Current.Dirty);

        // "가" is 2 bytes in code page 949; an emoji has no code page 949 form, so the save throws,
        // and the file still holding 2 bytes shows the old content was not overwritten, while the
        // tab stays dirty.
        var legacy = Write(folder, "legacy.txt", Encoding.GetEncoding(949).GetBytes("가"));
        await app.OpenAsync(legacy);
        app.Current.Editor.Str(2170, "😀");
        await Assert.ThrowsAsync<EncoderFallbackException>(() => app.SaveAsync(app.Current));
        Assert.True(app.Current.Dirty && File.ReadAllBytes(legacy).Length == 2);

        var other = app.NewDocument();
        other.Editor.SetText("다른 탭");
        // Saving another tab under the path already open in the first tab is refused with an
        // IOException saying the file is open in another tab ("다른 탭에 열려 있는 파일").
        SaveAs(utf16);
        var refused = await Assert.ThrowsAsync<IOException>(() => app.SaveAsync(other, true));
        Assert.Contains("다른 탭에 열려 있는 파일", refused.Message);
        // A path that no tab holds, with a space in its name, is accepted; the tab takes the file
        // name as its name.
        var target = Path.Combine(folder, "saved as.txt");
        SaveAs(target);
        Assert.True(await app.SaveAsync(other, true));
        Assert.Equal(("saved as.txt", "다른 탭"), (other.Name, File.ReadAllText(target)));
        await Ui.CloseAsync(app);
    });

    /// <summary>Fills Mono's save dialog with a path and confirms it, also over an existing file.</summary>
    static void SaveAs(string path) => Ui.Answer<Form>(dialog =>
    {
        // In Mono's save dialog the editable combo box (DropDown style) is the file-name field.
        Ui.Descendants(dialog).OfType<ComboBox>().First(x => x.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        // An existing target raises an overwrite prompt; its handler is set before Save is clicked
        // so it is in place when the prompt appears, and it presses OK.
        if (File.Exists(path)) Ui.Answer<Form>(prompt => Ui.Button(prompt, "OK").PerformClick(), prompt => Ui.Button(prompt, "OK") != null);
        Ui.Button(dialog, "Save").PerformClick();
    }, dialog => Ui.Button(dialog, "Save") != null);

    [Fact]
    public void ClosingADirtyTabAsksAndDiscards() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        app.Current.Editor.Str(2170, "버릴 내용");
        Ui.Click(app, "파일", "새 문서");
        app.Current.Editor.Str(2170, "남길 내용");
        // With two tabs and the second selected, Ctrl+Tab wraps round to the first, so the close
        // below targets "새 문서 1" and leaves "남길 내용" (text to keep).
        FoldingTests.DispatchShortcut(app, Keys.Control | Keys.Tab);
        string asked = null;
        // Answering No to the save question discards the changes; the prompt names the tab in
        // quotes.
        Ui.Answer(DialogResult.No, text => asked = text);
        Ui.Click(app, "파일", "현재 탭 닫기");
        await Ui.Until(() => app.Documents.Count == 1, "the tab closes");
        Assert.Contains("'새 문서 1' 변경 내용을 저장할까요?", asked);
        Assert.Equal("남길 내용", app.Current.Editor.AllText());
        // After the close, the remaining tab must be shown and have the keyboard focus, not only
        // be current.
        Assert.True(app.Current.Editor.Visible && app.Current.Editor.Focused, "the next tab shows and takes the typing");
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void RestartRestoresTabsTextAndCarets() => Ui.Run(async () =>
    {
        var profile = Ui.Folder();
        var app = await Ui.StartAsync(profile);
        var text = app.Current.Editor;
        // The first tab is never saved; its text, selections, wrap ("자동 줄바꿈") and zoom ("확대") must
        // come back from the profile alone.
        text.SetText("저장 안 한 글\nline two");
        text.Select(0, 3);
        text.Call(2573, 10, 12);
        Ui.Click(app, "보기", "자동 줄바꿈");
        Ui.Click(app, "보기", "확대");
        // view.md is set to split view and b.bin gets one inserted byte, so the restart also
        // checks a view mode and unsaved hex edits.
        await app.OpenAsync(Write(profile, "view.md", Encoding.UTF8.GetBytes("# 보기\n")));
        await app.ShowDocumentViewAsync(DocumentViewMode.Split);
        await app.OpenAsync(Write(profile, "b.bin", [0, 1, 2, 3]));
        app.Current.Hex.InsertBytes(1, [9]);
        await Ui.CloseAsync(app);
        app = await Ui.StartAsync(profile);
        // Three tabs: the untitled text, view.md and b.bin; the hex tab was current at close and
        // is current again.
        Assert.Equal(3, app.Documents.Count);
        Assert.Equal(DocumentViewMode.Split, app.Documents[1].Surface.Mode);
        var restored = app.Documents[0];
        Assert.Equal(("저장 안 한 글\nline two", true), (restored.Editor.AllText(), restored.Dirty));
        Assert.Equal((2L, 1L, 1L), (restored.Editor.Call(2570), restored.Editor.Call(2269), restored.Editor.Call(2374)));
        // 4 bytes plus the inserted 9 at offset 1 give 5 bytes with 9 at offset 1, and the tab is
        // still dirty after the restart.
        Assert.True(app.Current.Hex is { Length: 5 } hex && hex.Read(1) == 9 && app.Current.Dirty);
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void CorruptManifestFallsBackToTheBackup() => Ui.Run(async () =>
    {
        // The profile folder does not exist yet; the app must create it, or the writes to
        // session.json below would fail.
        var profile = Path.Combine(Ui.Folder(), "profile");
        var app = await Ui.StartAsync(profile);
        app.Current.Editor.SetText("이전 세대");
        await Ui.CloseAsync(app);
        // A second start and close lets the test rely on a session.json.bak from the earlier close
        // that still holds "이전 세대".
        app = await Ui.StartAsync(profile);
        await Ui.CloseAsync(app);
        File.WriteAllText(Path.Combine(profile, "session.json"), "{ broken");
        app = await Ui.StartAsync(profile);
        Assert.Equal("이전 세대", app.Current.Editor.AllText());
        await Ui.CloseAsync(app);
        // With both the manifest and its backup broken, the start shows a message naming a
        // new-session- folder, and exactly one such folder is made beside the profile folder.
        File.WriteAllText(Path.Combine(profile, "session.json"), "{ broken");
        File.WriteAllText(Path.Combine(profile, "session.json.bak"), "{ broken");
        string said = null;
        Ui.Answer(DialogResult.OK, text => said = text);
        app = await Ui.StartAsync(profile);
        Assert.Contains("new-session-", said);
        await Ui.CloseAsync(app);
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(profile)!, "new-session-*"));
    });

    [Fact]
    public void EditMenuDuplicatesDeletesMovesSortsAndUndoes() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var s = app.Current.Editor;
        s.SetText("b\na\nc");
        // The caret is at offset 0, on the "b" line, so the duplicate gives "b\nb\na\nc".
        s.Call(2031, 2);
        Ui.Click(app, "편집", "선택 / 현재 줄 복제");
        Assert.Equal("b\nb\na\nc", s.AllText());
        // Deleting the current line gives back "b\na\nc"; offset 2 is then on the "a" line, and
        // moving it down gives "b\nc\na".
        Ui.Click(app, "편집", "현재 줄 삭제");
        s.Select(2, 2);
        Ui.Click(app, "편집", "줄 아래로 이동");
        Assert.Equal("b\nc\na", s.AllText());
        Ui.Click(app, "편집", "모두 선택");
        // Select all and sort ascending gives "a\nb\nc"; undo restores "b\nc\na", and redo brings
        // the sorted text back for the cut.
        Ui.Click(app, "편집", "선택 줄 오름차순 정렬");
        Assert.Equal("a\nb\nc", s.AllText());
        Ui.Click(app, "편집", "실행 취소");
        Assert.Equal("b\nc\na", s.AllText());
        Ui.Click(app, "편집", "다시 실행");
        Ui.Click(app, "편집", "모두 선택");
        Ui.Click(app, "편집", "잘라내기");
        Assert.Equal(0, s.Length);
        // The text has no final newline, so two pastes of "a\nb\nc" join as "a\nb\nca\nb\nc".
        Ui.Click(app, "편집", "붙여넣기");
        Ui.Click(app, "편집", "붙여넣기");
        Assert.Equal("a\nb\nca\nb\nc", s.AllText());
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void FindDialogFindsNextAndReplacesAllInEveryTab() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var first = app.Current.Editor;
        first.SetText("a1 b2 a1");
        var second = app.NewDocument().Editor;
        second.SetText("c3");
        Ui.Click(app, "검색", "바꾸기…");
        var find = Application.OpenForms.OfType<FindForm>().Single();
        var boxes = Ui.Descendants(find).OfType<TextBox>().ToArray();
        (boxes[0].Text, boxes[1].Text) = ("([a-z])(\\d)", "\\2\\1");
        foreach (var name in new[] { "정규식", "모든 텍스트 탭에서 바꾸기" }) Ui.Descendants(find).OfType<CheckBox>().Single(x => x.Text == name).Checked = true;
        Ui.Button(find, "모두 바꾸기").PerformClick();
        // With "모든 텍스트 탭에서 바꾸기" (replace in all text tabs) set, "a1 b2 a1" becomes "1a 2b 1a" (3
        // replacements) and "c3" becomes "3c" (1), hence 4 in 2 documents.
        await Ui.Until(() => second.AllText() == "3c", "replace all");
        Assert.Equal("1a 2b 1a", first.AllText());
        Assert.Contains("2개 문서에서 4개", find.ResultText);
        boxes[0].Text = "1a";
        // Ctrl+Shift+Tab goes back from the second tab to the first; the regex option is still on,
        // and "1a" matches itself.
        FoldingTests.DispatchShortcut(app, Keys.Control | Keys.Shift | Keys.Tab);
        first.Select(0, 0);
        Ui.Click(app, "검색", "다음 찾기");
        await Ui.Until(() => first.SelectionStart == 0 && first.SelectionEnd == 2, "the first match");
        Ui.Click(app, "검색", "다음 찾기");
        // From offset 0 the first "1a" is 0 to 2, and the next find moves on to the one at offset
        // 6.
        await Ui.Until(() => first.SelectionStart == 6, "the next match");
        find.Close();
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void MultiEditSelectsEveryWordAndNumbersColumns() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var s = app.Current.Editor;
        s.SetText("x = x + x");
        s.Select(0, 1);
        // The selection covers the first x, and the same-word command is expected to reach all
        // three x in "x = x + x".
        Ui.Click(app, "다중 편집", "같은 단어 모두 선택");
        Assert.Equal(3, s.Call(2570));
        s.SetText("a\nb\nc");
        // Carets at offsets 0, 2 and 4 are the starts of the lines "a", "b" and "c".
        s.Select(0, 0); s.Call(2573, 2, 2); s.Call(2573, 4, 4);
        Ui.Answer<ColumnDialog>(dialog =>
        {
            Ui.Descendants(dialog).OfType<CheckBox>().Single().Checked = true;
            var numbers = Ui.Descendants(dialog).OfType<NumericUpDown>().ToArray();
            (numbers[0].Value, numbers[1].Value) = (5, 10);
            dialog.AcceptButton.PerformClick();
        });
        Ui.Click(app, "다중 편집", "열 편집기…");
        Assert.Equal("5a\n15b\n25c", s.AllText());
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void GoToLineMovesTheCaret() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        app.Current.Editor.SetText("a\nb\nc\nd");
        // The dialog gets "3" and the editor call on the caret must return 2, one less than the
        // typed number.
        Ui.Answer<InputDialog>(dialog => { Ui.Descendants(dialog).OfType<TextBox>().Single().Text = "3"; dialog.AcceptButton.PerformClick(); });
        Ui.Click(app, "검색", "줄 / 오프셋 이동…");
        Assert.Equal(2, app.Current.Editor.Call(2166, app.Current.Editor.Caret));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void ViewTogglesAndZoomReachTheEditor() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var s = app.Current.Editor;
        Ui.Click(app, "보기", "공백·탭 표시");
        Ui.Click(app, "보기", "줄바꿈 문자 표시");
        Ui.Click(app, "보기", "확대");
        Ui.Click(app, "보기", "확대");
        Assert.Equal((1L, 1L, 2L), (s.Call(2020), s.Call(2355), s.Call(2374)));
        Ui.Click(app, "보기", "기본 배율");
        Ui.Click(app, "보기", "모든 기호 표시");
        Ui.Click(app, "보기", "모든 기호 표시");
        Assert.Equal((0L, 0L, 0L), (s.Call(2374), s.Call(2020), s.Call(2355)));
        // SCI_POINTYFROMPOSITION: a 300-character line ends rows below its start with 자동 줄바꿈, on its row without.
        s.SetText(string.Join(" ", Enumerable.Repeat("wrapping", 34)).Substring(0, 300));
        Ui.Click(app, "보기", "자동 줄바꿈");
        // With wrap on, offset 300 lies lower than offset 0; with wrap off, both read the same
        // height.
        Assert.True(s.Call(2165, 0, 300) > s.Call(2165, 0, 0), "the line wraps");
        Ui.Click(app, "보기", "자동 줄바꿈");
        Assert.Equal(s.Call(2165, 0, 0), s.Call(2165, 0, 300));
        await Ui.CloseAsync(app);
    });

    /// <summary>The browser stand-in keeps the page it was handed and follows a link as a click would.</summary>
    static Microsoft.Web.WebView2.Core.CoreWebView2 Browser(Document d) =>
        Ui.Descendants(d.Surface).OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2;
    /// <summary>
    /// With no arguments the member is read as a non-public instance field, otherwise it is called
    /// as a non-public method, so a parameterless internal method cannot be reached through this
    /// helper.
    /// </summary>
    static object Stand(object core, string member, params object[] args) => core.GetType().InvokeMember(member,
        BindingFlags.NonPublic | BindingFlags.Instance | (args.Length == 0 ? BindingFlags.GetField : BindingFlags.InvokeMethod), null, core, args);

    [Fact]
    public void PreviewFollowsAnUnsavedEditWithoutWritingTheFile() => Ui.Run(async () =>
    {
        var path = Write(Ui.Folder(), "notes.md", Encoding.UTF8.GetBytes("# 처음 제목\n\n| a | b |\n|---|---|\n| 1 | 2 |\n"));
        var app = await Ui.StartAsync();
        await app.OpenAsync(path);
        var d = app.Current;
        Ui.Click(app, "보기", "좌우 분할 보기");
        // Waiting until the rendered revision equals the document revision makes sure the page
        // read below belongs to the current text.
        await Ui.Until(() => d.Surface.RenderedRevision == d.Revision, "the first render");
        // The Markdown table must reach the page as an HTML table cell.
        Assert.Contains("<td>1</td>", (string)Stand(Browser(d), "page"));
        d.Editor.SetText("# 바뀐 제목\n");
        await Ui.Until(() => d.Surface.RenderedRevision == d.Revision, "the render after the edit");
        Assert.Contains("바뀐 제목</h1>", (string)Stand(Browser(d), "page"));
        Assert.Equal(DocumentViewMode.Split, d.Surface.Mode);
        // The changed heading is rendered while the file on disk still starts with the old
        // heading, so the preview follows the unsaved edit without a save.
        Assert.StartsWith("# 처음 제목", File.ReadAllText(path));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void LocalLinkInThePreviewOpensTheFileInATab() => Ui.Run(async () =>
    {
        var folder = Ui.Folder();
        // The link escapes the space as %20 while the file on disk is "next page.md".
        var path = Write(folder, "index.md", Encoding.UTF8.GetBytes("[다음 문서](sub/next%20page.md)\n"));
        var next = Write(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "next page.md", Encoding.UTF8.GetBytes("# 다음\n"));
        var app = await Ui.StartAsync();
        await app.OpenAsync(path);
        Ui.Click(app, "보기", "미리보기 전환");
        await Ui.Until(() => app.Current.Surface.RenderedRevision == app.Current.Revision, "the render");
        Stand(Browser(app.Current), "Follow", "sub/next%20page.md");
        await Ui.Until(() => app.Current.Path == next && app.Current.Surface.Mode == DocumentViewMode.Preview, "the linked file in preview");
        // Three tabs: the untitled one, index.md and the linked file, which opens in preview mode.
        Assert.Equal(3, app.Documents.Count);
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void ReopenSwitchesBetweenHexAndText() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        await app.OpenAsync(Write(Ui.Folder(), "a.txt", Encoding.UTF8.GetBytes("text")));
        Ui.Click(app, "보기", "Hex로 다시 열기");
        // The reopen completes later, so the test waits for a hex view that is no longer loading
        // before reading byte 0, the "t".
        await Ui.Until(() => app.Current is { Hex: not null, Loading: false }, "the hex view");
        Assert.Equal((byte)'t', app.Current.Hex.Read(0));
        Ui.Click(app, "보기", "텍스트로 다시 열기");
        await Ui.Until(() => app.Current is { Editor: not null, Loading: false }, "the text view");
        Assert.Equal("text", app.Current.Editor.AllText());
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void OutsideChangeReloadsAfterAsking() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var path = Write(Ui.Folder(), "watched.txt", Encoding.UTF8.GetBytes("old"));
        await app.OpenAsync(path);
        File.WriteAllText(path, "changed outside");
        // Yes answers the reload question; the check is called directly, and the reloaded tab is
        // not dirty.
        Ui.Answer(DialogResult.Yes);
        await app.CheckExternalChangesAsync();
        Assert.Equal("changed outside", app.Current.Editor.AllText());
        Assert.False(app.Current.Dirty);
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void ReopenConvertLineEndsAndSaveInAnotherEncoding() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        // "é" is C3 A9 in UTF-8; read as Windows-1252 those two bytes become "Ã©".
        var path = Write(Ui.Folder(), "é.txt", Encoding.UTF8.GetBytes("é\r\nb"));
        await app.OpenAsync(path);
        Ui.Click(app, "인코딩", "이 인코딩으로 다시 열기", "서유럽 Windows-1252");
        await Ui.Until(() => app.Current.Encoding.CodePage == 1252, "the reload");
        Assert.Equal("Ã©\r\nb", app.Current.Editor.AllText());
        Ui.Click(app, "인코딩", "줄바꿈 변환", "Unix LF");
        // Converting to Unix LF turns "\r\n" into "\n"; saving as UTF-16 LE BOM then writes FF FE
        // and that text in UTF-16 LE.
        Assert.Equal(("Ã©\nb", 2L), (app.Current.Editor.AllText(), app.Current.Editor.Call(2030)));
        Ui.Click(app, "인코딩", "저장 인코딩 변환", "UTF-16 LE BOM");
        Assert.True(await app.SaveAsync(app.Current));
        Assert.Equal([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("Ã©\nb")], File.ReadAllBytes(path));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void LanguageMenuChangesLanguageAndLexer() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        app.Current.Editor.SetText("{\"a\": true}");
        // "언어" (language) then the "J" submenu then JSON; the language id becomes "json" and the
        // status bar names JSON.
        Ui.Click(app, "언어", "J", "JSON");
        Assert.Equal("json", app.Current.Language);
        Assert.Contains("JSON", Status(app));
        // Offset 1 is the opening quote of the key and offset 6 the t of true; the values read
        // there must differ once the JSON language is set.
        Assert.NotEqual(app.Current.Editor.Call(2010, 1), app.Current.Editor.Call(2010, 6));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void FormatRewritesJsonXmlHtmlAndSqlAsOneUndo() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var s = app.Current.Editor;
        foreach (var (language, input, expected) in new[]
        {
            ("json", "{\"a\":[1,2]}", "{\n  \"a\": [\n    1,\n    2\n  ]\n}"),
            ("xml", "<r><a>1</a></r>", "<r>\n  <a>1</a>\n</r>"),
            ("html", "<div><p>x</p></div>", "<div>\n  <p>x\n  </p>\n</div>"),
            ("sql", "select a from t where b=1", "select a\nfrom t\nwhere b = 1"),
            ("sql", "select  a -- note\n", "select a -- note\n"),
        })
        {
            s.SetText(input); s.Call(2031, 2);
            app.Current.Language = language;
            Ui.Click(app, "도구", "문서 / 선택 영역 정렬");
            // Formatting finishes later, so the test waits for the text to change; every expected
            // text differs from its input, so this wait always ends.
            await Ui.Until(() => s.AllText() != input, language);
            Assert.Equal(expected, s.AllText());
            Ui.Click(app, "편집", "실행 취소");
            // A single undo must restore the exact input, so each format is one undo step.
            Assert.Equal(input, s.AllText());
        }
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void CompareShowsTwoSelectedTabsAlignedAndMovesBetweenChanges() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        app.Current.Editor.SetText("same\nold\nend");
        Ui.Click(app, "도구", "이 탭을 비교 대상으로 선택");
        app.NewDocument().Editor.SetText("same\nnew\nend\nmore");
        Ui.Click(app, "도구", "이 탭을 비교 대상으로 선택");
        Assert.True(FoldingTests.DispatchShortcut(app, Keys.Control | Keys.Tab));
        // With both tabs marked for compare, Ctrl+Tab and Ctrl+Shift+Tab still move between them:
        // from index 1 to 0 and back.
        Assert.Equal(0, app.Documents.ToList().IndexOf(app.Current));
        Assert.True(FoldingTests.DispatchShortcut(app, Keys.Control | Keys.Shift | Keys.Tab));
        Assert.Equal(1, app.Documents.ToList().IndexOf(app.Current));
        Ui.Click(app, "도구", "선택한 두 탭 줄 비교");
        await Ui.Until(() => app.OwnedForms.OfType<CompareForm>().Any(), "the compare window");
        var compare = app.OwnedForms.OfType<CompareForm>().Single();
        await Task.Delay(200);
        var split = Ui.Descendants(compare).OfType<SplitContainer>().Single();
        var editors = new[] { split.Panel1, split.Panel2 }.Select(x => x.Controls.OfType<Sci>().Single()).ToArray();
        // The left side has 3 lines and the right 4, so the left text gains a trailing newline:
        // both show 4 rows, with an empty row opposite "more".
        Assert.Equal(("same\nold\nend\n", "same\nnew\nend\nmore"), (editors[0].AllText(), editors[1].AllText()));
        Assert.Equal(1, editors[0].Call(2166, editors[0].Caret));
        // ProcessCmdKey is protected, so F7 is sent to the compare window by reflection with an
        // empty message.
        compare.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(compare, [new Message(), Keys.F7]);
        Assert.Equal(3, editors[1].Call(2166, editors[1].Caret));
        compare.Close();
        // A marked tab reopened as hex leaves the compare set, so only one tab stays chosen.
        Ui.Click(app, "도구", "이 탭을 비교 대상으로 선택");
        await app.OpenAsync(Write(Ui.Folder(), "c.txt", [0x63]));
        Ui.Click(app, "도구", "이 탭을 비교 대상으로 선택");
        Ui.Click(app, "보기", "Hex로 다시 열기");
        await Ui.Until(() => app.Current?.Hex != null, "the hex tab");
        string shown = null;
        Ui.Answer(DialogResult.OK, text => shown = text);
        Ui.Click(app, "도구", "선택한 두 탭 줄 비교");
        await Ui.Until(() => shown != null, "the compare message");
        Assert.StartsWith("Ctrl을 누른 채 탭 두 개", shown);
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void HexEditsUndoAndHashIncludeUnsavedBytes() => Ui.Run(async () =>
    {
        var app = await Ui.StartAsync();
        var path = Write(Ui.Folder(), "data.bin", [0, 1, 2, 3]);
        await app.OpenAsync(path);
        var hex = app.Current.Hex;
        hex.InsertBytes(0, [0xAA]);
        // Insert 0xAA at 0 gives AA 00 01 02 03; setting offset 2 to 0xBB gives AA 00 BB 02 03;
        // one undo reverts only the set.
        hex.SetBytes(2, [0xBB]);
        Ui.Click(app, "편집", "실행 취소");
        Assert.Equal(new byte[] { 0xAA, 0, 1, 2, 3 }, Enumerable.Range(0, (int)hex.Length).Select(i => hex.Read(i)));
        string shown = null;
        Ui.Answer(DialogResult.OK, text => shown = text);
        Ui.Click(app, "도구", "Hex SHA-256…");
        await Ui.Until(() => shown != null, "the hash");
        // The hash must cover the unsaved bytes AA 00 01 02 03, while the file still holds 00 01
        // 02 03.
        Assert.Contains(BitConverter.ToString(SHA256.Create().ComputeHash(new byte[] { 0xAA, 0, 1, 2, 3 })).Replace("-", ""), shown);
        Assert.Equal(new byte[] { 0, 1, 2, 3 }, File.ReadAllBytes(path));
        foreach (var c in "CA")
        {
            // A typed character as the message loop hands it on: first the window's key preprocessing (menu mnemonics).
            var typed = Message.Create(hex.Handle, 0x102, (IntPtr)c, IntPtr.Zero);
            // Only a message the preprocessing did not handle reaches WndProc, which is protected
            // and called by reflection.
            if (!hex.PreProcessMessage(ref typed)) typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(hex, [typed]);
        }
        // The digits C then A are expected to turn byte 0 from AA into CA.
        Assert.Equal(0xCA, hex.Read(0));
        await Ui.CloseAsync(app);
    });

    [Fact]
    public void RecoveryFolderOpensInTheFileManager() => Ui.Run(async () =>
    {
        // tests/run puts stubs/bin on PATH, as the README start command does, so this runs the project's stand-in.
        var profile = Ui.Folder();
        Write(profile, "복원본.txt", []);
        var listing = Path.Combine(Path.GetTempPath(), "explorer.txt");
        // The listing is deleted first, so one left by an earlier run cannot pass the wait.
        File.Delete(listing);
        var app = await Ui.StartAsync(profile);
        Ui.Click(app, "도구", "복원 파일 폴더 열기");
        await Ui.Until(() => File.Exists(listing) && File.ReadAllText(listing).Contains("복원본.txt"), "explorer.exe lists the profile folder");
        // The listing starts with the opened folder's path and a newline, so the folder opened
        // must be the profile itself.
        Assert.StartsWith(profile + "\n", File.ReadAllText(listing));
        await Ui.CloseAsync(app);
    });
}
