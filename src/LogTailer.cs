/*
 * Follows a growing text file. CreateAsync checks that the file still matches an earlier snapshot,
 * takes its length as the read position, and keeps up to 64 bytes from its start and end as
 * fingerprints. Each PollAsync reopens the file and decodes at most BlockSize bytes past the
 * position. It uses a decoder kept across polls, so a character split between reads comes out
 * whole. A file that vanished, changed identity, shrank or no longer matches its fingerprints is
 * reread from the start with Reset set; RetryFromStart forces this on the next poll.
 */
using System.Text;

namespace LitePad;

internal sealed record TailUpdate(string Text, bool Reset, bool Missing, FileState State, long Offset);

internal sealed class LogTailer
{
    private readonly string path;
    private readonly Encoding encoding;
    private Decoder decoder;
    private byte[] prefix = [];
    private byte[] tail = [];
    private FileState state;
    private long offset;
    private long pendingBytes;
    private bool missing;
    public const int BlockSize = 262144;
    public long Offset => offset;
    public bool HasPendingInput => pendingBytes > 0;
    public void RetryFromStart() => missing = true;

    private LogTailer(string path, Encoding encoding)
    {
        this.path = path;
        this.encoding = encoding;
        decoder = encoding.GetDecoder();
    }
    public static async Task<LogTailer> CreateAsync(string path, Encoding encoding, FileState expected)
    {
        var monitor = new LogTailer(path, encoding);
        using var file = FileState.Open(path);
        monitor.state = FileState.Read(file);
        if (monitor.state != expected) throw new IOException("파일이 변경되었습니다. 다시 불러온 후 모니터링을 시작하세요.");
        monitor.offset = expected.Length;
        monitor.prefix = await SampleAsync(file, 0, (int)Math.Min(64, expected.Length));
        monitor.tail = await SampleAsync(file, Math.Max(0, expected.Length - 64), (int)Math.Min(64, expected.Length));
        // For these code pages the decoder is fed all existing bytes from position 0, and the
        // characters are discarded. This leaves the decoder's carried state matching the end of
        // the file before tailing begins.
        if (encoding.CodePage is >= 50220 and <= 50229 or 52936 or 65000)
        {
            file.Position = 0;
            var bytes = new byte[BlockSize];
            var chars = new char[encoding.GetMaxCharCount(bytes.Length)];
            for (long left = expected.Length; left > 0;)
            {
                int count = await file.ReadAsync(bytes.AsMemory(0, (int)Math.Min(bytes.Length, left)));
                if (count == 0) throw new IOException("모니터링 시작 중 파일이 변경되었습니다.");
                monitor.decoder.GetChars(bytes, 0, count, chars, 0, false);
                left -= count;
            }
        }
        return monitor;
    }
    private static async Task<byte[]> SampleAsync(FileStream file, long position, int count)
    {
        var data = new byte[count];
        file.Position = position;
        int done = 0;
        while (done < count)
        {
            int n = await file.ReadAsync(data.AsMemory(done));
            if (n == 0) break;
            done += n;
        }
        return data[..done];
    }
    public async Task<TailUpdate> PollAsync()
    {
        FileStream file;
        // A missing file keeps the offset but sets missing, so the file is read in full once it
        // reappears.
        try { file = FileState.Open(path); }
        catch (FileNotFoundException) { missing = true; return new("", false, true, new(), offset); }
        catch (DirectoryNotFoundException) { missing = true; return new("", false, true, new(), offset); }
        using (file)
        {
            var current = FileState.Read(file);
            bool reset = missing || current.Volume != state.Volume || current.Identity != state.Identity ||
                current.Length < offset;
            if (!reset && current != state)
            {
                var head = await SampleAsync(file, 0, prefix.Length);
                var seam = await SampleAsync(file, Math.Max(0, offset - tail.Length), tail.Length);
                // A changed snapshot with unchanged length counts as an in-place rewrite, and so
                // does a changed first block or changed bytes just before the offset.
                reset = !head.SequenceEqual(prefix) || !seam.SequenceEqual(tail) || current.Length == offset;
            }
            // On reset a fresh decoder is used, so state left over from the old content cannot
            // leak into the new text.
            long start = reset ? 0 : offset; var before = reset ? encoding.GetDecoder() : decoder;
            if (reset)
            {
                var bom = encoding.GetPreamble();
                // The UTF-8 BOM is skipped even when the encoding's own preamble is empty.
                if (encoding.CodePage == 65001) bom = [0xEF, 0xBB, 0xBF];
                if (bom.Length != 0 && (await SampleAsync(file, 0, bom.Length)).SequenceEqual(bom)) start = bom.Length;
            }
            // Appends larger than BlockSize are delivered over several polls.
            int count = (int)Math.Min(BlockSize, Math.Max(0, current.Length - start));
            var bytes = await SampleAsync(file, start, count);
            long nextOffset = start + bytes.Length;
            // This becomes the seam that the next poll compares against the bytes just before the
            // new offset.
            var nextTail = await SampleAsync(file, Math.Max(0, nextOffset - 64), (int)Math.Min(64, nextOffset));
            var after = FileState.Read(file);
            // If the file shrank during the read, the next poll is forced to reset.
            if (after.Length < nextOffset) { missing = true; throw new IOException("파일 교체 중입니다. 다음 주기에 다시 읽습니다."); }
            // Refreshes the head fingerprint when it was empty, for example for a file that
            // started empty.
            if ((reset || prefix.Length == 0)) prefix = await SampleAsync(file, 0, (int)Math.Min(64, nextOffset));
            // Fields change only after every read succeeds, so a failed poll leaves the previous
            // position intact; the shared decoder is fed only here for the same reason.
            var chars = new char[encoding.GetMaxCharCount(bytes.Length)];
            int used = before.GetChars(bytes, 0, bytes.Length, chars, 0, false);
            // This counts the bytes held inside the decoder. For example, 2 bytes of a 3-byte
            // UTF-8 character give 0 characters and 2 pending. The next byte yields the character:
            // 2+1-3 = 0.
            long nextPending = Math.Max(0, (reset ? 0 : pendingBytes) + bytes.Length - encoding.GetByteCount(chars, 0, used));
            tail = nextTail; decoder = before; pendingBytes = nextPending; state = current; offset = nextOffset; missing = false;
            return new(new string(chars, 0, used), reset, false, current, offset);
        }
    }
}
