using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Drawing.Imaging;
using System.Collections.Generic;

namespace LitePad;

/// <summary>
/// <para>Shared image resources owned by the application. Consumers must not dispose these; <see cref="Dispose" /> releases them all.</para>
/// </summary>
internal sealed class UiImages : IDisposable
{
    /// <summary>
    /// Keyed by dirty state and size; each resized icon is kept until Dispose.
    /// </summary>
    private readonly Dictionary<(bool Dirty, int Size), Bitmap> tabIcons = new();
    public Bitmap SavedDocument { get; } = Load("tab-saved.png");
    public Bitmap UnsavedDocument { get; } = Load("tab-unsaved.png");
    public Bitmap RecordIdle { get; } = Circle(Color.FromArgb(169, 211, 245));
    public Bitmap RecordActive { get; } = Circle(Color.FromArgb(255, 179, 179));

    /// <summary>
    /// Resizes the saved or unsaved document icon to the requested size.
    /// The returned bitmap is cached until <see cref="Dispose" />.
    /// </summary>
    public Bitmap DocumentIcon(bool dirty, int size)
    {
        if (size < 8)
            throw new ArgumentOutOfRangeException(nameof(size));
        if (tabIcons.TryGetValue((dirty, size), out var existing))
            return existing;
        var source = dirty ? UnsavedDocument : SavedDocument;
        // A one-pixel transparent margin is left on every side, so the image spans size minus 2,
        // for example 14 by 14 inside a 16 by 16 icon.
        var destination = new Rectangle(1, 1, size - 2, size - 2);
        var image = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(image))
        using (var attrs = new ImageAttributes())
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.SetClip(destination);
            // Mirrored tiling stops bicubic sampling from blending in transparent pixels from
            // beyond the source edges.
            attrs.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(source, destination, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
        }
        tabIcons.Add((dirty, size), image);
        return image;
    }

    private static Bitmap Load(string name)
    {
        // Copy the image so the file is not kept open.
        using var file = Image.FromFile(Path.Combine(AppContext.BaseDirectory, "data", name));
        // Disposing the loaded image right after the copy releases the file.
        return new Bitmap(file);
    }

    private static Bitmap Circle(Color color)
    {
        // At 64 by 64 the circle leaves a 6-pixel transparent border on every side.
        var bitmap = new Bitmap(64, 64);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 6, 6, 52, 52);
        return bitmap;
    }

    public void Dispose()
    {
        foreach (var image in tabIcons.Values)
            image.Dispose();
        tabIcons.Clear();
        SavedDocument.Dispose();
        UnsavedDocument.Dispose();
        RecordIdle.Dispose();
        RecordActive.Dispose();
    }
}
