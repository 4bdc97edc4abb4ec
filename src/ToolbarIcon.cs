using System.Runtime.CompilerServices;

namespace LitePad;

/// <summary>
/// Enumerates all toolbar icons.
/// </summary>
enum ToolbarIcon
{
    /// <summary>
    /// Members are listed in the fixed order the toolbar icons appear.
    /// </summary>
    NewFile,
    Open,
    Save,
    Find,
    Replace,
    Format,
    Compare,
    Source,
    Preview,
    Split,
    Monitor,
    FollowTail,
    Stop,
    Play,
    Repeat,
    Help,
}
