/*
 * Holds two fixed lookup sets of numeric editor message codes, along with two dialogs for macros.
 * MacroRunDialog lists the current recording, if it has any steps, followed by the saved macros,
 * and exposes the chosen steps, a repeat count and a run-to-end flag through its properties.
 * MacroManagerDialog shows the saved macros and renames or deletes them through the controller.
 * After each change it refills the list, and it stays open until closed.
 */
namespace LitePad;

internal static class MacroCommands
{
    /// <summary>
    /// Built as a HashSet so membership checks are constant time; any duplicate values would
    /// collapse into one entry.
    /// </summary>
    public static readonly HashSet<int> Allowed =
    [
        2001, 2282, 2328, 2325, 2304, 2305, 2428, 2306, 2307, 2429, 2180, 2004, 2178,
        2519, 2177, 2810, 2326, 2344, 2395, 2396, 2335, 2336, 2518, 2318, 2319, 2316,
        2317, 2324, 2330, 2024, 2025, 2312, 2345, 2346, 2313, 2430, 2349, 2450, 2003,
        2455, 2337, 2814, 2338, 2300, 2301, 2426, 2404, 2314, 2347, 2348, 2315, 2432,
        2451, 2452, 2813, 2354, 2342, 2343, 2339, 2302, 2303, 2427, 2340, 2621, 2620,
        2329, 2322, 2323, 2434, 2320, 2321, 2433, 2413, 2414, 2415, 2416, 2179, 2170,
        2629, 2628, 2366, 2367, 2368, 2013, 2469, 2422, 2437, 2438, 2435, 2436, 2327,
        2341, 2331, 2652, 2653, 2332, 2431, 2453, 2454, 2619, 2308, 2439, 2440, 2309,
        2390, 2391, 2392, 2393, 2310, 2441, 2442, 2311
    ];
    /// <summary>
    /// Every code in this set also appears in Allowed.
    /// </summary>
    public static readonly HashSet<int> StringCommands = [2170, 2001, 2003, 2282, 2367, 2368];
}

/// <summary>현재 녹화 또는 저장된 매크로 중 하나를 선택해 반복/끝까지 실행합니다.</summary>
internal sealed class MacroRunDialog : StyledDialog
{
    private readonly ComboBox selection = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly NumericUpDown count = new() { Minimum = 1, Maximum = 1000000, Value = 10, Width = 160 };
    private readonly RadioButton numbered = new() { Text = "지정 횟수만큼 실행", Checked = true, AutoSize = true };
    private readonly RadioButton end = new() { Text = "현재 위치부터 문서 끝까지", AutoSize = true };
    /// <summary>
    /// This list runs parallel to the combo box items, so the same index selects both the name and
    /// the steps.
    /// </summary>
    private readonly List<(string Name, IReadOnlyList<MacroStep> Steps)> choices = [];
    /// <summary>
    /// This reads the combo's selected index, so it is only valid when a macro is selected. The Run
    /// button is disabled when there are no choices.
    /// </summary>
    public IReadOnlyList<MacroStep> Steps => choices[selection.SelectedIndex].Steps;
    /// <summary>
    /// The control's range keeps this value between 1 and 1,000,000, so the conversion to int
    /// cannot overflow.
    /// </summary>
    public int Times => (int)count.Value;
    public bool UntilEnd => end.Checked;

