/*
 * Holds the encoding catalog and guesses how a file on disk should be read. Detect samples at most
 * the first 64 KiB and walks a fixed chain: byte-order marks, binary file signatures, a zero-byte
 * parity test for BOM-less UTF-16, a control-byte ratio, strict UTF-8 decoding, and finally a few
 * legacy code pages. Each step returns a Detection holding a flag, the chosen EncodingChoice and
 * the count of BOM bytes to skip. The flag is true for a binary signature, too many control bytes,
 * or content no candidate can decode, and those results carry Utf8 with no BOM.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LitePad;

internal static class FileTypes
{
    public static readonly EncodingChoice Utf8 = new("UTF-8", 65001);

    /// <summary>
    /// Fixed entries come first, then ten OEM DOS code pages are appended with generated names such
    /// as "OEM DOS 720"; the ANSI entry reads AnsiCodePage when the class initializes.
    /// </summary>
    public static readonly EncodingChoice[] Encodings = new List<EncodingChoice>
    {
        new("UTF-8", 65001),
        new("UTF-8 BOM", 65001, true),
        new("UTF-16 LE BOM", 1200, true),
        new("UTF-16 BE BOM", 1201, true),
        new("UTF-16 LE", 1200),
        new("UTF-16 BE", 1201),
        new("UTF-32 LE BOM", 12000, true),
        new("UTF-32 BE BOM", 12001, true),
        new("ANSI (시스템)", AnsiCodePage),
        new("한국어 Windows-949 (CP949)", 949), new("한국어 EUC-KR", 51949), new("한국어 ISO-2022-KR", 50225),
        new("일본어 Shift-JIS", 932), new("일본어 EUC-JP", 51932), new("일본어 ISO-2022-JP", 50220),
        new("중국어 GB2312 / GBK", 936), new("중국어 GB18030", 54936), new("중국어 Big5", 950), new("중국어 ISO-2022-CN", 50227),
        new("아랍어 Windows-1256", 1256), new("발트 Windows-1257", 1257),
        new("중부 유럽 Windows-1250", 1250), new("키릴 Windows-1251", 1251), new("서유럽 Windows-1252", 1252),
        new("그리스 Windows-1253", 1253), new("터키 Windows-1254", 1254), new("히브리 Windows-1255", 1255),
        new("베트남 Windows-1258", 1258), new("태국 TIS-620", 874),
        new("OEM US 437", 437), new("OEM Latin 850", 850), new("OEM Multilingual 852", 852),
        new("OEM Cyrillic 855", 855), new("OEM Turkish 857", 857), new("OEM Russian 866", 866),
        new("KOI8-R", 20866), new("KOI8-U", 21866), new("Macintosh Roman", 10000), new("Macintosh Cyrillic", 10007),
        new("ISO-8859-1", 28591), new("ISO-8859-2", 28592), new("ISO-8859-3", 28593), new("ISO-8859-4", 28594),
        new("ISO-8859-5", 28595), new("ISO-8859-6", 28596), new("ISO-8859-7", 28597), new("ISO-8859-8", 28598),
        new("ISO-8859-9", 28599), new("ISO-8859-13", 28603), new("ISO-8859-15", 28605), new("ISO-8859-14 (Celtic)", 28604)
    }.Concat(new[] { 720, 737, 775, 858, 860, 861, 862, 863, 865, 869 }.Select(cp => new EncodingChoice($"OEM DOS {cp}", cp))).ToArray();

    [DllImport("kernel32.dll")] private static extern uint GetACP();
    /// <summary>
    /// Calls Win32 GetACP on every read, so it gives the system's active ANSI code page at that
    /// moment.
    /// </summary>
    public static int AnsiCodePage => (int)GetACP();

    public static Detection Detect(string path)
    {
        using var stream = FileState.Open(path);
        // An empty file gives a zero-length sample that falls through every check, and decoding
        // nothing succeeds, so it comes back as UTF-8 text.
        var sample = new byte[(int)Math.Min(64 * 1024, stream.Length)];
        stream.ReadExactly(sample.AsSpan());
        // The four-byte UTF-32 LE mark must be tested before the UTF-16 LE one, since both begin
        // with FF FE.
        if (sample.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 })) return new(false, new("UTF-32 LE BOM", 12000, true), 4);
        if (sample.AsSpan().StartsWith(new byte[] { 0, 0, 0xFE, 0xFF })) return new(false, new("UTF-32 BE BOM", 12001, true), 4);
        if (sample.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return new(false, new("UTF-8 BOM", 65001, true), 3);
        if (sample.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })) return new(false, new("UTF-16 LE BOM", 1200, true), 2);
        if (sample.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) return new(false, new("UTF-16 BE BOM", 1201, true), 2);
        if (sample.Length >= 4 && (sample.AsSpan()[..2].SequenceEqual("MZ"u8) || sample.AsSpan()[..4].SequenceEqual("PK\x03\x04"u8)
            || sample.AsSpan()[..4].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) || sample.AsSpan()[..4].SequenceEqual("%PDF"u8)
            || sample.AsSpan()[..4].SequenceEqual(new byte[] { 0x7F }.Concat("ELF"u8.ToArray()).ToArray())))
            return new(true, Utf8, 0);
        if (sample.Length >= 8)
        {
            var even = 0;
            var odd = 0;
            // Counts zero bytes by index parity. ASCII text saved as UTF-16 LE puts a zero after
            // each letter, so in a 1000-byte sample about 500 odd-index zeros exceed 250 while
            // even-index zeros stay under 20.
            for (var i = 0; i < sample.Length; i++) if (sample[i] == 0) { if ((i & 1) == 0) even++; else odd++; }
            if (odd > sample.Length * 0.25 && even < sample.Length * 0.02) return new(false, new("UTF-16 LE", 1200), 0);
            if (even > sample.Length * 0.25 && odd < sample.Length * 0.02) return new(false, new("UTF-16 BE", 1201), 0);
        }
        // Bytes below 9 and from 14 to 31 count as controls, so tab, line feed and carriage return
        // do not. Any zero byte, or more than 2% controls (21 in a 1000-byte sample), marks the
        // file binary.
        var controls = sample.Count(x => x == 0 || x is < 9 or > 13 and < 32);
        if (controls > 0 && (sample.Contains((byte)0) || controls > sample.Length * 0.02)) return new(true, Utf8, 0);
        try
        {
            // Flush is true only when the sample is the whole file, so a multi-byte sequence cut
            // at the 64 KiB boundary is not taken as invalid.
            Utf8.Strict.GetDecoder().Convert(sample, new char[sample.Length],
                stream.Length <= sample.Length, out _, out _, out _);
            return new(false, Utf8, 0);
        }
        catch (DecoderFallbackException)
        {
            // Candidates are tried in order with duplicates dropped, so when the ANSI code page is
            // 949 only two are tried; the first one that decodes the sample wins.
            foreach (var cp in new[] { 949, AnsiCodePage, 1252 }.Distinct())
                try
                {
                    var e = new EncodingChoice(cp == 949 ? "한국어 Windows-949 (CP949)" : $"Windows-{cp}", cp);
                    e.Strict.GetDecoder().Convert(sample, new char[sample.Length], stream.Length <= sample.Length, out _, out _, out _);
                    return new(false, e, 0);
                }
                catch (DecoderFallbackException) { }
            return new(true, Utf8, 0);
        }
    }
}
