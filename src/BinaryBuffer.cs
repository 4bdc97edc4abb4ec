/*
 * Presents an editable view of a file without loading it: the content is a list of pieces, each a
 * range of the read-only source file or of an in-memory array, read in order. Replace builds a new
 * piece list and pushes the old one on the undo stack, so Undo and Redo swap whole lists and never
 * mutate them. Reading, writing to a new file and pattern search all walk a piece list through
 * ReadParts; WriteAsync and ScanAsync copy the list first and open their own stream, so they run
 * on a worker thread while edits continue. A table-driven single-byte encoding is also defined
 * here.
 */
using System.Text;

namespace LitePad;

/// <summary>
/// 원본 파일을 읽기 전용으로 유지하는 조각 표.
/// </summary>
internal sealed class BinaryBuffer : IDisposable
{
    /// <summary>
    /// A piece with null Data refers to Offset within the source file; otherwise Offset indexes
    /// into Data. Length counts bytes.
    /// </summary>
    internal record Piece(long Offset, long Length, byte[]? Data = null);
    private FileStream source;
    private List<Piece> pieces;
    /// <summary>
    /// Each entry is a complete earlier piece list; lists are replaced rather than edited, so an
    /// entry does not change after it is pushed.
    /// </summary>
    private readonly Stack<List<Piece>> undo = new();
    private readonly Stack<List<Piece>> redo = new();

    public string SourcePath { get; }
    /// <summary>
    /// Sums piece lengths on every call, so the cost grows with the number of pieces.
    /// </summary>
    public long Length => pieces.Sum(x => x.Length);
    /// <summary>
    /// False when the pieces still describe the source exactly: no pieces for an empty file, or one
    /// file piece from offset 0 spanning the file's current length. Any split or inserted data
    /// counts as modified regardless of byte content.
    /// </summary>
    public bool Modified => (pieces.Count != 0 || source.Length != 0) &&
        (pieces.Count != 1 || pieces[0].Data != null || pieces[0].Offset != 0 || pieces[0].Length != source.Length);

    public BinaryBuffer(string path)
    {
        SourcePath = path;
        source = OpenFile();
        // An empty file starts with no pieces rather than one zero-length piece, which keeps
        // Modified false for it.
        pieces = source.Length == 0
            ? []
            : [new(0, source.Length)];
    }

    /// <summary>
    /// FileShare.Delete lets others delete or rename the file while this handle is held.
    /// </summary>
    private FileStream OpenFile() => new(SourcePath, FileMode.Open, FileAccess.Read,
        FileShare.Read | FileShare.Delete);

    /// <summary>원본 파일 핸들을 해제한다.</summary>
    public void Release() => source.Dispose();

    /// <summary>
    /// Pieces keep their file offsets, so reads after reopening take bytes from whatever the file
    /// now holds at those offsets.
    /// </summary>
    public void Reopen()
    {
        source.Dispose();
        source = OpenFile();
    }

    public byte Read(long offset)
    {
        Span<byte> one = stackalloc byte[1];
        Read(offset, one);
        return one[0];
    }

    /// <summary>요청한 범위만 읽으므로 큰 파일도 메모리를 요구하지 않는다.</summary>
    public int Read(long offset, Span<byte> destination) => ReadParts(pieces, source, offset, destination);

    /// <summary>
    /// Copies bytes from logical offset into destination by walking parts in order and tracking
    /// each part's logical start; returns fewer bytes when the range runs past the end. Example:
    /// parts (file 0,10) and (data 0,3), offset 8, four bytes: the first yields file bytes 8 and 9,
    /// the second starts at 10 so partOffset is 0 and it yields Data[0..2], giving 4.
    /// </summary>
    internal static int ReadParts(IReadOnlyList<Piece> parts, FileStream file, long offset,
        Span<byte> destination)
    {
        long start = 0;
        int copied = 0;
        foreach (Piece part in parts)
        {
            long end = start + part.Length;
            if (offset >= end)
            {
                start = end;
                continue;
            }
            // Zero for every part after the first one touched, because offset has been advanced to
            // that part's start.
            long partOffset = Math.Max(0, offset - start);
            int count = (int)Math.Min(destination.Length - copied, part.Length - partOffset);
            if (count <= 0) break;
            Span<byte> target = destination.Slice(copied, count);
            if (part.Data != null)
                part.Data.AsSpan(checked((int)(part.Offset + partOffset)), count).CopyTo(target);
            else
                for (int filled = 0; filled < count;)
                {
                    // RandomAccess.Read may return fewer bytes than asked, so it loops; a zero
                    // read means the file is shorter than the piece expects.
                    int got = RandomAccess.Read(file.SafeFileHandle,
                        target[filled..], part.Offset + partOffset + filled);
                    if (got == 0) throw new EndOfStreamException("원본 바이너리 파일이 변경되었습니다.");
                    filled += got;
                }
            copied += count;
            offset += count;
            start = end;
            if (copied == destination.Length) break;
        }
        return copied;
    }

