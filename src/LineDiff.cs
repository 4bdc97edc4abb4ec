/*
 * Aligns two arrays of lines into rows for a side-by-side view and displays them. Compare matches
 * a common head and tail, then fills the middle in one of two ways: a full common-subsequence
 * table when the middle is small, or lines that occur once on each side as anchors, with recursion
 * between them. Describe then regroups each run of unmatched rows so left and right lines share
 * rows. CompareForm loads those rows into two read-only editors, one editor line per row, marks
 * the changed rows, keeps both panes scrolled together and steps through changes with F7.
 */
namespace LitePad;

internal static class LineDiff
{
    /// <summary>두 줄 묶음의 공통 줄을 찾아 양쪽 스냅샷이 같은 행에 있도록 배치합니다.
    /// 중복 줄이 많은 파일도 기준 줄을 잡아 가며 짧은 구간만 비교하고, 짧은 쪽이 남으면 같은 행에 빈칸을 둡니다.</summary>
    public static List<DiffRow> Compare(string[] left, string[] right)
    {
        List<DiffRow> rows = [];
        // The first call covers both whole arrays at depth zero, and every row is appended to the
        // shared rows list in display order.
        Region(0, left.Length, 0, right.Length, 0);
        return Describe(rows);

        // Handles the half-open ranges left[a..aEnd) and right[lp..bEnd). Kind 0 pairs equal
        // lines, kind 1 has only a left line and kind 2 has only a right line. Kind 3 marks rows
        // that fallback pairing produced.
        void Region(int a, int aEnd, int lp, int bEnd, int depth)
        {
            while (a < aEnd && lp < bEnd && left[a] == right[lp]) rows.Add(new DiffRow(a++, lp++, 0));
            // The trailing match is only counted here. It is appended at the very end of the
            // method so that rows stay in order after the middle is emitted. The guards against
            // aEnd - on and bEnd - on stop the tail from reaching into lines the head loop already
            // matched.
            int on = 0;
            while (a < aEnd - on && lp < bEnd - on &&
                   left[aEnd - 1 - on] == right[bEnd - 1 - on]) on++;
            int or = aEnd - on, wp = bEnd - on;
            // If one side of the middle is empty, every line on the other side becomes a one-sided
            // row.
            if (a == or) while (lp < wp) rows.Add(new DiffRow(-1, lp++, 2));
            else if (lp == wp) while (a < or) rows.Add(new DiffRow(a++, -1, 1));
            else if ((long)(or - a) * (wp - lp) <= 1_000_000)
            {
                int n = or - a, m = wp - lp;
                // suffix[i, j] holds the length of the longest common subsequence of left[a+i..]
                // and right[lp+j..] within the middle. The table is filled from the bottom-right
                // corner.
                int[,] suffix = new int[n + 1, m + 1];
                for (int i = n - 1; i >= 0; i--) for (int j = m - 1; j >= 0; j--)
                    suffix[i, j] = left[a + i] == right[lp + j] ? suffix[i + 1, j + 1] + 1
                        : Math.Max(suffix[i + 1, j], suffix[i, j + 1]);
                // Equal lines are paired at once. Otherwise the walk drops whichever side keeps
                // the larger remaining subsequence length, and ties go to the left side. Example:
                // for a middle of [a, b] against [c] there is no match, so the rows come out as
                // left a, left b, then right c.
                for (int i = 0, j = 0; i < n || j < m; )
                    if (i < n && j < m && left[a + i] == right[lp + j]) rows.Add(new DiffRow(a + i++, lp + j++, 0));
                    else if (j == m || i < n && suffix[i + 1, j] >= suffix[i, j + 1]) rows.Add(new DiffRow(a + i++, -1, 1));
                    else rows.Add(new DiffRow(-1, lp + j++, 2));
            }
            else
            {
                // 흔한 빈 줄이나 닫는 괄호가 모두 중복돼도 가운데가 느린 기록표로 빠지지 않도록,
                // 앞뒤에서 자동으로 맞춘 뒤 그 사이에서 양쪽에 한 번만 나온 줄을 기준으로 둡니다.
                Dictionary<string, int> leftCounts = new(StringComparer.Ordinal);
                Dictionary<string, int> rightCounts = new(StringComparer.Ordinal);
                // Each line maps to its index if it has been seen once, and to -1 from its second
                // occurrence onward, so that repeated lines never become anchors.
                for (int i = a; i < or; i++) leftCounts[left[i]] = leftCounts.ContainsKey(left[i]) ? -1 : i;
                for (int j = lp; j < wp; j++) rightCounts[right[j]] = rightCounts.ContainsKey(right[j]) ? -1 : j;
                (int L, int R)[] pairs = leftCounts.Where(x => x.Value >= 0 && rightCounts.TryGetValue(x.Key, out int q) && q >= 0)
                    .Select(x => (L: x.Value, R: rightCounts[x.Key])).OrderBy(x => x.L).ToArray();
                // This finds the longest chain of pairs whose right index also increases.
                // previous[k] holds the pair that ends the best chain of length k+1 with the
                // smallest right index, and before links each pair to the one that precedes it in
                // its chain.
                List<int> previous = [];
                int[] before = new int[pairs.Length];
                for (int i = 0; i < pairs.Length; i++)
                {
                    int lo = 0, hi = previous.Count;
                    // Finds the first chain end whose right index is not below the current one.
                    // Example: for right indexes 5, 2, 8, 3, 9 the chain ends become 2, 3, 9.
                    while (lo < hi) { int mid = (lo + hi) / 2; if (pairs[previous[mid]].R < pairs[i].R) lo = mid + 1; else hi = mid; }
                    before[i] = lo > 0 ? previous[lo - 1] : -1;
                    if (lo == previous.Count) previous.Add(i); else previous[lo] = i;
                }
                // With no anchors, or once recursion is too deep, the remaining lines are paired
                // off side by side as kind 3, with -1 on the side that has run out.
                if (previous.Count == 0 || depth > 32)
                    while (a < or || lp < wp) rows.Add(new DiffRow(a < or ? a++ : -1, lp < wp ? lp++ : -1, 3));
                else
                {
                    List<(int L, int R)> chosen = [];
                    // Follows the before links back from the end of the longest chain. The chain
                    // is reversed afterwards so anchors go in ascending order.
                    for (int i = previous[previous.Count - 1]; i >= 0; i = before[i]) chosen.Add(pairs[i]);
                    chosen.Reverse();
                    foreach (var pair in chosen)
                    {
                        // The gap before each anchor is compared recursively first, and then the
                        // anchor itself is emitted as a matched row.
                        Region(a, pair.L, lp, pair.R, depth + 1);
                        rows.Add(new DiffRow(pair.L, pair.R, 0));
                        a = pair.L + 1;
                        lp = pair.R + 1;
                    }
                    Region(a, or, lp, wp, depth + 1);
                }
            }
            // The tail that was counted at the start is emitted last, pairing the final lines of
            // both ranges.
            for (int i = 0; i < on; i++) rows.Add(new DiffRow(or + i, wp + i, 0));
        }

    }

