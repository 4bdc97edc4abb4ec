using System.Runtime.InteropServices;

namespace LitePad;

sealed partial class MacroController
{
    /// <summary>
    /// Turns an editor's SCN_MACRORECORD into a step. The text behind lParam lives only during the
    /// notification, so string commands get a copy of it and LParam 0; a typed CR, LF or CR then LF becomes
    /// one NEWLINE so the macro follows the target document's EOL mode.
    /// </summary>
    void Capture(Sci editor, int message, long wParam, long lParam)
    {
        if (!IsRecording || IsPlaying || suppressed > 0 || !editors.TryGetValue(editor, out var state) || !state.CanCapture()) return;
        if (!MacroCommands.Allowed.Contains(message)) return;
        byte[]? data = null;
        if (MacroCommands.StringCommands.Contains(message))
        {
            if (message is 2001 or 2282) { data = new byte[wParam]; Marshal.Copy((nint)lParam, data, 0, data.Length); }
            else
            {
                int length = 0;
                while (Marshal.ReadByte((nint)lParam, length) != 0) length++;
                data = new byte[length]; Marshal.Copy((nint)lParam, data, 0, length);
            }
            if (message == 2170 && data is [13] or [10] or [13, 10])
            {
                // The LF of a CR then LF pair was already recorded with the CR.
                if (data is [10] && precedingCr) { precedingCr = false; return; }
                RecordAction(new() { Message = 2329 });
                precedingCr = data is [13];
                return;
            }
        }
        RecordAction(new() { Kind = MacroStepKind.Command, Message = message, WParam = wParam, Data = data });
    }
}
