/*
 * Runs a find and replace dialog over the current document, searching text through its editor or
 * bytes through its hex view. Each action button awaits its operation through main.Guard, stays
 * disabled while it runs, and refreshes the dialog's context when it ends. Counting and hex
 * searching share one cancellation source. Starting either one cancels the previous run, and a
 * finished run writes its result only if it is still the current run, the same document is active
 * and the query and format are unchanged. Text searches remember an empty match so they can step
 * past it, and hex searches remember their last hit so that a repeat moves forward.
 */
using System.Text;

namespace LitePad;

internal sealed class FindForm : StyledDialog
{
    private readonly MainForm main;
    private readonly TextBox query = new() { Width = 410 };
    private readonly TextBox replacement = new() { Width = 410 };
    private readonly CheckBox regex = new() { Text = "정규식", AutoSize = true };
    private readonly CheckBox matchCase = new() { Text = "대소문자 구분", AutoSize = true };
    private readonly CheckBox word = new() { Text = "단어 단위", AutoSize = true };
    private readonly CheckBox wrap = new() { Text = "끝에서 처음으로", Checked = true, AutoSize = true };
    private readonly CheckBox allTabs = new() { Text = "모든 텍스트 탭에서 바꾸기", AutoSize = true };
    private readonly ComboBox hexType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 215 };
    private readonly Label hexHint = new() { AutoSize = true, MaximumSize = new Size(550, 0), ForeColor = Color.DimGray };
    private readonly FlowLayoutPanel binary = new() { AutoSize = true, Dock = DockStyle.Top };
    private readonly Button previousButton;
    private readonly Button replaceAllButton;
    private readonly Label result = new() { AutoSize = true, ForeColor = Color.FromArgb(0, 116, 106), MaximumSize = new Size(550, 0) };
    /// <summary>
    /// Set by count and hex find, and cancelled by Stop, closing, document switches and query
    /// edits. Each run clears it in finally only if it still holds that run's own source.
    /// </summary>
    private CancellationTokenSource? cancel;
    /// <summary>
    /// The document last seen by UpdateSearchContext, used to notice a tab switch.
    /// </summary>
    private Document? contextDocument;
    private string lastQuery = "";
    private Sci? lastEditor;
    /// <summary>
    /// Start of the last zero-length text match, or null if the last match had length. A regex
    /// search begins one position past it, so an empty match is not found again at the same place.
    /// </summary>
    private long? lastEmpty;
    private HexView? lastHex;
    private string lastHexQuery = "";
    private int lastHexType;
    /// <summary>
    /// -1 until a hex search has selected a hit.
    /// </summary>
    private long lastHexPosition = -1;

    /// <summary>
    /// Bits combined from the three option boxes, passed to Search and stored in macro steps. For
    /// example, match case plus whole word gives 0x6.
    /// </summary>
    private int Flags => (matchCase.Checked ? 0x4 : 0) | (word.Checked ? 0x2 : 0) | (regex.Checked ? 0xA00000 : 0);

    public FindForm(MainForm main) : base("찾기 / 바꾸기", 608)
    {
        this.main = main; hexHint.MaximumSize = result.MaximumSize = new Size(ContentWidth, 0);
        result.Visible = false; result.Margin = new Padding(0, 8, 0, 0);
        // Keeps the result line hidden whenever its text is empty.
        result.TextChanged += (_, _) => result.Visible = result.Text.Length > 0;
        DialogStyle.Add(Body, DialogStyle.Field("찾을 내용", query)); DialogStyle.Add(Body, DialogStyle.Field("바꿀 내용", replacement));
        var options = DialogStyle.Row(matchCase, word, regex, wrap); DialogStyle.Add(Body, options);
        hexType.Items.AddRange(["Hex 바이트 (70 72 6F)", "텍스트 UTF-8", "텍스트 UTF-16 LE", "텍스트 ASCII"]);
        hexType.SelectedIndex = 1; binary.Margin = new Padding(0, 0, 0, 8); binary.Controls.Add(DialogStyle.Field("검색 형식", hexType));
        DialogStyle.Add(Body, binary); hexHint.Margin = new Padding(0, 0, 0, 8); DialogStyle.Add(Body, hexHint);
        allTabs.Dock = DockStyle.Top; allTabs.Margin = new Padding(0, 0, 0, 8); DialogStyle.Add(Body, allTabs);
        var actions = new List<Button>();
        // Local helper that builds a footer button. It disables the button while the action runs
        // and re-enables it in finally, so a thrown error leaves it usable. The context is
        // refreshed afterwards because the action may have changed the tab or its state.
        Button Action(string title, Func<Task> action) { var b = DialogStyle.Button(title, DialogResult.None); b.Click += async (_, _) => { b.Enabled = false; try { await main.Guard(action); } finally { b.Enabled = true; UpdateSearchContext(); } }; actions.Add(b); return b; }
        var next = Action("다음 찾기", () => FindNextAsync(false)); previousButton = Action("이전 찾기", () => FindNextAsync(true));
        Action("일치 개수", CountMatchesAsync);
        Action("바꾸기", ReplaceOneAsync); replaceAllButton = Action("모두 바꾸기", ReplaceAllAsync);
        // Stop only cancels the shared source; replace-all and text find take no token.
        Action("중지", () => { cancel?.Cancel(); return Task.CompletedTask; });
        DialogStyle.Add(Body, DialogStyle.Footer(false, [.. actions]));
        DialogStyle.Add(Body, result);
        AcceptButton = next;
        FormClosing += (_, _) => cancel?.Cancel();
        // Editing the query or flags cancels any run and clears the old message, so a count for an
        // earlier query is never shown.
        void ClearResult() { cancel?.Cancel(); result.Text = ""; }
        query.TextChanged += (_, _) => ClearResult();
        foreach (var flag in new[] { matchCase, word, regex }) flag.CheckedChanged += (_, _) => ClearResult();
        hexType.SelectedIndexChanged += (_, _) => { ClearResult(); UpdateSearchContext(); };
        Activated += (_, _) => UpdateSearchContext();
        UpdateSearchContext();
    }

    /// <summary>
    /// Called at construction, on activation, on format change and after every action. In hex mode
    /// it shows the format picker and hint, and it disables the text-only options plus Previous and
    /// Replace All, which the hex path does not support.
    /// </summary>
    public void UpdateSearchContext()
    {
        if (!ReferenceEquals(contextDocument, main.Current)) { contextDocument = main.Current; cancel?.Cancel(); result.Text = ""; }
        var hex = main.Current?.Hex != null;
        binary.Visible = hexHint.Visible = hex;
        regex.Enabled = matchCase.Enabled = word.Enabled = allTabs.Enabled = !hex;
        previousButton.Enabled = replaceAllButton.Enabled = !hex;
        query.PlaceholderText = hex && hexType.SelectedIndex == 0 ? "예: 70 72 6F 67 72 61 6D" : "예: program";
        hexHint.Text = hexType.SelectedIndex == 0
            ? "16진수 바이트를 입력하세요. 문자열은 위에서 ‘텍스트 UTF-8’을 선택하세요."
            : "문자열을 그대로 입력하세요. Hex 검색은 대소문자를 구분합니다.";
    }

    internal void SetHexSearchFormat(int index) => hexType.SelectedIndex = index;
    internal string ResultText => result.Text;

    public void SetQuery(string text) => query.Text = text;
    public void FocusQuery(bool replace)
    {
        if (replace) replacement.Focus();
        else { query.Focus(); query.SelectAll(); }
    }

    /// <summary>
    /// Turns the query into bytes for the chosen format. Index 0 parses hex pairs. Index 1 gives
    /// UTF-8 without a preamble and index 2 gives little-endian UTF-16 without one, both throwing
    /// on invalid input. Any other index uses code page 20127 with exception fallbacks. For
    /// example, "pro" is 3 bytes in UTF-8 and 6 in UTF-16.
    /// </summary>
    private byte[] HexBytes(string text) => hexType.SelectedIndex switch
    {
        0 => HexView.ParseHex(text),
        1 => new UTF8Encoding(false, true).GetBytes(text),
        2 => new UnicodeEncoding(false, false, true).GetBytes(text),
        _ => Encoding.GetEncoding(20127, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(text),
    };

    /// <summary>
    /// Shows a red message and returns false with an empty array on bad hex or an unencodable
    /// character. Other exceptions pass through to the caller.
    /// </summary>
    private bool TryHexBytes(string text, out byte[] bytes)
    {
        try { bytes = HexBytes(text); return true; }
        catch (FormatException) { result.ForeColor = Color.Firebrick; result.Text = "Hex 바이트는 두 자리 16진수로 입력하세요(예: 70 72 6F). program 같은 문자열은 ‘텍스트 UTF-8’을 선택하세요."; }
        catch (EncoderFallbackException) { result.ForeColor = Color.Firebrick; result.Text = "선택한 형식으로 표현할 수 없는 문자입니다. 한글은 텍스트 UTF-8 또는 UTF-16 LE로 검색하세요."; }
        bytes = []; return false;
    }

    /// <summary>
    /// Counts matches in the current document. If the query, format, flags or tab change before the
    /// count ends, the result is dropped silently. A changed revision is reported as an error in
    /// red, and a cancel reports that counting stopped.
    /// </summary>
    public async Task CountMatchesAsync()
    {
        var document = main.Current; if (document == null) return;
        if (query.Text.Length == 0) { result.Text = "찾을 내용을 입력하세요."; return; }
        var hexBytes = Array.Empty<byte>();
        // Only hex documents need the query converted to bytes.
        if (document.Hex != null && !TryHexBytes(query.Text, out hexBytes)) return;
        cancel?.Cancel();
        var operation = cancel = new CancellationTokenSource();
        // Snapshot of the inputs, compared after the await to detect stale results.
        var requested = query.Text; var requestedType = hexType.SelectedIndex; var requestedFlags = Flags; var revision = document.Revision;
        result.ForeColor = Color.FromArgb(0, 116, 106); result.Text = "현재 문서의 일치 개수를 세는 중…";
        try
        {
            var count = document.Editor is { } editor
                ? await Search.CountAsync(editor, requested, requestedFlags, operation.Token)
                : await document.Hex!.CountAsync(hexBytes, operation.Token);
            // A count that completed after a cancel is still treated as cancelled.
            operation.Token.ThrowIfCancellationRequested();
            if (IsDisposed || !ReferenceEquals(cancel, operation) || !ReferenceEquals(main.Current, document) || query.Text != requested
                || document.Hex != null && hexType.SelectedIndex != requestedType || document.Editor != null && Flags != requestedFlags) return;
            // Thrown to the IOException handler below, which shows the message in red.
            if (document.Revision != revision) throw new IOException("검색 중 문서가 변경되었습니다. 일치 개수를 다시 확인하세요.");
            result.Text = $"현재 문서의 일치 항목: 총 {count:N0}개";
        }
        catch (OperationCanceledException) { if (!IsDisposed && ReferenceEquals(cancel, operation)) result.Text = "일치 개수 확인을 중지했습니다."; }
        catch (IOException exception) { if (!IsDisposed && ReferenceEquals(cancel, operation)) { result.ForeColor = Color.Firebrick; result.Text = exception.Message; } }
        finally { if (ReferenceEquals(cancel, operation)) cancel = null; operation.Dispose(); }
    }

    /// <summary>
    /// record is false when called from replace, which has already recorded its own macro step.
    /// </summary>
    public async Task FindNextAsync(bool backwards = false, bool record = true)
    {
        var d = main.Current; if (d == null || query.Text.Length == 0) return;
        cancel?.Cancel(); result.ForeColor = Color.FromArgb(0, 116, 106);
        if (d.Editor is { } e)
        {
            if (record) main.Macros.RecordAction(new() { Kind = MacroStepKind.Find, Query = query.Text, Flags = Flags, Backwards = backwards, Wrap = wrap.Checked });
            // Forward search starts at the selection end so the current match is skipped, and
            // backward search starts at its start.
            var start = backwards ? e.SelectionStart : e.SelectionEnd;
            if (lastEditor == e && lastQuery == query.Text && lastEmpty == start && regex.Checked)
                start = e.Call(backwards ? Sci.SCI_POSITIONBEFORE : Sci.SCI_POSITIONAFTER, start);
            // The first pass runs from start to the document end, or back to 0. The wrapped pass
            // covers the rest of the document from the other end up to start.
            var found = Search.In(e, query.Text, start, backwards ? 0 : e.Length, Flags); var wrapped = false;
            if (found == null && wrap.Checked) { found = Search.In(e, query.Text, backwards ? e.Length : 0, start, Flags); wrapped = true; }
            if (found == null) { result.Text = "찾는 내용이 없습니다."; return; }
            // For example, a regex empty match at 10 selects 10..10 and sets lastEmpty to 10. The
            // next forward search would start at 10, so it moves to the following position.
            e.Select(found.Value.start, found.Value.end); lastEditor = e; lastQuery = query.Text; lastEmpty = found.Value.start == found.Value.end ? found.Value.start : null;
            result.Text = wrapped ? "문서 경계에서 이어서 찾았습니다." : "일치하는 항목을 찾았습니다.";
            return;
        }
        if (d.Hex is { } h)
        {
            // Thrown rather than ignored, so Guard reports it.
            if (backwards) throw new InvalidOperationException("Hex 검색은 앞으로 찾기를 지원합니다.");
            if (!TryHexBytes(query.Text, out var pattern)) return;
            if (pattern.Length == 0) return;
            cancel?.Cancel(); var operation = cancel = new CancellationTokenSource();
            var requested = query.Text; var requestedType = hexType.SelectedIndex; var revision = h.Revision;
            try
            {
                result.Text = "Hex 검색 중…";
                // A repeat means the selection is exactly the last hit. For example, a hit at 0x20
                // for 3 bytes leaves anchor and caret at 0x20 and 0x22, and 2 + 1 == 3, so the
                // search starts at 0x21 instead of at the caret.
                var repeated = ReferenceEquals(lastHex, h) && lastHexQuery == query.Text && lastHexType == hexType.SelectedIndex
                               && Math.Min(h.Caret, h.Anchor) == lastHexPosition && Math.Abs(h.Caret - h.Anchor) + 1 == pattern.Length;
                var start = Math.Min(h.Length, repeated ? lastHexPosition + 1 : h.Caret);
                var position = await h.FindAsync(pattern, start, operation.Token);
                // The wrapped pass restarts at 0 and may land on the same hit again.
                if (position < 0 && wrap.Checked) position = await h.FindAsync(pattern, 0, operation.Token);
                operation.Token.ThrowIfCancellationRequested();
                if (IsDisposed || !ReferenceEquals(cancel, operation) || !ReferenceEquals(main.Current, d) || query.Text != requested || hexType.SelectedIndex != requestedType) return;
                if (h.Revision != revision) { result.Text = "검색 중 문서가 변경되었습니다. 다시 검색하세요."; return; }
                if (position < 0) { result.Text = "찾는 바이트가 없습니다."; return; }
                // Sets the anchor on the first byte, then extends to the last byte, so the range
                // matches the check that detects a repeat.
                h.Go(position, false); h.Go(position + pattern.Length - 1, true); lastHex = h; lastHexQuery = query.Text; lastHexType = hexType.SelectedIndex; lastHexPosition = position;
                result.Text = $"0x{position:X} ({position:N0})에서 {pattern.Length}바이트";
            }
            catch (OperationCanceledException) { if (!IsDisposed && ReferenceEquals(cancel, operation)) result.Text = "검색을 중지했습니다."; }
            finally { if (ReferenceEquals(cancel, operation)) cancel = null; operation.Dispose(); }
        }
    }

    /// <summary>
    /// Replaces only when the selection is itself a match of the query, then moves to the next
    /// match.
    /// </summary>
    private async Task ReplaceOneAsync()
    {
        var d = main.Current;
        MainForm.RequireEditable(d);
        if (d == null || query.Text.Length == 0) return;
        if (d.Editor is { } e)
        {
            main.Macros.RecordAction(new() { Kind = MacroStepKind.Replace, Query = query.Text, Replacement = replacement.Text, Flags = Flags, Wrap = wrap.Checked });
            // The selection counts as a match only if a search confined to it returns exactly its
            // bounds.
            if (Search.In(e, query.Text, e.SelectionStart, e.SelectionEnd, Flags) is { } f && f.start == e.SelectionStart && f.end == e.SelectionEnd)
            { var start = f.start; int length = Search.Replace(e, replacement.Text, regex.Checked); e.Select(start, start + length); }
            // Passes record false because the Replace step already covers this find during
            // playback.
            await FindNextAsync(false, false); return;
        }
        if (d.Hex is { } h)
        {
            if (!TryHexBytes(query.Text, out var pattern) || !TryHexBytes(replacement.Text, out var replacementBytes)) return;
            // Hex replace overwrites in place, so both sides must encode to the same byte count.
            if (pattern.Length != replacementBytes.Length) throw new IOException("Hex 바꾸기는 같은 길이의 바이트로 덮어씁니다.");
            var position = Math.Min(h.Caret, h.Anchor);
            // Compares byte by byte at the selection start, and bounds-checks first so reading
            // never goes past the end.
            if (position + pattern.Length <= h.Length && Enumerable.Range(0, pattern.Length).All(i => h.Read(position + i) == pattern[i]))
                h.SetBytes(position, replacementBytes);
            await FindNextAsync(false);
        }
    }

    /// <summary>
    /// In all-tabs mode, targets every text tab that is not monitoring, and checks editability only
    /// for the current tab when that mode is off. It is blocked while recording a macro, and it is
    /// refused when the current tab is a hex view, even in all-tabs mode.
    /// </summary>
    private async Task ReplaceAllAsync()
    {
        if (!allTabs.Checked) MainForm.RequireEditable(main.Current);
        if (main.Macros.IsRecording && allTabs.Checked) throw new InvalidOperationException("매크로 녹화 중에는 '모든 텍스트 탭에서 바꾸기'를 해제하고 현재 문서에 실행하세요.");
        if (main.Current?.Hex != null) throw new IOException("Hex 탭은 현재 항목 바꾸기를 지원합니다.");
        Sci[] targets = allTabs.Checked
            ? main.Documents.Where(d => d.Editor != null && !d.Monitoring).Select(d => d.Editor!).ToArray()
            : main.Current?.Editor is { } e ? [e] : [];
        int count = 0;
        main.Macros.RecordAction(new() { Kind = MacroStepKind.ReplaceAll, Query = query.Text, Replacement = replacement.Text, Flags = Flags });
        // Tabs are replaced one after another, and the per-tab counts are summed for the message.
        foreach (var t in targets) count += await Search.ReplaceAllAsync(t, query.Text, replacement.Text, Flags);
        result.Text = $"{targets.Length}개 문서에서 {count:N0}개 항목을 바꿨습니다.";
    }
}