    /// <summary>
    /// Matched rows pass through unchanged. Each run of unmatched rows is unzipped into its left
    /// lines and its right lines, which are then rezipped by position: kind 3 while both sides
    /// remain, then kind 1 or 2 for the longer side. Example: rows left1, left2, right1 become (1,
    /// 1, 3) and (2, -1, 1).
    /// </summary>
    private static List<DiffRow> Describe(List<DiffRow> rows)
    {
        List<DiffRow> shown = [];
        for (int i = 0; i < rows.Count;)
        {
            if (rows[i].Kind == 0) { shown.Add(rows[i++]); continue; }
            List<int> leftLines = [], rightLines = [];
            while (i < rows.Count && rows[i].Kind != 0)
            {
                if (rows[i].Left >= 0) leftLines.Add(rows[i].Left);
                if (rows[i].Right >= 0) rightLines.Add(rows[i].Right);
                i++;
            }
            for (int w = 0; w < Math.Max(leftLines.Count, rightLines.Count); w++) shown.Add(new DiffRow(
                w < leftLines.Count ? leftLines[w] : -1, w < rightLines.Count ? rightLines[w] : -1,
                w < leftLines.Count && w < rightLines.Count ? 3 : w < leftLines.Count ? 1 : 2));
        }
        return shown;
    }

    /// <summary>저장 파일의 줄바꿈만 달라 색칠할 줄이 없는 비교를 피하려고 형식을 맞춰 나눕니다.</summary>
    public static string[] Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
}

/// <summary>두 스냅샷을 같은 순서로 나란히 보여 주는 읽기 전용 창입니다.</summary>
internal sealed class CompareForm : Form
{
    /// <summary>
    /// Set while one pane's scroll is being copied to the other.
    /// </summary>
    private bool sync;
    private readonly Sci left = new(), right = new();
    /// <summary>
    /// Row numbers of the changed rows, which F7 navigation cycles through.
    /// </summary>
    private readonly List<int> changes = [];
    private int index = -1;