    public MacroRunDialog(MacroController macros) : base("매크로 여러 번 실행", 480)
    {
        Body.Add(DialogStyle.Label("실행할 매크로", 0, false));
        if (macros.Last.Count > 0) choices.Add(($"현재 녹화 ({macros.Last.Count:N0}단계)", macros.Last));
        choices.AddRange(macros.Saved.Select(m => (m.Name, (IReadOnlyList<MacroStep>)m.Steps)));
        selection.Items.AddRange([.. choices.Select(c => c.Name)]);
        if (choices.Count > 0) selection.SelectedIndex = 0;
        selection.Margin = new Padding(0, 0, 0, 12);
        Body.Add(selection);

        var mode = new TableLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
            Margin = new Padding(0, 0, 0, 12),
        };
        mode.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        mode.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
        mode.RowStyles.Add(new RowStyle());
        mode.RowStyles.Add(new RowStyle());
        numbered.Anchor = AnchorStyles.Left;
        numbered.Margin = new Padding(0, 0, 8, 8);
        count.Dock = DockStyle.Fill;
        count.Margin = new Padding(0, 0, 0, 8);
        mode.Controls.Add(numbered, 0, 0);
        mode.Controls.Add(count, 1, 0);
        end.Margin = Padding.Empty;
        mode.Controls.Add(end, 0, 1);
        mode.SetColumnSpan(end, 2);
        Body.Add(mode);
        // The two radio buttons share a container, so only one is checked at a time. The count can
        // only be edited in numbered mode.
        numbered.CheckedChanged += (_, _) => count.Enabled = numbered.Checked;
        Body.Add(DialogStyle.Label("문서 끝까지 실행하려면 녹화에 다음 줄 이동이나 검색을 포함하세요. 진행이 없거나 검색 결과가 없으면 중지합니다. 실행 중 Esc로 중지할 수 있습니다.", ContentWidth, true));
        var cancel = DialogStyle.Button("취소", DialogResult.Cancel);
        var ok = DialogStyle.Button("실행", DialogResult.OK);
        ok.Enabled = choices.Count > 0;
        Body.Add(DialogStyle.Footer(true, cancel, ok));
        AcceptButton = ok;
        CancelButton = cancel;
    }
}

internal sealed class MacroManagerDialog : StyledDialog
{
    private readonly ListBox list = new() { Dock = DockStyle.Fill, Height = 184, IntegralHeight = false, Margin = new Padding(0, 0, 0, 8) };
    private readonly MacroController macros;
    private readonly Button rename, remove;
    public MacroManagerDialog(MacroController macros) : base("저장된 매크로 관리", 448)
    {
        this.macros = macros;
        Body.Add(DialogStyle.Label("저장된 매크로", 0, false));
        Body.Add(list);
        var close = DialogStyle.Button("닫기", DialogResult.OK);
        rename = DialogStyle.Button("이름 변경", DialogResult.None);
        remove = DialogStyle.Button("삭제", DialogResult.None);
        Body.Add(DialogStyle.Footer(true, close, remove, rename));
        AcceptButton = CancelButton = close;
        // The rename and delete buttons use DialogResult.None so clicking them leaves the dialog
        // open.
        rename.Click += (_, _) =>
        {
            if (list.SelectedItem is not SavedMacro macro) return;
            string next = Dialogs.Input(this, "매크로 이름 변경", "새 이름", macro.Name);
            // A null result from the input box means it was cancelled.
            if (next == null) return;
            // Errors from renaming, such as a name the controller rejects, are shown in a message
            // box and the dialog stays open.
            try { macros.Rename(macro.Id, next); FillList(); } catch (Exception ex) { Dialogs.Message(this, ex.Message, "매크로", MessageBoxButtons.OK, MessageBoxIcon.None); }
        };
        remove.Click += (_, _) => { if (list.SelectedItem is SavedMacro macro) { macros.Delete(macro.Id); FillList(); } };
        FillList();
    }
    private void FillList()
    {
        list.Items.Clear();
        list.Items.AddRange(macros.Saved.Cast<object>().ToArray());
        // The list height tracks the item count within the range 80 to 184. Example: 3 items give
        // 68, which clamps to 80; 10 items give 208, which clamps to 184.
        int logical = Math.Clamp(list.Items.Count * 20 + 8, 80, 184);
        // The height is scaled to device units once a handle exists; before that, the logical
        // value is used as is.
        list.Height = IsHandleCreated ? LogicalToDeviceUnits(logical) : logical;
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        rename.Enabled = remove.Enabled = list.Items.Count > 0;
    }
}
