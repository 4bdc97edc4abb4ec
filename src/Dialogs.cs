/*
 * Static helpers build a modal dialog, show it, dispose it and hand back its result, returning
 * null when the user does not confirm. Two dialog classes supply inputs: a single text box, and a
 * column editor offering either fixed text or a number sequence with start and step. Layout goes
 * through the shared StyledDialog base and DialogStyle helpers.
 */
namespace LitePad;

internal static class Dialogs
{
    public static string? Input(IWin32Window? owner, string title, string label, string initial = "")
    {
        using var d = new InputDialog(title, label, initial);
        return d.ShowDialog(owner) == DialogResult.OK ? d.Value : null;
    }
    /// <summary>
    /// The dialog's tuple converts by position, so its first element, named wholeColumn there,
    /// arrives as Number here.
    /// </summary>
    public static (bool Number, string Text, long Start, long Increment)? Column(IWin32Window? owner)
    {
        using var d = new ColumnDialog();
        return d.ShowDialog(owner) == DialogResult.OK ? d.Value : null;
    }
    public static void About(IWin32Window? owner)
    {
        using var d = new AboutDialog();
        d.ShowDialog(owner);
    }
    /// <summary>
    /// Uses whichever form is active as owner; when none is, the dialog is shown unowned.
    /// </summary>
    public static DialogResult Message(string text, string title = "LitePad", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None) =>
        Message(Form.ActiveForm, text, title, buttons, icon);
    public static DialogResult Message(IWin32Window? owner, string text, string title = "LitePad", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        using var d = new MessageDialog(text, title, buttons, icon);
        return owner is null ? d.ShowDialog() : d.ShowDialog(owner);
    }
}
sealed class InputDialog : StyledDialog
{
    private readonly TextBox input;
    public string Value => input.Text;
    public InputDialog(string title, string label, string initial = "") : base(title, 448)
    {
        DialogStyle.Add(Body, DialogStyle.Label(label, ContentWidth));
        input = new TextBox { Text = initial, Dock = DockStyle.Top, Margin = new(0, 0, 0, 8) };
        DialogStyle.Add(Body, input);
        var ok = DialogStyle.Button("확인", DialogResult.OK);
        var cancel = DialogStyle.Button("취소", DialogResult.Cancel);
        DialogStyle.Add(Body, DialogStyle.Footer(true, cancel, ok));
        AcceptButton = ok;
        CancelButton = cancel;
        // Focus and selection are set on Shown because the text box is not yet visible in the
        // constructor; selecting all lets typing replace the initial text.
        Shown += (_, _) => { input.Focus(); input.SelectAll(); };
    }
}
sealed class ColumnDialog : StyledDialog
{
    /// <summary>
    /// NumericUpDown values are decimals; with no decimal places they hold whole numbers within
    /// ±1,000,000,000, which fit in long.
    /// </summary>
    public (bool wholeColumn, string text, long start, long step) Value =>
    (number.Checked, text.Text, (long)start.Value, (long)step.Value);
    private readonly CheckBox number = new() { Text = "숫자 연속 입력", AutoSize = true, Margin = new(0, 0, 0, 8) };
    private readonly TextBox text = new() { PlaceholderText = "선택한 모든 행에 넣을 문자열", Dock = DockStyle.Top, Margin = new(0, 0, 0, 12) };
    /// <summary>
    /// start and step begin disabled to match the unchecked box.
    /// </summary>
    private readonly NumericUpDown start = new() { Minimum = -1_000_000_000, Maximum = 1_000_000_000, Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, Enabled = false };
    private readonly NumericUpDown step = new() { Minimum = -1_000_000_000, Maximum = 1_000_000_000, Value = 1, Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, Enabled = false };
    public ColumnDialog() : base("열 편집기", 448)
    {
        DialogStyle.Add(Body, number);
        DialogStyle.Add(Body, text);
        // Two rows of two equal columns: labels above, inputs below; start's right margin and
        // step's left margin give a 16-pixel gap.
        var numbers = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 2, Margin = new(0, 0, 0, 8) };
        numbers.ColumnStyles.Add(new(SizeType.Percent, 50));
        numbers.ColumnStyles.Add(new(SizeType.Percent, 50));
        numbers.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        numbers.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        numbers.Controls.Add(DialogStyle.Label("시작 값", 0), 0, 0);
        var stepLabel = DialogStyle.Label("증가 값", 0); stepLabel.Margin = new(8, 0, 0, 8); numbers.Controls.Add(stepLabel, 1, 0);
        start.Margin = new(0, 0, 8, 0); step.Margin = new(8, 0, 0, 0); numbers.Controls.Add(start, 0, 1); numbers.Controls.Add(step, 1, 1);
        DialogStyle.Add(Body, numbers);
        // Only one input mode is enabled at a time: fixed text when unchecked, start and step when
        // checked.
        number.CheckedChanged += (_, _) => { text.Enabled = !number.Checked; start.Enabled = step.Enabled = number.Checked; };
        var ok = DialogStyle.Button("적용", DialogResult.OK);
        var cancel = DialogStyle.Button("취소", DialogResult.Cancel);
        DialogStyle.Add(Body, DialogStyle.Footer(true, cancel, ok));
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
