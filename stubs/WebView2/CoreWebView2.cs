// Stand-in for the WebView2 SDK/runtime (Microsoft.Web.WebView2.Core): a plain browser core that keeps the page, shows its text and links, and has no script engine.
using System.Drawing.Imaging;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public enum CoreWebView2CapturePreviewImageFormat { Png }

public class CoreWebView2Settings
{
    public bool IsScriptEnabled { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public class CoreWebView2Environment
{
    /// <summary>
    /// The browser folder argument is ignored in this stub; WebView2 uses it to choose the runtime.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2
{
    static readonly HashSet<string> Blocks = [.. "p div h1 h2 h3 h4 h5 h6 ul ol li dl dt dd table tr pre blockquote hr br main section article header footer figure".Split(' ')];
    readonly WinForms.WebView2 view;
    readonly Dictionary<string, string> hosts = new(StringComparer.OrdinalIgnoreCase);
    string page = "";
    Uri address = new("about:blank");

    internal CoreWebView2(WinForms.WebView2 view) => this.view = view;

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>
    /// The access kind is ignored in this stub, so Deny and DenyCors map the folder just as Allow
    /// does; WebView2 uses it to limit which pages may reach the host.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => hosts[hostName] = folderPath;
    public void ClearVirtualHostNameToFolderMapping(string hostName) => hosts.Remove(hostName);
    public void NavigateToString(string htmlContent) => Navigate(new Uri("about:blank"), htmlContent);

    /// <summary>
    /// Always fails in this stub; WebView2 runs the script and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        Task.FromException<string>(new NotSupportedException("WebView2 stand-in: there is no script engine, so this script cannot run: " + javaScript));

    /// <summary>
    /// The format argument is ignored and the control's own painting is saved as PNG; WebView2
    /// captures the rendered page in the requested format.
    /// </summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        using var bitmap = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height));
        view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        bitmap.Save(imageStream, ImageFormat.Png);
        return Task.CompletedTask;
    }

    // A link resolves against the page's <base href>, else the page's address, as a browser does; a relative
    // link on an about:blank page has nothing to resolve against and goes nowhere.
    internal void Follow(string href)
    {
        if (href.StartsWith("#")) return;
        var tag = Regex.Match(page, @"<base\b([^>]*)>", RegexOptions.IgnoreCase);
        var start = tag.Success && Attribute(tag.Groups[1].Value, "href") is { } b && Uri.TryCreate(address, b, out var based) ? based : address;
        if (start.Scheme is "http" or "https" or "file" ? Uri.TryCreate(start, href, out var target)
            : Regex.IsMatch(href, "^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase) && Uri.TryCreate(href, UriKind.Absolute, out target))
            Navigate(target, null);
    }

    void Navigate(Uri uri, string? html)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
        NavigationStarting?.Invoke(this, starting);
        string? file = uri.IsFile ? uri.LocalPath
            : hosts.TryGetValue(uri.Host, out var folder) ? Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')) : null;
        bool success = !starting.Cancel && (html != null || File.Exists(file));
        if (success)
        {
            page = html ?? File.ReadAllText(file);
            address = uri;
            view.Show(Runs(page));
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
    }

    // The visible text in order, split where links start and end; head, scripts, styles and declarations are not shown.
    static List<(string, string?)> Runs(string html)
    {
        var runs = new List<(string, string?)>();
        var text = new StringBuilder();
        string? href = null;
        bool pre = false;
        int breaks = 2;
        char last = '\n';
        void Add(string s) { foreach (char c in s) { breaks = c == '\n' ? breaks + 1 : 0; last = c; } text.Append(s); }
        void Flush() { if (text.Length > 0) runs.Add((text.ToString(), href)); text.Clear(); }
        html = Regex.Replace(html, @"<!--.*?-->|<[!?][^>]*>|<(head|script|style|template)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        foreach (Match m in Regex.Matches(html, @"<(/?)([a-zA-Z][\w-]*)([^>]*)>|[^<]+|<"))
        {
            string tag = m.Groups[2].Value.ToLowerInvariant();
            bool close = m.Groups[1].Length > 0;
            if (tag == "")
            {
                string s = WebUtility.HtmlDecode(m.Value);
                if (!pre) { s = Regex.Replace(s, @"\s+", " "); if (last is '\n' or ' ') s = s.TrimStart(); }
                Add(s);
            }
            else if (tag == "a") { Flush(); href = close ? null : Attribute(m.Groups[3].Value, "href"); }
            else if (tag == "img" && Attribute(m.Groups[3].Value, "alt") is { Length: > 0 } alt) Add("[" + alt + "]");
            else if (Blocks.Contains(tag))
            {
                if (tag == "pre") pre = !close;
                for (int need = tag is "br" ? breaks + 1 : tag is "li" or "tr" or "dt" or "dd" ? 1 : 2; breaks < need;) Add("\n");
            }
        }
        Flush();
        return runs;
    }

    static string? Attribute(string attributes, string name)
    {
        var m = Regex.Match(attributes, $@"\b{name}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value) : null;
    }
}
