/*
 * Checks, through the public calls of the formatter, the line differ, encoding detection, the log
 * tailer and the binary buffer, that each returns the expected result or throws on input it must
 * refuse. Tests that touch files write them into a fresh folder from Ui.Folder, so no two tests
 * share a file.
 */
using System.Text;
using System.Text.Json;
using System.Xml;

namespace LitePad.Tests;

/// <summary>The rules and error paths the editing jobs rest on.</summary>
public class RulesTests
{
    [Fact]
    public void FormattingRefusesWhatItCannotFormatSafely()
    {
        // An unterminated string literal and an unclosed nested comment must throw rather than
        // yield reformatted SQL.
        Assert.Throws<FormatException>(() => Formatting.Format("SELECT 'open", "sql", "\n"));
        Assert.Throws<FormatException>(() => Formatting.Format("SELECT 1 /* open /* nested */", "sql", "\n"));
        Assert.ThrowsAny<JsonException>(() => Formatting.Format("{\"a\":", "json", "\n"));
        // A document type declaration that defines an entity must be refused, not expanded.
        Assert.Throws<XmlException>(() => Formatting.Format("<!DOCTYPE a [<!ENTITY e 'x'>]><a>&e;</a>", "xml", "\n"));
        Assert.Throws<InvalidOperationException>(() => Formatting.Format("x", "python", "\n"));
    }

    [Fact]
    public void LineDiffAlignsInsertsDeletesAndChangedRows()
    {
        // In these rows -1 marks a side with no line, and the third value reads 0 same, 1 deleted,
        // 2 inserted, 3 changed; here "b" appears only on the right.
        Assert.Equal(new[] { new DiffRow(0, 0, 0), new DiffRow(-1, 1, 2), new DiffRow(1, 2, 0) }, LineDiff.Compare(["a", "c"], ["a", "b", "c"]));
        Assert.Equal(new[] { new DiffRow(0, 0, 0), new DiffRow(1, -1, 1) }, LineDiff.Compare(["a", "b"], ["a"]));
        // "x" and "z" pair as one changed row (3), "y" is deleted (1) and "end" matches (0).
        Assert.Equal(new[] { new DiffRow(0, 0, 3), new DiffRow(1, -1, 1), new DiffRow(2, 1, 0) }, LineDiff.Compare(["x", "y", "end"], ["z", "end"]));
        // "\r\n", a lone "\r" and "\n" each end a line, so a trailing break leaves a final empty
        // line.
        Assert.Equal(new[] { "a", "b", "c", "" }, LineDiff.Lines("a\r\nb\rc\n"));
        // Over a million cells the middle is split at lines that occur once on each side.
        var left = Enumerable.Range(0, 1500).Select(i => "line " + i).ToArray();
        var right = left.Select((x, i) => i % 100 == 7 ? "changed " + i : x).ToArray();
        var rows = LineDiff.Compare(left, right);
        Assert.Equal(15, rows.Count(x => x.Kind == DiffKind.Modified));
        // Exactly 1500 rows means each changed line becomes one paired row rather than a delete
        // plus an insert.
        Assert.True(rows.Where(x => x.Kind == DiffKind.Same).All(x => left[x.Left] == right[x.Right]) && rows.Count == 1500);
    }

    [Fact]
    public void DetectChoosesEncodingOrBinaryFromTheHead()
    {
        var folder = Ui.Folder();
        // Writes the bytes to a uniquely named file and runs detection on it.
        Detection Detect(byte[] bytes) { var path = Path.Combine(folder, Guid.NewGuid() + ".txt"); File.WriteAllBytes(path, bytes); return FileTypes.Detect(path); }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Skip is the length of the byte order mark that the reader must step over.
        Assert.Equal(("UTF-8 BOM", 3), Detect([0xEF, 0xBB, 0xBF, (byte)'a']) is var bom ? (bom.Encoding.Name, bom.Skip) : default);
        // FF FE 00 00 is the UTF-32 little-endian byte order mark.
        Assert.Equal(12000, Detect([0xFF, 0xFE, 0, 0, (byte)'a', 0, 0, 0]).Encoding.CodePage);
        Assert.Equal(("UTF-16 LE", false), Detect(Encoding.Unicode.GetBytes("plain ascii text")) is var le ? (le.Encoding.Name, le.Binary) : default);
        Assert.Equal(949, Detect(Encoding.GetEncoding(949).GetBytes("한글 문서")).Encoding.CodePage);
        Assert.Equal(65001, Detect(Encoding.UTF8.GetBytes("한글 문서")).Encoding.CodePage);
        Assert.True(Detect([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A]).Binary);
        // NUL bytes that do not follow the alternating UTF-16 pattern mark the file as binary.
        Assert.True(Detect([(byte)'a', 0, (byte)'b', (byte)'c', (byte)'d', (byte)'e', (byte)'f', (byte)'g', 0, 0]).Binary);
    }

    [Fact]
    public async Task LogTailerReadsAppendsAndStartsOverAfterTruncation()
    {
        var path = Path.Combine(Ui.Folder(), "app.log");
        File.WriteAllText(path, "first\n");
        var tailer = await LogTailer.CreateAsync(path, new UTF8Encoding(false, true), FileState.Read(path));
        File.AppendAllText(path, "second\n");
        var update = await tailer.PollAsync();
        Assert.Equal(("second\n", false), (update.Text, update.Reset));
        // The rewrite leaves the file shorter than the read offset, so the tailer starts over;
        // Offset 4 is the byte length of "new\n".
        File.WriteAllText(path, "new\n");
        update = await tailer.PollAsync();
        Assert.Equal(("new\n", true, 4L), (update.Text, update.Reset, update.Offset));
    }

    [Fact]
    public async Task BinaryBufferEditsUndoAndSaveThroughThePieceTable()
    {
        var folder = Ui.Folder();
        var path = Path.Combine(folder, "data.bin");
        File.WriteAllBytes(path, [0, 1, 2, 3, 4, 5]);
        using var buffer = new BinaryBuffer(path);
        // Writing back the same bytes must not count as a change.
        buffer.Replace(2, 2, [2, 3]);
        Assert.False(buffer.Modified);
        buffer.Replace(1, 2, [9]);
        buffer.Replace(buffer.Length, 0, [7, 7]);
        var bytes = new byte[buffer.Length];
        buffer.Read(0, bytes);
        Assert.Equal(new byte[] { 0, 9, 3, 4, 5, 7, 7 }, bytes);
        // Two undos restore the original bytes, and a third has nothing left to undo.
        Assert.True(buffer.Undo() && buffer.Undo() && !buffer.Modified && !buffer.Undo());
        // The redo reapplies the first edit, giving 0,9,3,4,5 with length 5.
        Assert.True(buffer.Redo());
        // A range of 5..7 runs past the 5-byte length, so it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Replace(5, 2, []));
        await buffer.WriteAsync(Path.Combine(folder, "out.bin"));
        Assert.Equal(new byte[] { 0, 9, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(folder, "out.bin")));
    }
}
