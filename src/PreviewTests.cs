/*
 * Runs an end-to-end check of the preview feature: it writes Markdown, HTML, CSS and SVG fixtures
 * into the given folder, then drives a MainForm through source, split and preview modes and reads
 * the rendered page through EvaluateAsync. Each result goes to the caller's check callback with a
 * description, while UntilAsync throws when its wait runs out. The first MainForm session leaves
 * an unsaved Markdown edit and a view mode for each tab. A second MainForm opened on the same
 * profile folder then checks that both were restored.
 */
using System.Text.Json;

namespace LitePad;

internal static class PreviewTests
{
    /// <summary>
    /// Polls the predicate every 50 ms and returns once it yields true, or throws after 15 seconds
    /// of wall-clock time. It is used where a render or a script finishes in the background and no
    /// task can be awaited for it.
    /// </summary>
    static async Task UntilAsync(Func<Task<bool>> predicate, string description)
    {
        DateTime timeout = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < timeout)
        {
            if (await predicate()) return;
            await Task.Delay(50);
        }
        throw new Exception("Timed out: " + description);
    }

    /// <summary>
    /// EvaluateAsync returns its result as JSON text, so string results are decoded here, while
    /// numeric and boolean results are compared as raw text instead, such as "240", "1" or "true".
    /// </summary>
    static async Task<string?> TextAsync(DocumentSurface surface, string expression) =>
        JsonSerializer.Deserialize<string>(await surface.EvaluateAsync(expression));

    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        // The extension match ignores case ("readme.MD" counts as Markdown), and ".svg" maps to
        // Svg when "xml" is the second argument.
        check(PreviewRenderer.Kind("readme.MD", "normal") == PreviewKind.Markdown
            && PreviewRenderer.Kind("page.htm", "normal") == PreviewKind.Html
            && PreviewRenderer.Kind("image.svg", "xml") == PreviewKind.Svg,
            "Preview detects Markdown HTML and SVG extensions");
        check(PreviewRenderer.Kind("huge.log", "normal") == PreviewKind.None, "Plain text stays in lightweight source mode");

        // The fixture covers a heading, bold text, a relative link, a pipe table with one body
        // row, two task items, a fenced html block, an image reference with a %20-encoded space,
        // and a script that would set a body data attribute if it ran.
        const string markdown = "# 미리보기 테스트\n\n문서의 **굵은 글씨**와 [로컬 링크](page.html)를 표시합니다.\n\n| 기능 | 상태 |\n|---|---|\n| 한글 | 정상 |\n\n- [x] 완료\n- [ ] 대기\n\n```html\n<b>코드 그대로</b>\n```\n\n![로컬 이미지](그림%20테스트.svg)\n\n<script>document.body.dataset.injected='yes';</script>\n";
        const string svg = "<svg xmlns='http://www.w3.org/2000/svg' width='240' height='80'><rect width='240' height='80' rx='12' fill='#007f73'/><text x='22' y='49' font-size='26' fill='white'>LitePad Preview</text></svg>";
        // The space in this file name matches the %20 in both fixtures' image references, and the
        // width of 240 is the value the later naturalWidth checks expect.
        File.WriteAllText(Path.Combine(folder, "그림 테스트.svg"), svg);
        File.WriteAllText(Path.Combine(folder, "sample.css"), "body { font-family: sans-serif; background: rgb(12,34,56); color: white; padding: 40px; } h1 {color:rgb(80,220,170)}");
        const string html = "<!doctype html><html lang='ko'><head><meta charset='utf-8'><link rel='stylesheet' href='sample.css'><title>HTML 테스트</title></head><body><h1>HTML 미리보기</h1><p id='script-state'>initial</p><script>document.getElementById('script-state').textContent='executed';</script><img src='그림%20테스트.svg' alt='로컬 이미지'></body></html>";
        string mdPath = Path.Combine(folder, "preview.md"), htmlPath = Path.Combine(folder, "page.html");
        File.WriteAllText(mdPath, markdown);
        File.WriteAllText(htmlPath, html);
        // Both MainForm sessions share this folder, which is how the second session sees the state
        // left by the first.
        string profile = Path.Combine(folder, "preview-profile");
        string? text;
        using (var app = new MainForm(profile, Array.Empty<string>(), false))
        {
            app.Show(host);
            await app.Ready;
            await app.OpenAsync(mdPath);
            Document md = app.Current!;
            check(md.Language == "markdown", "Markdown extension selects the Markdown syntax lexer");
            check(!md.Surface.BrowserCreated && md.Surface.Mode == DocumentViewMode.Source, "Opening Markdown does not start WebView2");
            await app.ShowDocumentViewAsync(DocumentViewMode.Split);
            check(md.Surface.LastError == null, "WebView2 Markdown render: " + md.Surface.LastError);
            text = await TextAsync(md.Surface, "document.querySelector('h1')?.textContent");
            check(text == "미리보기 테스트", "Markdown heading is rendered rather than shown as source");
            text = await TextAsync(md.Surface, "document.querySelector('strong')?.textContent");
            check(text == "굵은 글씨", "Markdown emphasis renders");
            text = await md.Surface.EvaluateAsync("document.querySelectorAll('table tbody tr').length");
            check(text == "1", "Markdown pipe table renders");
            text = await md.Surface.EvaluateAsync("document.querySelectorAll('input[type=checkbox]').length");
            check(text == "2", "Markdown task list renders");
            text = await TextAsync(md.Surface, "document.querySelector('pre code')?.textContent");
            check(text?.Contains("<b>코드 그대로</b>") == true, "Markdown fenced HTML remains literal code");
            text = await md.Surface.EvaluateAsync("document.querySelector('img').naturalWidth");
            check(text == "240", "Markdown relative image with Korean name and space resolves");
            // If the fixture's script tag had run, dataset.injected would read 'yes', so undefined
            // shows that it did not run.
            text = await md.Surface.EvaluateAsync("document.body.dataset.injected===undefined");
            check(text == "true", "Preview does not automatically execute document JavaScript");
            await md.Surface.CaptureAsync(Path.Combine(output, "markdown-preview.png"));
            SelfTests.Screenshot(app, Path.Combine(output, "markdown-split-preview.png"));

            // A preview is a rendering of the editor contents; no file is saved.
            md.Editor.SetText(markdown.Replace("미리보기 테스트", "저장 전 실시간 변경"));
            // RenderedRevision catching up with the document's Revision marks that the delayed
            // render of the edited text has finished.
            await UntilAsync(async () => md.Surface.RenderedRevision == md.Revision, "live preview update");
            text = await TextAsync(md.Surface, "document.querySelector('h1')?.textContent");
            check(text == "저장 전 실시간 변경", "Debounced preview reflects unsaved edits");
            check(File.ReadAllText(mdPath) == markdown, "Live preview never saves or changes the source file");
            await app.ShowDocumentViewAsync(DocumentViewMode.Preview);
            check(md.Surface.Mode == DocumentViewMode.Preview, "Full preview mode switches without changing source");
            await app.ShowDocumentViewAsync(DocumentViewMode.Source);
            // Over-limit snapshots are not rendered.
            md.Editor.SetText(new string('x', 4_194_305));
            await app.ShowDocumentViewAsync(DocumentViewMode.Preview);
            check(md.Surface.Mode == DocumentViewMode.Preview && md.Surface.RenderedRevision != md.Revision, "Large document preview is bounded without disabling source editing");
            // Puts back renderable, unsaved text and forces a render, so the tab holds a dirty
            // snapshot that the restart checks rely on.
            md.Editor.SetText(markdown.Replace("미리보기 테스트", "저장 전 실시간 변경"));
            await md.Surface.RefreshAsync(force: true);
            await app.ShowDocumentViewAsync(DocumentViewMode.Split);

            await app.OpenAsync(htmlPath);
            Document page = app.Current!;
            await app.ShowDocumentViewAsync(DocumentViewMode.Preview);
            check(page.Surface.LastError == null, "WebView2 HTML render: " + page.Surface.LastError);
            text = await TextAsync(page.Surface, "document.querySelector('h1')?.textContent");
            check(text == "HTML 미리보기", "HTML document body renders");
            text = await TextAsync(page.Surface, "getComputedStyle(document.body).backgroundColor");
            check(text == "rgb(12, 34, 56)", "HTML relative external stylesheet resolves");
            text = await page.Surface.EvaluateAsync("document.querySelector('img').naturalWidth");
            check(text == "240", "HTML relative image resolves");
            text = await TextAsync(page.Surface, "document.querySelector('#script-state').textContent");
            // "initial" shows that the page's inline script did not run on the first render.
            check(text == "initial", "HTML JavaScript starts disabled");
            // Turning scripts on re-renders the page in the background, so the next step polls
            // until the script has replaced the text with "executed".
            page.Surface.SetScriptsEnabled(true);
            await UntilAsync(async () => await TextAsync(page.Surface, "document.querySelector('#script-state')?.textContent") == "executed", "opt-in HTML script");
            check(true, "HTML JavaScript can be enabled per tab");

            // Only the stylesheet changes and the document text stays the same, so the new
            // background of rgb(34,56,78) can appear only if the forced refresh reloads assets.
            File.WriteAllText(Path.Combine(folder, "sample.css"), "body { background: rgb(34,56,78); color:white; padding:40px; }");
            await page.Surface.RefreshAsync(force: true);
            text = await TextAsync(page.Surface, "getComputedStyle(document.body).backgroundColor");
            check(text == "rgb(34, 56, 78)", "Explicit refresh reloads assets with unchanged document text");

            await page.Surface.CaptureAsync(Path.Combine(output, "html-preview.png"));
            // Ends the session with Markdown in Split and HTML in Preview, the two modes the
            // second session expects to find restored.
            await app.OpenAsync(mdPath);
            await app.ShowDocumentViewAsync(DocumentViewMode.Split);
            // Waiting for FormClosed lets the close finish before the form is disposed and a
            // second MainForm opens on the same profile.
            var closed = new TaskCompletionSource();
            app.FormClosed += (_, _) => closed.TrySetResult();
            app.Close();
            await closed.Task;
        }

        using (var app = new MainForm(profile, Array.Empty<string>(), false))
        {
            app.Show(host);
            await app.Ready;
            // First throws if a restored tab is missing, which aborts the run instead of reporting
            // the failure through check.
            Document md = app.Documents.First(d => d.Path == mdPath), h = app.Documents.First(d => d.Path == htmlPath);
            check(md.Surface.Mode == DocumentViewMode.Split && h.Surface.Mode == DocumentViewMode.Preview, "Restart restores each tab's source/preview/split mode");
            // The file on disk still holds the original heading, so the changed heading together
            // with Dirty shows the text came from the saved snapshot.
            check(md.Editor.AllText().Contains("저장 전 실시간 변경") && md.Dirty, "Preview mode restart preserves unsaved Markdown source");
            await UntilAsync(async () => md.Surface.RenderedRevision == md.Revision, "restored preview");
            text = await TextAsync(md.Surface, "document.querySelector('h1')?.textContent");
            check(text == "저장 전 실시간 변경", "Restored preview renders the recovered snapshot");

            // SVG documents render as images.
            await app.OpenAsync(Path.Combine(folder, "그림 테스트.svg"));
            await app.ShowDocumentViewAsync(DocumentViewMode.Preview);
            // The SVG preview is checked through an img element whose naturalWidth must match the
            // fixture's width of 240.
            text = await app.Current!.Surface.EvaluateAsync("document.querySelector('img').naturalWidth");
            check(text == "240", "SVG document preview renders as an image");
            var closed = new TaskCompletionSource();
            app.FormClosed += (_, _) => closed.TrySetResult();
            app.Close();
            await closed.Task;
        }
    }
}