    /// <summary>
    /// Removes remove bytes at offset and puts insert in their place as one undoable step. Example:
    /// pieces [(file 0,100)] with Replace(10, 5, two bytes) become (file 0,10), (data 0,2), (file
    /// 15,85).
    /// </summary>
    public void Replace(long offset, long remove, byte[] insert)
    {
        if (offset < 0 || remove < 0 || offset + remove > Length)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (remove == 0 && insert.Length == 0) return;
        // An equal-length replacement of at most 1 MiB that leaves the bytes unchanged returns
        // early, adding no undo step and leaving the pieces as they were.
        if (remove == insert.Length && remove <= 1048576)
        {
            var old = new byte[(int)remove];
            Read(offset, old);
            if (old.SequenceEqual(insert)) return;
        }
        var next = new List<Piece>();
        long cursor = 0, removeEnd = offset + remove;
        bool inserted = false;
        foreach (Piece p in pieces)
        {
            long end = cursor + p.Length;
            // Pieces ending at or before offset are kept whole, so one ending exactly at offset is
            // not split.
            if (end <= offset) { next.Add(p); cursor = end; continue; }
            // The first piece starting at or after the removed range gets the insert in front of
            // it; with remove 0 this places the new bytes between two pieces.
            if (cursor >= removeEnd)
            {
                if (!inserted)
                {
                    // The insert is copied, so later changes to the caller's array do not alter
                    // the buffer.
                    if (insert.Length != 0) next.Add(new(0, insert.Length, insert.ToArray()));
                    inserted = true;
                }
                next.Add(p);
                cursor = end;
                continue;
            }
            // A piece overlapping the range keeps its head before offset and, below, its tail
            // after removeEnd, shifting Offset by how far removeEnd lies into the piece.
            if (cursor < offset) next.Add(p with { Length = offset - cursor });
            if (!inserted)
            {
                if (insert.Length != 0) next.Add(new(0, insert.Length, insert.ToArray()));
                inserted = true;
            }
            if (end > removeEnd)
                next.Add(p with { Offset = p.Offset + (removeEnd - cursor), Length = end - removeEnd });
            cursor = end;
        }
        // Reached when offset equals the total length, so every piece was kept and the insert is
        // appended.
        if (!inserted && insert.Length != 0) next.Add(new(0, insert.Length, insert.ToArray()));
        // 같은 버퍼의 인접한 조각은 합친다.
        var merged = new List<Piece>();
        foreach (Piece p in next.Where(p => p.Length != 0))
        {
            // Data is compared by reference: contiguous file pieces (both null) merge, while bytes
            // from separate inserts live in separate arrays and stay apart.
            if (merged.Count > 0 && merged[^1].Data == p.Data &&
                    merged[^1].Offset + merged[^1].Length == p.Offset)
                merged[^1] = merged[^1] with { Length = merged[^1].Length + p.Length };
            else
                merged.Add(p);
        }
        // A new edit discards the redo history.
        undo.Push(pieces);
        redo.Clear();
        pieces = merged;
    }

    /// <summary>
    /// Undo and Redo exchange the current list with the top of the other stack; each returns false
    /// when that stack is empty.
    /// </summary>
    public bool Undo()
    {
        if (!undo.TryPop(out var p)) return false;
        redo.Push(pieces);
        pieces = p;
        return true;
    }

    public bool Redo()
    {
        if (!redo.TryPop(out var p)) return false;
        undo.Push(pieces);
        pieces = p;
        return true;
    }