    public CompareForm(string leftName, string rightName, string[] a, string[] b, List<DiffRow> rows)
    {
        Text = $"줄 비교 · {leftName} ↔ {rightName}";
        Font = DialogStyle.Font;
        Icon = DialogStyle.AppIcon;
        Width = 1350;
        Height = 820;
        StartPosition = FormStartPosition.CenterParent;
        ToolStrip tools = new() { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(10) };
        tools.Items.Add("이전 차이  Shift+F7", null, (_, _) => Navigate(-1));
        tools.Items.Add("다음 차이  F7", null, (_, _) => Navigate(1));
        tools.Items.Add(new ToolStripLabel($"  {leftName}  ↔  {rightName}   |   변경 {rows.Count(x => x.Kind != 0):N0}줄 · 비교 시점의 스냅샷"));
        SplitContainer split = new() { Dock = DockStyle.Fill, SplitterWidth = 5 };
        Controls.Add(split);
        Controls.Add(tools);
        tools.Dock = DockStyle.Top;
        split.Panel1.Controls.Add(left);
        split.Panel2.Controls.Add(right);
        Shown += (_, _) =>
        {
            // The split distance is set once the form is shown and its real width is known.
            split.SplitterDistance = split.Width / 2;
            // Each row becomes one editor line in both panes, with an empty line for a missing
            // side, so a row number is the same editor line on both sides.
            left.SetText(string.Join("\n", rows.Select(x => x.Left < 0 ? "" : a[x.Left])));
            right.SetText(string.Join("\n", rows.Select(x => x.Right < 0 ? "" : b[x.Right])));
            for (int row = 0; row < rows.Count; row++)
            {
                DiffRow diff = rows[row];
                if (diff.Kind != 0)
                {
                    changes.Add(row);
                    // A side with no line gets marker 22; otherwise the left side gets 20 and the
                    // right side gets 21.
                    left.Call(2043, row, diff.Left < 0 ? 22 : 20); // SCI_MARKERADD
                    right.Call(2043, row, diff.Right < 0 ? 22 : 21);
                }
                // 빈칸이 끼어 행과 원본 줄 번호가 어긋나므로 여백에 원본 줄 번호를 함께 보여 줍니다.
                left.Str(2530, diff.Left >= 0 ? $"{diff.Left + 1}" : "", row); // SCI_MARGINSETTEXT
                right.Str(2530, diff.Right >= 0 ? $"{diff.Right + 1}" : "", row);
            }
            // Read-only mode is switched on only after the text and margin text have been written.
            foreach (Sci editor in new[] { left, right })
            {
                editor.Call(2240, 0, 5);      // SCI_SETMARGINTYPEN
                editor.Call(2171, 1, 0);      // SCI_SETREADONLY
                editor.Call(2096, 0, 0);      // SCI_SETCARETLINEVISIBLE
                editor.Call(2242, 1, 0);      // SCI_SETMARGINWIDTHN
                editor.Call(2175, 0, 0);      // SCI_EMPTYUNDOBUFFER
                editor.Call(2040, 20, 22);    // SCI_MARKERDEFINE
                editor.Call(2040, 21, 22);
                editor.Call(2040, 22, 22);
                editor.Call(2042, 20, 14277631); // SCI_MARKERSETBACK
                editor.Call(2042, 21, 14479069);
                editor.Call(2042, 22, 15658734);
            }
            // Jumps to the first change: index goes from -1 to 0.
            Navigate(1);
        };
        left.PositionChanged += () => Sync(left, right);
        right.PositionChanged += () => Sync(right, left);
    }

    private void Sync(Sci a, Sci b)
    {
        // The flag keeps the copy one-way: if moving the other pane raises its own position event,
        // that event does not copy back.
        if (sync) return;
        sync = true;
        b.Call(2613, a.Call(2152), 0); // SCI_GETFIRSTVISIBLELINE, SCI_SETFIRSTVISIBLELINE
        sync = false;
    }
    private void Navigate(int delta)
    {
        if (changes.Count == 0) return;
        // Wraps around in both directions. Example: with 5 changes and index 0, a delta of -1
        // gives (0 - 1 + 5) % 5 = 4.
        index = (index + delta + changes.Count) % changes.Count;
        foreach (Sci editor in new[] { left, right })
        {
            editor.Call(2024, changes[index], 0); // SCI_GOTOLINE
            // Scrolls so the change sits four lines below the top, or at the top near the start of
            // the text.
            editor.Call(2613, Math.Max(0, changes[index] - 4), 0);
        }
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        // F7 is handled at form level so it works while an editor has focus. Returning true
        // consumes the key.
        if (key == Keys.F7) { Navigate(1); return true; }
        if (key == (Keys.F7 | Keys.Shift)) { Navigate(-1); return true; }
        return base.ProcessCmdKey(ref msg, key);
    }
}
