// Part of the Scintilla stand-in (see ScintillaControl.cs).
namespace Scintilla;

/// <summary>Gap buffer: the free space follows the last edit, so runs of nearby edits move little.</summary>
internal sealed class Gap<T>
{
    T[] items;
    int gapStart, gapLength;

    public Gap(int capacity = 16) { items = new T[Math.Max(16, capacity)]; gapLength = items.Length; }
    public int Count => items.Length - gapLength;

    public T this[int i]
    {
        get => items[i < gapStart ? i : i + gapLength];
        set => items[i < gapStart ? i : i + gapLength] = value;
    }

    void MoveGap(int at)
    {
        if (at < gapStart) Array.Copy(items, at, items, at + gapLength, gapStart - at);
        else if (at > gapStart) Array.Copy(items, gapStart + gapLength, items, gapStart, at - gapStart);
        gapStart = at;
    }

    void Reserve(int n)
    {
        if (gapLength >= n) return;
        MoveGap(Count);
        // Sizes are ints here, so the buffer cannot grow past about int.MaxValue elements and
        // throws instead. Scintilla's own buffers use pointer-sized positions in 64-bit builds and
        // can hold larger documents.
        long size = Math.Min(int.MaxValue - 64L, Math.Max((long)items.Length * 2, (long)Count + n + 1024));
        if (size < Count + (long)n) throw new OutOfMemoryException("문서가 너무 큽니다.");
        var grown = new T[size];
        Array.Copy(items, grown, gapStart);
        gapLength = (int)size - gapStart;
        items = grown;
    }

    public void Insert(int at, T[] source, int offset, int n)
    {
        if (n <= 0) return;
        Reserve(n); MoveGap(at);
        Array.Copy(source, offset, items, gapStart, n);
        gapStart += n; gapLength -= n;
    }

    public void Insert(int at, T value, int n)
    {
        if (n <= 0) return;
        Reserve(n); MoveGap(at);
        for (int i = 0; i < n; i++) items[gapStart + i] = value;
        gapStart += n; gapLength -= n;
    }

    public void Delete(int at, int n)
    {
        if (n <= 0) return;
        MoveGap(at);
        // Clearing lets the collector take references held by deleted slots.
        if (default(T) is null) Array.Clear(items, gapStart + gapLength, n);
        gapLength += n;
    }

    /// <summary>Calls <paramref name="part"/> with the one or two array pieces that hold [at, at + n).</summary>
    public void Pieces(int at, int n, Action<T[], int, int, int> part)
    {
        int before = Math.Max(0, Math.Min(n, gapStart - at));
        if (before > 0) part(items, at, before, 0);
        if (n > before) part(items, at + before + gapLength, n - before, before);
    }

    public void CopyTo(int at, T[] target, int offset, int n)
        => Pieces(at, n, (a, i, count, done) => Array.Copy(a, i, target, offset + done, count));

    public void Write(int at, T[] source, int offset, int n)
        => Pieces(at, n, (a, i, count, done) => Array.Copy(source, offset + done, a, i, count));
}
