using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LitePad;

internal enum PreviewKind { None, Markdown, Html, Svg }

internal enum DocumentViewMode { Source, Preview, Split }

/// <summary>
/// A text tab's content: the editor, its rendered preview, or both side by side. The browser is created
/// only when a preview is first shown, so plain editing never starts WebView2.
/// </summary>
internal sealed class DocumentSurface : Control
{
    const int Copy = 2178, SelectAll = 2013;
    readonly Document document;
    readonly string dataFolder;
    readonly SplitContainer split = new() { Dock = DockStyle.Fill, Panel2Collapsed = true };
    readonly Label notice = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, Visible = false };
    readonly System.Windows.Forms.Timer debounce = new() { Interval = 300 };
    // Renders run one at a time, so a navigation's completion is never taken for another's.
    readonly SemaphoreSlim rendering = new(1, 1);
    WebView2? browser;
    Task? creating;
    TaskCompletionSource<bool>? navigation;
    string? host, folder, renderedContext;
    int hosts;
    bool scripts;

    public DocumentSurface(Document d, string storeDirectory)
    {
        document = d;
        dataFolder = Path.Combine(storeDirectory, "WebView2");
        Dock = DockStyle.Fill;
        d.Editor.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(d.Editor);
        split.Panel2.Controls.Add(notice);
        Controls.Add(split);
        // While loading, MainForm asks for a refresh once the text is complete.
        debounce.Tick += (_, _) => { debounce.Stop(); if (!document.Loading) _ = RefreshAsync(false); };
        d.Editor.Changed += RequestRefresh;
    }

    public DocumentViewMode Mode { get; private set; }
    public bool CanPreview => Kind != PreviewKind.None;
    public bool PreviewHasFocus => Mode != DocumentViewMode.Source && browser?.ContainsFocus == true;
    public bool BrowserCreated => browser != null;
    public string? LastError { get; private set; }
    public long RenderedRevision { get; private set; } = -1;
    public event Action<string>? LocalLinkClicked;

    PreviewKind Kind => PreviewRenderer.Kind(document.Path ?? document.Name, document.Language);
    string Context => Kind + "|" + document.Path;

    public async Task SetModeAsync(DocumentViewMode mode)
    {
        if (!CanPreview) mode = DocumentViewMode.Source;
        Mode = mode;
        split.Panel1Collapsed = split.Panel2Collapsed = false;
        if (mode == DocumentViewMode.Source) { split.Panel2Collapsed = true; return; }
        if (mode == DocumentViewMode.Preview) split.Panel1Collapsed = true;
        else if (split.Width > 100) split.SplitterDistance = split.Width / 2;
        try { await (creating ??= CreateBrowserAsync()); }
        catch (Exception ex) { creating = null; LastError = ex.Message; Notice("미리보기를 시작하지 못했습니다.\n" + ex.Message); return; }
        await RefreshAsync(false);
    }

    async Task CreateBrowserAsync()
    {
        var web = new WebView2 { Dock = DockStyle.Fill };
        split.Panel2.Controls.Add(web);
        try { await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, dataFolder)); }
        catch { split.Panel2.Controls.Remove(web); web.Dispose(); throw; }
        web.CoreWebView2.Settings.IsScriptEnabled = scripts;
        web.CoreWebView2.NavigationStarting += OnNavigationStarting;
        web.CoreWebView2.NavigationCompleted += (_, e) => navigation?.TrySetResult(e.IsSuccess);
        browser = web;
    }

    public async Task RefreshAsync(bool force)
    {
        if (Mode == DocumentViewMode.Source || browser?.CoreWebView2 is not { } core) return;
        await rendering.WaitAsync();
        try
        {
            PreviewKind kind = Kind;
            long revision = document.Revision;
            string context = Context;
            if (kind == PreviewKind.None) return;
            if (document.Editor.Length > PreviewRenderer.MaximumBytes)
            {
                Notice($"문서가 {PreviewRenderer.MaximumBytes >> 20} MiB보다 커서 미리보기를 표시하지 않습니다.\n원문 편집은 그대로 할 수 있습니다.");
                return;
            }
            if (!force && revision == RenderedRevision && context == renderedContext) return;
            string? directory = document.Path is { } path ? Path.GetDirectoryName(Path.GetFullPath(path)) : null;
            if (force || directory != folder)
            {
                if (host != null) core.ClearVirtualHostNameToFolderMapping(host);
                // A fresh host name makes the browser fetch images and stylesheets again instead of
                // reusing what it cached under the old one.
                host = directory == null ? null : $"doc{++hosts}.litepad.invalid";
                folder = directory;
                if (host != null) core.SetVirtualHostNameToFolderMapping(host, directory, CoreWebView2HostResourceAccessKind.Allow);
            }
            string page = PreviewRenderer.Render(document.Editor.AllText(), kind, document.Name);
            // A page given as a string has no address, so relative links and images would resolve
            // against nothing without a base pointing at the document's folder.
            if (host != null) page = InsertBase(page, $"<base href=\"https://{host}/\">");
            navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.NavigateToString(page);
            if (!await navigation.Task) throw new InvalidOperationException("미리보기 페이지를 불러오지 못했습니다.");
            RenderedRevision = revision;
            renderedContext = context;
            LastError = null;
            Notice(null);
        }
        catch (Exception ex) { LastError = ex.Message; Notice("미리보기 오류: " + ex.Message); }
        finally { rendering.Release(); }
    }

    static string InsertBase(string page, string tag)
    {
        var at = Regex.Match(page, @"<head\b[^>]*>", RegexOptions.IgnoreCase);
        if (!at.Success) at = Regex.Match(page, @"^\s*(<!doctype[^>]*>\s*)?(<html\b[^>]*>)?", RegexOptions.IgnoreCase);
        return page.Insert(at.Index + at.Length, tag);
    }

    void Notice(string? text)
    {
        notice.Text = text ?? "";
        notice.Visible = text != null;
        if (browser != null) browser.Visible = text == null;
    }

    // Local links open as tabs instead of replacing the preview; the page's own navigation (about:blank
    // or data:) is neither a file nor the document folder's host, so it goes through.
    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        string? path = uri.IsFile ? uri.LocalPath
            : host != null && uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
                ? Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'))) : null;
        if (path == null) return;
        e.Cancel = true;
        // Raised after the browser's event returns, since opening a tab must not run inside it.
        BeginInvoke(new Action(() => LocalLinkClicked?.Invoke(path)));
    }

    public void RequestRefresh()
    {
        if (Mode == DocumentViewMode.Source || browser == null) return;
        debounce.Stop();
        debounce.Start();
    }

    public void UpdateContext()
    {
        if (Mode == DocumentViewMode.Source) return;
        if (!CanPreview) _ = SetModeAsync(DocumentViewMode.Source);
        else if (renderedContext != null && renderedContext != Context) RequestRefresh();
    }

    public async Task EditAsync(int message)
    {
        if (message == Copy && JsonSerializer.Deserialize<string>(await EvaluateAsync("getSelection().toString()")) is { Length: > 0 } text) Clipboard.SetText(text);
        else if (message == SelectAll) await EvaluateAsync("getSelection().selectAllChildren(document.body)");
    }

    public Task<string> EvaluateAsync(string script) =>
        browser?.CoreWebView2?.ExecuteScriptAsync(script) ?? throw new InvalidOperationException("미리보기가 열려 있지 않습니다.");

    public async Task CaptureAsync(string path)
    {
        var core = browser?.CoreWebView2 ?? throw new InvalidOperationException("미리보기가 열려 있지 않습니다.");
        using var stream = File.Create(path);
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
    }

    public void SetScriptsEnabled(bool enabled)
    {
        scripts = enabled;
        if (browser?.CoreWebView2 is not { } core) return;
        core.Settings.IsScriptEnabled = enabled;
        // The setting applies from the next navigation on, so the page is loaded again.
        _ = RefreshAsync(true);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) debounce.Dispose();
        base.Dispose(disposing);
    }
}
