using System.Diagnostics;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LitePad.Tests;

/// <summary>
/// Runs test bodies on one STA thread inside a Windows Forms message loop that lives as long as the test
/// run, and drives MainForm the way a user would: its menus, and the modal dialogs it opens.
/// </summary>
static class Ui
{
    static readonly Lazy<Form> host = new(() =>
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var shown = new ManualResetEventSlim();
        Form form = null;
        var thread = new Thread(() =>
        {
            form = new Form { ShowInTaskbar = false, Text = "LitePad tests" };
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.Wait();
        return form;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        host.Value.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        if (Task.WaitAny([done.Task], TimeSpan.FromMinutes(5)) < 0) throw new TimeoutException("The Windows Forms test did not finish.");
        done.Task.GetAwaiter().GetResult();
    }

    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "litepad-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static async Task<MainForm> StartAsync(string? profile = null, params string[] files)
    {
        var app = new MainForm(profile ?? Folder(), files);
        app.Show();
        await app.Ready;
        return app;
    }

    public static async Task CloseAsync(MainForm app)
    {
        await AutoIndentTests.CloseAsync(app);
        app.Dispose();
    }

    /// <summary>Clicks the menu item found by its path of texts (a prefix is enough for the top level).</summary>
    public static void Click(MainForm app, params string[] path)
    {
        var items = app.MainMenuStrip!.Items;
        ToolStripMenuItem item = items.OfType<ToolStripMenuItem>().Single(x => x.Text!.StartsWith(path[0]));
        foreach (var text in path.Skip(1)) item = item.DropDownItems.OfType<ToolStripMenuItem>().Single(x => x.Text == text);
        item.PerformClick();
    }

    /// <summary>Acts on the next modal dialog of type T once it is shown (the dialog runs its own loop).</summary>
    public static void Answer<T>(Action<T> act, Func<T, bool>? which = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x.Modal && (which?.Invoke(x) ?? true)) is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    public static void Answer(DialogResult result, Action<string>? text = null) => Answer<MessageDialog>(dialog =>
    {
        text?.Invoke(string.Join("\n", Descendants(dialog).OfType<Label>().Select(x => x.Text)));
        Descendants(dialog).OfType<Button>().Single(x => x.DialogResult == result).PerformClick();
    });

    public static Button Button(Control root, string text) => Descendants(root).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == text);

    public static IEnumerable<Control> Descendants(Control root) => DialogUiTests.Descendants(root);

    public static async Task Until(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException(what);
            await Task.Delay(50);
        }
    }
}