    /// <summary>
    /// Tells whether the byte at offset comes from inserted data; offsets at or past the end report
    /// false.
    /// </summary>
    public bool IsEdited(long offset)
    {
        long cursor = 0;
        foreach (Piece p in pieces)
        {
            if (offset < cursor + p.Length) return p.Data != null;
            cursor += p.Length;
        }
        return false;
    }
    /// <summary>조각 표를 스냅샷한 뒤 새 파일에 쓴다.</summary>
    public async Task WriteAsync(string path)
    {
        // The list and path are copied before Task.Run, so later edits do not affect what is
        // written; the worker also opens its own input stream instead of the held handle.
        Piece[] parts = pieces.ToArray();
        string source = SourcePath;
        await Task.Run(() =>
        {
            // CreateNew: 이미 있는 파일은 덮어쓰지 않는다.
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1048576, FileOptions.SequentialScan);
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1048576);
            var buffer = new byte[1048576];
            long length = parts.Sum(x => x.Length), offset = 0;
            // Works in 1 MiB chunks; ReadParts fills each chunk from as many pieces as it spans.
            while (offset < length)
            {
                int read = ReadParts(parts, input, offset,
                    buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset)));
                output.Write(buffer, 0, read);
                offset += read;
            }
            // Flush(true) also asks the OS to commit the data to disk before the task completes.
            output.Flush(true);
        });
    }

    /// <summary>
    /// Returns the logical offset of the first match lying wholly between start and limit, or -1.
    /// </summary>
    public async Task<long> FindAsync(byte[] pattern, long start, long limit, CancellationToken ct = default)
        => await ScanAsync(pattern, start, limit, false, ct);

    /// <summary>
    /// Matches do not overlap: the state resets after each one, so "aa" in "aaa" counts once.
    /// </summary>
    public async Task<long> CountAsync(byte[] pattern, CancellationToken ct = default)
        => await ScanAsync(pattern, 0, Length, true, ct);

    private async Task<long> ScanAsync(byte[] pattern, long start, long limit,
        bool countMatches, CancellationToken ct)
    {
        Piece[] parts = pieces.ToArray();
        string path = SourcePath;
        return await Task.Run(() =>
        {
            // An empty pattern yields zero matches or not found.
            if (pattern.Length == 0) return countMatches ? 0L : -1L;
            // prefix[i] is the length of the longest proper prefix of pattern[0..i] that is also
            // its suffix; for "abab" it is 0,0,1,2. On a mismatch the scan falls back to that
            // length instead of rereading bytes (Knuth–Morris–Pratt).
            int[] prefix = new int[pattern.Length];
            for (int size = 1, prefixLength = 0; size < pattern.Length;)
                if (pattern[size] == pattern[prefixLength]) prefix[size++] = ++prefixLength;
                else if (prefixLength > 0) prefixLength = prefix[prefixLength - 1];
                else size++;
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1048576, FileOptions.SequentialScan);
            // limit is capped at the content length and start clamped into range, so out-of-range
            // arguments give -1 or 0 instead of throwing.
            long end = Math.Min(limit, parts.Sum(x => x.Length)), count = 0;
            var buffer = new byte[1048576];
            // matched persists across chunk reads, so a match straddling a 1 MiB boundary is still
            // found.
            int matched = 0;
            for (long offset = Math.Clamp(start, 0, end); offset < end;)
            {
                ct.ThrowIfCancellationRequested();
                int read = ReadParts(parts, file, offset,
                    buffer.AsSpan(0, (int)Math.Min(buffer.Length, end - offset)));
                for (int i = 0; i < read; i++)
                {
                    // Besides once per chunk, cancellation is checked every 16384 bytes inside it.
                    if ((i & 0x3fff) == 0) ct.ThrowIfCancellationRequested();
                    byte b = buffer[i];
                    while (matched > 0 && b != pattern[matched]) matched = prefix[matched - 1];
                    if (b == pattern[matched]) matched++;
                    if (matched == pattern.Length)
                    {
                        // offset is still the position of the byte that completed the match, so
                        // subtracting length minus one gives its start.
                        if (!countMatches) return offset - pattern.Length + 1;
                        count++;
                        matched = 0;
                    }
                    offset++;
                }
            }
            return countMatches ? count : -1;
        }, ct);
    }

    public void Dispose() => source.Dispose();
}
/// <summary>ISO-8859-14(Latin-8) 인코딩.</summary>
internal sealed class CelticEncoding : Encoding
{
    private static readonly char[] forward = Build();
    private static readonly Dictionary<char, byte> reverse = forward.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => (byte)x.i);
    private static char[] Build()
    {
        var table = new char[256];
        // Only lines starting with 0x are used; their first two whitespace-separated fields are
        // parsed as hexadecimal byte and character codes. Bytes with no line stay as char zero.
        foreach (string line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "data", "iso8859-14.txt")))
            if (line.StartsWith("0x", StringComparison.Ordinal))
            {
                string[] p = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                table[System.Convert.ToInt32(p[0], 16)] = (char)System.Convert.ToInt32(p[1], 16);
            }
        return table;
    }
    public CelticEncoding() : base(28604, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback) { }
    public override string WebName => "iso-8859-14";
    /// <summary>
    /// One char per byte, so counts equal input counts; a character missing from the table throws
    /// instead of being replaced, matching the exception fallbacks given to the base constructor.
    /// </summary>
    public override int GetByteCount(char[] chars, int index, int count)
    {
        for (int i = index; i < index + count; i++)
            if (!reverse.ContainsKey(chars[i])) throw new EncoderFallbackException("ISO-8859-14로 표현할 수 없는 문자입니다.");
        return count;
    }
    public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
    {
        for (int i = 0; i < charCount; i++)
            if (!reverse.TryGetValue(chars[charIndex + i], out var value))
                throw new EncoderFallbackException("ISO-8859-14로 표현할 수 없는 문자입니다.");
            else bytes[byteIndex + i] = value;
        return charCount;
    }
    public override int GetCharCount(byte[] bytes, int index, int count) => count;
    /// <summary>
    /// Decoding cannot fail, since every byte indexes the 256-entry table.
    /// </summary>
    public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
    {
        for (int i = 0; i < byteCount; i++) chars[charIndex + i] = forward[bytes[byteIndex + i]];
        return byteCount;
    }
    public override int GetMaxByteCount(int charCount) => charCount;
    public override int GetMaxCharCount(int byteCount) => byteCount;
}
