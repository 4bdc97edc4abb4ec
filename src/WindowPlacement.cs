namespace LitePad;

/// <summary>
/// <para>Saved window position, size and maximized state, with a format version.</para>
/// </summary>
internal sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized, int Version = 1);

/// <summary>
/// Keeps the main window's placement as window.json in the profile folder.
/// </summary>
internal sealed class WindowPlacementStore(string profile)
{
    private readonly string path = Path.Combine(profile, "window.json");

    public void Restore(Form form)
    {
        WindowPlacement? saved;
        try { saved = System.Text.Json.JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return; }
        if (saved is not { Version: 1 }) return;
        var bounds = new Rectangle(saved.X, saved.Y, saved.Width, saved.Height);
        // Bounds from a monitor that is no longer attached are dropped, so the window never opens off screen.
        if (Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds)))
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
        }
        if (saved.Maximized) form.WindowState = FormWindowState.Maximized;
    }

    public void Save(WindowPlacement placement)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(placement));
    }

    /// <summary>
    /// A maximized or minimized window reports its normal bounds through RestoreBounds; a window closed while
    /// minimized comes back in the last state it was visible in.
    /// </summary>
    public static WindowPlacement Capture(Form form, FormWindowState lastVisible)
    {
        var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
        var maximized = form.WindowState == FormWindowState.Maximized
            || form.WindowState == FormWindowState.Minimized && lastVisible == FormWindowState.Maximized;
        return new(bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized);
    }
}
