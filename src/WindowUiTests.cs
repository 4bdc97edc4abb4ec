namespace LitePad;

/// <summary>
/// The main window's placement saved on close and restored by a new window on the same profile. Mono reports a
/// shown window's maximized or minimized state only through a window manager (and misreads it on 64-bit X11),
/// so those states are checked where Mono keeps them: when the window opens, and on a window not yet shown.
/// </summary>
internal static class WindowUiTests
{
    public static async Task RunAsync(Form host, string folder, string output, Action<bool, string> check)
    {
        string profile = Path.Combine(folder, "window-profile");
        var bounds = new Rectangle(60, 40, 900, 600);
        FormWindowState opened = default;
        async Task<MainForm> OpenAsync()
        {
            var app = new MainForm(profile, []);
            app.Shown += (_, _) => opened = app.WindowState;
            app.Show(host);
            await app.Ready;
            await Task.Delay(150);
            return app;
        }

        using (var app = await OpenAsync())
        {
            app.Bounds = bounds;
            await Task.Delay(150);
            await AutoIndentTests.CloseAsync(app);
        }
        using (var app = await OpenAsync())
        {
            check(opened == FormWindowState.Normal && app.Bounds == bounds, $"Window bounds come back on the same profile ({app.Bounds})");
            await AutoIndentTests.CloseAsync(app);
        }

        using (var closing = new Form { StartPosition = FormStartPosition.Manual, Bounds = bounds, WindowState = FormWindowState.Minimized })
        {
            var placement = WindowPlacementStore.Capture(closing, FormWindowState.Maximized);
            check(placement == new WindowPlacement(60, 40, 900, 600, true), $"A window closed minimized is saved maximized over its normal bounds ({placement})");
            new WindowPlacementStore(profile).Save(placement);
        }
        using (var app = await OpenAsync())
        {
            check(opened == FormWindowState.Maximized && app.RestoreBounds == bounds, $"A maximized window comes back maximized over its normal bounds ({opened}, {app.RestoreBounds})");
            await AutoIndentTests.CloseAsync(app);
        }
    }
}
