/*
 * Runs the main window of a tabbed text and hex editor. It builds the menus, toolbar and status
 * bar, keeps the list of open documents in step with the tab pages, and sends commands to the
 * current document's editor, hex view or preview surface. Loading, saving, reloading and starting
 * a log monitor all set the shared busy flag and disable the page while they await; the timers,
 * the close handler and the file checks skip their work while that flag, startup, closing or macro
 * playback is active. On first show it reads the session store, then rewrites it every three
 * seconds and again on close, so unsaved tabs come back on the next start. Macro recording and
 * playback go through a MacroController, and its StateChanged event refreshes which controls are
 * enabled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LitePad;

/// <summary>
/// Owns the whole document set; other windows reach it through Current, Documents, Macros, Guard
/// and the reload and monitoring methods.
/// </summary>
internal sealed class MainForm : Form
{
    // The fixed item height keeps room for the tab icon; Mono otherwise recomputes it from the font alone.
    readonly TabControl tabs = new() { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, Padding = new Point(32, 7), ItemSize = new Size(0, 30) };
    /// <summary>
    /// Cached in each page's Tag so that UpdateStatus repaints a tab header only when its name or
    /// dirty flag has changed. Record struct equality compares both fields.
    /// </summary>
    private readonly record struct TabHeaderState(string Name, bool Dirty);
    readonly UiImages uiImages = new();
    readonly ToolbarIcons toolbarArtwork = new();
    /// <summary>
    /// Runs parallel to tabs.TabPages: each Document owns its Page, and Current, DrawTab and
    /// MouseDown find a document by matching its page. Every removal path takes the document out of
    /// this list and removes its page.
    /// </summary>
    readonly List<Document> docs = [];
    /// <summary>
    /// Session entries that failed to restore. They are handed back to every SaveAsync on the store
    /// so they stay in later backups, and while the list is non-empty the recovery label reads "일부
    /// 복원 보류".
    /// </summary>
    readonly List<SessionDocument> unavailable = [];
    /// <summary>
    /// Tabs marked for line comparison, toggled by Ctrl+click, the tab menu or the tool menu. The
    /// set has no size limit, but CompareAsync runs only when it holds exactly two.
    /// </summary>
    readonly HashSet<Document> compare = [];
    readonly Languages languages = new();
    /// <summary>
    /// Not readonly because RestoreAsync swaps in a store at a new folder when the old session
    /// cannot be read, so later backups do not overwrite what is left there.
    /// </summary>
    SessionStore store;
    readonly WindowPlacementStore windowPlacement;
    /// <summary>
    /// Set by OnResize to every state except Minimized, so the placement saved on close never
    /// records a minimized window.
    /// </summary>
    FormWindowState lastVisibleWindowState;
    readonly StatusStrip status = new() { BackColor = Color.FromArgb(240, 245, 244) };
    readonly ToolStripStatusLabel statusFile = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly ToolStripStatusLabel statusPosition = new();
    readonly ToolStripStatusLabel statusEncoding = new();
    readonly ToolStripStatusLabel statusLanguage = new();
    readonly ToolStripStatusLabel statusMode = new();
    readonly ToolStripStatusLabel statusRecovery = new() { Text = "세션 자동 복원", ForeColor = Color.FromArgb(0, 119, 103) };
    /// <summary>
    /// Drives BackupAsync every 3000 ms once startup has finished. Each tick is skipped while
    /// another backup is still running.
    /// </summary>
    readonly System.Windows.Forms.Timer backupTimer = new() { Interval = 3000 };
    readonly MenuStrip menu = new() { Padding = new Padding(8, 3, 8, 3) };
    readonly ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(9, 6, 9, 6), BackColor = Color.FromArgb(248, 250, 249) };
    readonly ToolStripButton sourceButton = new("원문");
    readonly ToolStripButton previewButton = new("미리보기");
    readonly ToolStripButton splitButton = new("분할 보기");
    readonly MacroController macros;
    readonly ToolStripMenuItem autoIndentItem = new("자동 들여쓰기") { Checked = true, CheckOnClick = true };
    /// <summary>
    /// Holds the real setting. The menu check is only a view of it and is put back to this value
    /// when a click arrives during busy work or playback.
    /// </summary>
    bool autoIndent = true;
    readonly ToolStripButton macroRecordButton = new("녹화");
    readonly ToolStripButton macroStopButton = new("■ 중지");
    readonly ToolStripButton macroPlayButton = new("▶ 매크로");
    readonly ToolStripButton macroRepeatButton = new("매크로 반복 실행") { AutoSize = true };
    readonly ToolStripMenuItem macroMenu = new("매크로(&M)");
    readonly ToolStripMenuItem savedMacroMenu = new("저장된 매크로 실행");
    readonly ToolStripStatusLabel macroStatus = new() { ForeColor = Color.FromArgb(0, 120, 105) };
    ToolStripMenuItem macroRecordItem, macroStopItem, macroPlayItem, macroRepeatItem, macroSaveItem, macroManageItem;
    /// <summary>
    /// The last playback task. OnClosing awaits it after cancelling, so the final backup does not
    /// run while a macro is still editing.
    /// </summary>
    Task<MacroRunResult> macroPlayback;
    /// <summary>
    /// Saved macros joined as "id:name|id:name". The saved-macro submenu is rebuilt only when this
    /// string changes.
    /// </summary>
    string savedMacroSignature = "";
    /// <summary>
    /// Nullable so the first UpdateMacroUi call always applies the menu and toolbar enable states,
    /// because null equals neither true nor false.
    /// </summary>
    bool? controlsInPlayback;
    FindForm find;
    Task backup;
    /// <summary>
    /// starting stays true until StartAsync's restore ends; closing is set for the length of the
    /// shutdown pass; allowClose lets the second Close through OnClosing; busy marks a load, save,
    /// reload or monitor start in progress.
    /// </summary>
    bool starting = true, closing, allowClose, whiteSpace, eolVisible, controlVisible, busy;
    /// <summary>
    /// Numbers unnamed documents "새 문서 1", "새 문서 2" and so on. The counter is never decreased, so a
    /// name is not reused after its tab closes.
    /// </summary>
    int untitled;
    readonly string[] initialFiles;
    readonly bool demo;
    /// <summary>
    /// Completed in StartAsync's finally block, so waiting callers are released even when the
    /// restore fails.
    /// </summary>
    readonly TaskCompletionSource ready = new();
    readonly System.Windows.Forms.Timer fileMonitorTimer = new() { Interval = 1000 };
    readonly ToolStripButton monitorButton = new("로그 모니터링");
    readonly ToolStripButton followTailButton = new("끝 따라가기");
    readonly ToolStripStatusLabel monitorStatusLabel = new();
    ToolStripMenuItem monitorMenuItem, followTailMenuItem;
    /// <summary>
    /// Reentrancy flags. CheckExternalChangesAsync and PollMonitorsAsync each return at once while
    /// either flag is set, so their awaits never interleave.
    /// </summary>
    bool checkingFiles, pollingFiles;
    /// <summary>
    /// When set, this replaces both built-in dialogs and is also asked about deleted files. A true
    /// answer reloads only if the file still exists.
    /// </summary>
    internal Func<Document, FileState, bool> ExternalReloadPrompt;
    public MacroController Macros => macros;
    /// <summary>
    /// Null when no tab is selected or when the selected page belongs to no document, for example
    /// while a page is being removed.
    /// </summary>
    public Document Current => tabs.SelectedTab is { } page ? docs.FirstOrDefault(x => x.Page == page) : null;
    public Task Ready => ready.Task;
    public IReadOnlyList<Document> Documents => docs;
    /// <summary>
    /// Wires the controls and events; loading waits for the Shown event, which runs StartAsync.
    /// </summary>
    public MainForm(string profile, string[] files, bool demo = false)
    {
        // The session store, the window placement and the macro controller all keep their data
        // under the same profile.
        store = new(profile); windowPlacement = new(profile); macros = new(profile);
        initialFiles = files; this.demo = demo; Text = "LitePad"; Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "data", "LitePad.ico")); Width = 1320; Height = 850; MinimumSize = new Size(800, 500); StartPosition = FormStartPosition.CenterScreen; Font = new Font("맑은 고딕", 9F); BackColor = Color.White; AllowDrop = true; KeyPreview = true;
        // The menu is built before the toolbar and status bar because UpdateMacroUi, run a few
        // lines below, touches items both builders create.
        BuildMenu(); BuildToolbar();
        status.Items.Add(monitorStatusLabel);
        // The monitor label goes first and the macro label last, around the standard labels; the
        // Spring file label takes up the remaining width.
        status.Items.AddRange([statusFile, statusPosition, statusEncoding, statusLanguage, statusMode, statusRecovery]);
        status.Items.Add(macroStatus);
        macros.StateChanged += UpdateMacroUi;
        UpdateMacroUi();
        // Docking handles the last-added control first, so the status strip takes the bottom, the
        // menu takes the top, the toolbar sits under the menu and the tabs fill what is left.
        Controls.Add(tabs); Controls.Add(toolbar); Controls.Add(menu); Controls.Add(status); MainMenuStrip = menu; menu.Dock = toolbar.Dock = DockStyle.Top; status.Dock = DockStyle.Bottom;
        // On a tab change, the status, the find window's search target and the keyboard focus all
        // follow the newly selected document.
        tabs.DrawItem += DrawTab; tabs.SelectedIndexChanged += (_, _) => { UpdateStatus(); find?.UpdateSearchContext(); Current?.Editor?.Focus(); Current?.Hex?.Focus(); };
        // Finds the header under the pointer. A middle click, or a left click inside the
        // right-hand 24 logical units where DrawTab paints "×", closes the tab. Ctrl+left toggles
        // compare membership: Add returns false for a tab already in the set, so Remove runs
        // instead. A right click selects the tab and shows its menu; that menu is disposed through
        // BeginInvoke so it is not torn down while its own closing is still being handled.
        tabs.MouseDown += (_, e) => { for (var i = 0; i < tabs.TabCount; i++) { var r = tabs.GetTabRect(i); if (r.Contains(e.Location)) { var d = docs.First(x => x.Page == tabs.TabPages[i]); if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Left && e.X > r.Right - LogicalToDeviceUnits(24)) _ = CloseTabAsync(d); else if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) != 0) { _ = compare.Add(d) || compare.Remove(d); tabs.Invalidate(); } else if (e.Button == MouseButtons.Right) { tabs.SelectedTab = d.Page; var tabMenu = TabMenu(d); tabMenu.Closed += (_, _) => BeginInvoke(new Action(tabMenu.Dispose)); tabMenu.Show(tabs, e.Location); } break; } } };
        DragEnter += static (_, e) => { if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy; };
        // Dropped files are opened one at a time, and each runs inside its own Guard, so one bad
        // file reports its error without stopping the rest.
        DragDrop += async (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] files) foreach (var f in files) await Guard(() => OpenAsync(f)); };
        // Each tick does nothing during startup, busy work, closing, playback or an unfinished
        // backup. A failed backup turns the recovery label orange, and the next tick tries again.
        backupTimer.Tick += async (_, _) => { if (starting || busy || closing || macros.IsPlaying || backup?.IsCompleted == false) return; try { backup = BackupAsync(); await backup; } catch (Exception) { statusRecovery.Text = "백업 재시도 대기"; statusRecovery.ForeColor = Color.DarkOrange; } };
        Shown += async (_, _) => await StartAsync();
        FormClosing += OnClosing;
        // Every time the window gains focus, open files are compared against their state on disk.
        Activated += async (_, _) => await CheckExternalChangesAsync();
        fileMonitorTimer.Tick += async (_, _) => await PollMonitorsAsync();
        statusEncoding.IsLink = true; statusEncoding.Click += (_, _) => ShowEncodingMenu();
        // Index 6 is the language menu, counting the top-level menus in the order BuildMenu adds
        // them; the encoding menu is index 5.
        statusLanguage.IsLink = true; statusLanguage.Click += (_, _) => menu.Items[6].Select();
    }

    /// <summary>
    /// Root adds a top-level menu. Most commands go through mo, which attaches an optional
    /// shortcut, ignores clicks while busy and turns thrown exceptions into warning dialogs.
    /// </summary>
    void BuildMenu()
    {
        ToolStripMenuItem Root(string title) { var item = new ToolStripMenuItem(title); menu.Items.Add(item); return item; }
        var file = Root("파일(&F)");
        // Task-returning commands are passed to mo as Actions, so their tasks are not awaited
        // there. Guard shows errors that arise after an await, while Try sees only what is thrown
        // synchronously.
        mo(file, "새 문서", () => NewDocument(), Keys.Control | Keys.N); mo(file, "열기…", () => ChooseOpenAsync(), Keys.Control | Keys.O); mo(file, "저장", () => Guard(() => SaveAsync(Current)), Keys.Control | Keys.S); mo(file, "다른 이름으로 저장…", () => Guard(() => SaveAsync(Current, true)), Keys.Control | Keys.Alt | Keys.S); mo(file, "모두 저장", () => Guard(SaveAllAsync), Keys.Control | Keys.Shift | Keys.S);
        file.DropDownItems.Add(new ToolStripSeparator()); mo(file, "현재 탭 닫기", () => CloseTabAsync(Current), Keys.Control | Keys.W); mo(file, "종료", Close, Keys.Alt | Keys.F4);
        var edit = Root("편집(&E)");
        mo(edit, "실행 취소", () => Edit(SciMessage.Undo), Keys.Control | Keys.Z); mo(edit, "다시 실행", () => Edit(SciMessage.Redo), Keys.Control | Keys.Y);
        edit.DropDownItems.Add(new ToolStripSeparator());
        mo(edit, "잘라내기", () => Edit(SciMessage.Cut), Keys.Control | Keys.X); mo(edit, "복사", () => Edit(SciMessage.Copy), Keys.Control | Keys.C); mo(edit, "붙여넣기", () => Edit(SciMessage.Paste), Keys.Control | Keys.V); mo(edit, "모두 선택", () => Edit(SciMessage.SelectAll), Keys.Control | Keys.A);
        edit.DropDownItems.Add(new ToolStripSeparator());
        // Sorting has no shortcut. Like the other commands, it records its own macro step inside
        // SortLines.
        mo(edit, "선택 / 현재 줄 복제", () => Edit(SciMessage.Duplicate), Keys.Control | Keys.D); mo(edit, "현재 줄 삭제", () => Edit(SciMessage.DeleteLine), Keys.Control | Keys.L); mo(edit, "줄 위로 이동", () => Edit(SciMessage.MoveUp), Keys.Control | Keys.Shift | Keys.Up); mo(edit, "줄 아래로 이동", () => Edit(SciMessage.MoveDown), Keys.Control | Keys.Shift | Keys.Down); mo(edit, "선택 줄 오름차순 정렬", () => SortLines(false)); mo(edit, "선택 줄 내림차순 정렬", () => SortLines(true));
        edit.DropDownItems.Add(new ToolStripSeparator());
        autoIndentItem.ToolTipText = "Enter를 누르면 윗줄의 탭·공백 들여쓰기를 다음 줄에 이어 줍니다.";
        // Because this item handles its own Click instead of going through mo, it checks busy and
        // playback itself. When they block the change, it undoes the CheckOnClick toggle;
        // otherwise ApplyViews pushes the new value to every editor.
        autoIndentItem.Click += (_, _) => { if (busy || macros.IsPlaying) autoIndentItem.Checked = autoIndent; else { autoIndent = autoIndentItem.Checked; ApplyViews(); } };
        edit.DropDownItems.Add(autoIndentItem);
        // F3 and Shift+F3 call ShowFind with focus off, which only makes sure the find window
        // exists, and then search forward or backward from it.
        var search = Root("검색(&S)"); mo(search, "찾기…", () => ShowFind(false), Keys.Control | Keys.F); mo(search, "바꾸기…", () => ShowFind(true), Keys.Control | Keys.H); mo(search, "다음 찾기", () => { ShowFind(false, false); Guard(() => find.FindNextAsync()); }, Keys.F3); mo(search, "이전 찾기", () => { ShowFind(false, false); Guard(() => find.FindNextAsync(true)); }, Keys.Shift | Keys.F3); mo(search, "줄 / 오프셋 이동…", GoTo, Keys.Control | Keys.G);
        // The preview toggle goes from Preview to Source and from any other mode, including Split,
        // to Preview. F5 falls back to a completed task when there is no surface.
        var view = Root("보기(&V)"); mo(view, "원문 보기", () => Guard(() => ShowDocumentViewAsync(DocumentViewMode.Source))); mo(view, "미리보기 전환", () => Guard(() => ShowDocumentViewAsync(Current?.Surface?.Mode == DocumentViewMode.Preview ? DocumentViewMode.Source : DocumentViewMode.Preview)), Keys.Control | Keys.Shift | Keys.V); mo(view, "좌우 분할 보기", () => Guard(() => ShowDocumentViewAsync(DocumentViewMode.Split)), Keys.Control | Keys.Alt | Keys.V); mo(view, "미리보기 새로고침", () => Guard(() => Current?.Surface?.RefreshAsync(true) ?? Task.CompletedTask), Keys.F5);
        view.DropDownItems.Add(new ToolStripSeparator());
        // "모든 기호 표시" turns all three symbol options on unless all three are already on, in which
        // case it turns them all off. With whitespace on and the other two off, one click leaves
        // all three on. Word wrap switches between modes 0 and 1 on the current editor only.
        mo(view, "공백·탭 표시", () => { whiteSpace = !whiteSpace; ApplyViews(); }).CheckOnClick = true; mo(view, "줄바꿈 문자 표시", () => { eolVisible = !eolVisible; ApplyViews(); }).CheckOnClick = true; mo(view, "제어 문자 표시", () => { controlVisible = !controlVisible; ApplyViews(); }).CheckOnClick = true; mo(view, "모든 기호 표시", () => { whiteSpace = eolVisible = controlVisible = !(whiteSpace && eolVisible && controlVisible); ApplyViews(); }); mo(view, "자동 줄바꿈", () => { var e = Current?.Editor; e?.Call(SciMessage.SetWrapMode, e.Call(SciMessage.GetWrapMode) == 0 ? 1 : 0); }); mo(view, "확대", () => Edit(SciMessage.ZoomIn), Keys.Control | Keys.Add); mo(view, "축소", () => Edit(SciMessage.ZoomOut), Keys.Control | Keys.Subtract); mo(view, "기본 배율", () => Current?.Editor?.Call(SciMessage.SetZoom), Keys.Control | Keys.NumPad0);
        BuildFoldingMenu(view);
        view.DropDownItems.Add(new ToolStripSeparator());
        // Both reopen commands work only on saved, clean documents; see ReopenAsync.
        mo(view, "Hex로 다시 열기", () => Guard(() => ReopenAsync(true))); mo(view, "텍스트로 다시 열기", () => Guard(() => ReopenAsync(false)));
        BuildFileWatchingMenu(view);
        var multi = Root("다중 편집(&U)"); mo(multi, "세로 선택: Alt + 마우스 드래그", () => Dialogs.Message("Alt + 드래그: 세로 선택\nAlt + Shift + 방향키: 키보드 세로 선택\nCtrl + 클릭: 커서 추가\n여러 커서를 만든 뒤 입력하면 함께 편집됩니다.", "다중 편집")); mo(multi, "같은 단어 다음 항목 추가", () => Edit(SciMessage.AddWordSelection), Keys.Control | Keys.Alt | Keys.Down); mo(multi, "같은 단어 모두 선택", () => Edit(SciMessage.SelectAllWordMatches), Keys.Control | Keys.Shift | Keys.L); mo(multi, "열 편집기…", ColumnEdit, Keys.Alt | Keys.C);
        var encoding = Root("인코딩(&C)");
        var reopen = new ToolStripMenuItem("이 인코딩으로 다시 열기");
        var convert = new ToolStripMenuItem("저장 인코딩 변환");
        encoding.DropDownItems.AddRange([reopen, convert]);
        // Each encoding gets a reopen entry and a save-conversion entry, each capturing its own
        // choice.
        foreach (var choice in FileTypes.Encodings)
        {
            // Reinterprets the bytes on disk in the chosen encoding and discards any unsaved text
            // after asking.
            mo(reopen, choice.Name, () => Guard(() => ReloadEncodingAsync(choice)));
            // Changes only the encoding used at the next save; the text on screen is not reloaded.
            // Strict is read first, so if that getter throws, it does so before the document is
            // changed.
            mo(convert, choice.Name, () => { if (Current?.Editor is null) return; _ = choice.Strict; Current.Encoding = choice; Current.EncodingChanged = true; UpdateStatus(); });
        }
        var eol = new ToolStripMenuItem("줄바꿈 변환");
        encoding.DropDownItems.Add(eol);
        // The codes 0, 2 and 1 match the ones UpdateStatus maps back to CRLF, LF and CR. The step
        // is recorded for macros first; then the existing line ends are converted and the mode for
        // new lines is set.
        foreach (var (name, mode) in new[] { ("Windows CRLF", 0), ("Unix LF", 2), ("Mac CR", 1) })
            mo(eol, name, () => { macros.RecordAction(new() { Kind = MacroStepKind.ConvertEol, WParam = mode }); Current?.Editor?.Call(SciMessage.ConvertEols, mode); Current?.Editor?.Call(SciMessage.SetEOLMode, mode); UpdateStatus(); });
        var lang = Root("언어(&L)");
        // Languages are grouped into submenus by the upper-cased first letter of their display
        // name, in display-name order.
        foreach (var group in languages.Items.OrderBy(x => x.Display).GroupBy(x => char.ToUpperInvariant(x.Display[0])))
        {
            var item = new ToolStripMenuItem(group.Key.ToString());
            lang.DropDownItems.Add(item);
            // Stores the language name on the document, which is how the session keeps it, and
            // reapplies highlighting straight away.
            foreach (var l in group) mo(item, l.Display, () => { if (Current?.Editor is null) return; Current.Language = l.Name; languages.Apply(Current.Editor, l.Name); UpdateStatus(); });
        }
        menu.Items.Add(macroMenu);
        // These item fields are kept so that UpdateMacroUi can copy each toolbar button's enable
        // state to its menu twin.
        macroRecordItem = mo(macroMenu, "녹화 시작 / 중지", () => Guard(ToggleMacroRecordingAsync), Keys.Control | Keys.Shift | Keys.R);
        // One command serves both cases: it ends a recording if one is running, and otherwise
        // cancels playback.
        macroStopItem = mo(macroMenu, "녹화 / 실행 중지", () => { if (macros.IsRecording) Try(macros.Stop); else macros.Cancel(); });
        macroPlayItem = mo(macroMenu, "현재 녹화 실행", () => Guard(() => PlayMacroAsync()), Keys.Control | Keys.Shift | Keys.P);
        macroRepeatItem = mo(macroMenu, "여러 번 실행…", () => Guard(RepeatMacroAsync), Keys.Control | Keys.Alt | Keys.Shift | Keys.P);
        macroSaveItem = mo(macroMenu, "현재 녹화 저장…", SaveRecordedMacro);
        macroMenu.DropDownItems.Add(new ToolStripSeparator());
        macroMenu.DropDownItems.Add(savedMacroMenu);
        // The manager dialog edits the saved list. UpdateMacroUi notices the change through the
        // signature and rebuilds the submenu.
        macroManageItem = mo(macroMenu, "저장된 매크로 관리…", () => { using var dialog = new MacroManagerDialog(macros); dialog.ShowDialog(this); });
        // The compare toggle uses the same Add-or-Remove idiom as Ctrl+click on a tab.
        var tool = Root("도구(&T)"); mo(tool, "문서 / 선택 영역 정렬", () => Guard(FormatAsync), Keys.Control | Keys.Alt | Keys.F); mo(tool, "이 탭을 비교 대상으로 선택", () => { if (Current is null) return; _ = compare.Add(Current) || compare.Remove(Current); tabs.Invalidate(); }); mo(tool, "선택한 두 탭 줄 비교", () => Guard(CompareAsync), Keys.Control | Keys.Alt | Keys.C); mo(tool, "Hex SHA-256…", () => Guard(HashAsync));
        // Opens the folder that holds the session backups.
        tool.DropDownItems.Add(new ToolStripSeparator()); mo(tool, "복원 파일 폴더 열기", () => Process.Start(new ProcessStartInfo("explorer.exe", store.DirectoryPath) { UseShellExecute = true })); mo(tool, "LitePad 정보", () => Dialogs.About(this));
    }

    /// <summary>
    /// Configure gives each button an image-only look and keeps the name for accessibility and the
    /// tooltip. Artwork is requested at 64 px and scaled down to the 24×24 strip size. The record
    /// button gets no artwork here, because UpdateMacroUi sets its image to match the recording
    /// state.
    /// </summary>
    void BuildToolbar()
    {
        void Configure(ToolStripButton button, string name, ToolbarIcon? icon, string tooltip)
        {
            button.Text = name;
            button.DisplayStyle = ToolStripItemDisplayStyle.Image;
            button.ImageScaling = ToolStripItemImageScaling.SizeToFit;
            button.AutoSize = true;
            button.Padding = new Padding(5);
            button.Margin = new Padding(2, 0, 2, 0);
            button.AccessibleName = name;
            button.ToolTipText = tooltip;
            if (icon is { } value) button.Image = toolbarArtwork.Get(value, 64);
        }
        void Button(string name, ToolbarIcon icon, string tooltip, Action action)
        {
            var b = new ToolStripButton();
            Configure(b, name, icon, tooltip);
            // The same busy gate as mo, so toolbar and menu refuse commands under the same
            // condition.
            b.Click += (_, _) => { if (!busy) Try(action); };
            toolbar.Items.Add(b);
        }
        toolbar.ImageScalingSize = new Size(24, 24);
        toolbar.ShowItemToolTips = true;
        Button("새 문서", ToolbarIcon.NewFile, "새 문서 (Ctrl+N)", () => NewDocument());
        Button("열기", ToolbarIcon.Open, "파일 열기 (Ctrl+O)", () => ChooseOpenAsync());
        Button("저장", ToolbarIcon.Save, "저장 (Ctrl+S)", () => Guard(() => SaveAsync(Current)));
        toolbar.Items.Add(new ToolStripSeparator());
        Button("찾기", ToolbarIcon.Find, "찾기 (Ctrl+F)", () => ShowFind(false));
        Button("바꾸기", ToolbarIcon.Replace, "바꾸기 (Ctrl+H)", () => ShowFind(true));
        toolbar.Items.Add(new ToolStripSeparator());
        Button("문서 정렬", ToolbarIcon.Format, "문서 / 선택 영역 정렬 (Ctrl+Alt+F)", () => Guard(FormatAsync));
        Button("탭 비교", ToolbarIcon.Compare, "선택한 두 탭 줄 비교 (Ctrl+Alt+C)", () => Guard(CompareAsync));
        toolbar.Items.Add(new ToolStripSeparator());
        // The three view buttons are fields because UpdateStatus checks the one that matches the
        // current document's mode.
        sourceButton.Click += (_, _) => Guard(() => ShowDocumentViewAsync(DocumentViewMode.Source));
        previewButton.Click += (_, _) => Guard(() => ShowDocumentViewAsync(DocumentViewMode.Preview));
        splitButton.Click += (_, _) => Guard(() => ShowDocumentViewAsync(DocumentViewMode.Split));
        Configure(sourceButton, "원문", ToolbarIcon.Source, "원문 보기");
        Configure(previewButton, "미리보기", ToolbarIcon.Preview, "Markdown / HTML / SVG 미리보기 (Ctrl+Shift+V)");
        Configure(splitButton, "분할 보기", ToolbarIcon.Split, "원문과 미리보기 나란히 (Ctrl+Alt+V)");
        toolbar.Items.AddRange([sourceButton, previewButton, splitButton]);
        // The monitoring buttons are enabled and checked by UpdateFileWatchingUi, not here.
        monitorButton.Click += (_, _) => Guard(ToggleCurrentMonitoringAsync);
        followTailButton.Click += (_, _) => ToggleFollowTail();
        Configure(monitorButton, "로그 모니터링", ToolbarIcon.Monitor, "로그 모니터링 — 현재 텍스트 파일을 읽기 전용으로 모니터링");
        Configure(followTailButton, "끝 따라가기", ToolbarIcon.FollowTail, "끝 따라가기 — 새 로그가 추가되면 끝으로 이동. 끄면 현재 분석 위치 유지");
        toolbar.Items.AddRange([monitorButton, followTailButton]);
        toolbar.Items.Add(new ToolStripSeparator());
        // The macro buttons are wired directly rather than through Button, so they skip the busy
        // gate; UpdateMacroUi controls when they are enabled.
        macroRecordButton.Click += (_, _) => Guard(ToggleMacroRecordingAsync);
        macroStopButton.Click += (_, _) => { if (macros.IsRecording) Try(macros.Stop); else macros.Cancel(); };
        macroPlayButton.Click += (_, _) => Guard(() => PlayMacroAsync());
        macroRepeatButton.Click += (_, _) => Guard(RepeatMacroAsync);
        Configure(macroRecordButton, "녹화", null, "매크로 녹화 시작 / 중지 (Ctrl+Shift+R)");
        Configure(macroStopButton, "중지", ToolbarIcon.Stop, "매크로 녹화 / 실행 중지 (실행 중 Esc)");
        Configure(macroPlayButton, "매크로 실행", ToolbarIcon.Play, "현재 매크로 실행 (Ctrl+Shift+P)");
        Configure(macroRepeatButton, "매크로 반복 실행", ToolbarIcon.Repeat, "매크로 반복 실행: 횟수 지정 / 문서 끝까지 (Ctrl+Alt+Shift+P)");
        toolbar.Items.AddRange([macroRecordButton, macroStopButton, macroPlayButton, macroRepeatButton]);
        toolbar.Items.Add(new ToolStripSeparator());
        // The help text is also the tooltip, so it shows on hover without a click.
        Button("편집 단축키 도움말", ToolbarIcon.Help, "세로 선택: Alt+드래그\n다중 커서: Ctrl+클릭\n비교할 탭 선택: Ctrl+탭 클릭", () => Dialogs.Message(this, "세로 선택: Alt+드래그\n다중 커서: Ctrl+클릭\n비교할 탭 선택: Ctrl+탭 클릭", "편집 단축키"));
    }

    /// <summary>
    /// Built anew for each right click, so the first label reflects compare membership at that
    /// moment. Copying the path does nothing for a document that has never been saved.
    /// </summary>
    private ContextMenuStrip TabMenu(Document d) => new() { Items = { { compare.Contains(d) ? "비교 선택 해제" : "비교 대상으로 선택", null, (_, _) => { _ = compare.Add(d) || compare.Remove(d); tabs.Invalidate(); } }, { "선택한 두 탭 비교", null, (_, _) => Guard(CompareAsync) }, { "전체 경로 복사", null, (_, _) => { if (d.Path != null) Clipboard.SetText(d.Path); } }, { "닫기", null, (_, _) => CloseTabAsync(d) } } };
    /// <summary>
    /// Owner-draws one header: the background, a 3-pixel accent bar on the selected tab, an icon
    /// that depends on the dirty flag, the name with a "✓ " prefix when the tab is marked for
    /// comparison, and a grey "×" in the trailing area that MouseDown treats as the close button.
    /// </summary>
    private void DrawTab(object sender, DrawItemEventArgs e)
    {
        // A page with no document, as during removal, is left undrawn.
        var d = docs.FirstOrDefault(x => x.Page == tabs.TabPages[e.Index]); if (d is null) return;
        var r = tabs.GetTabRect(e.Index); using var bg = new SolidBrush(e.Index == tabs.SelectedIndex ? Color.White : Color.FromArgb(237, 241, 241)); e.Graphics.FillRectangle(bg, r);
        if (e.Index == tabs.SelectedIndex) using (var accent = new SolidBrush(Color.FromArgb(0, 129, 116))) e.Graphics.FillRectangle(accent, r.X, r.Y, r.Width, 3);
        // The icon is 20 logical units high but shrinks to keep 8 units of room. A 30-pixel header
        // at 96 DPI gives min(20, 22) = 20.
        var icon = Math.Min(LogicalToDeviceUnits(20), r.Height - LogicalToDeviceUnits(8));
        var iconPadding = LogicalToDeviceUnits(8);
        var gap = LogicalToDeviceUnits(5);
        var trailing = LogicalToDeviceUnits(24);
        e.Graphics.DrawImageUnscaled(uiImages.DocumentIcon(d.Dirty, icon), r.X + iconPadding, r.Y + (r.Height - icon) / 2);
        var textLeft = r.X + iconPadding + icon + gap;
        var label = (compare.Contains(d) ? "✓ " : "") + d.Name;
        // The text runs from just after the icon to the start of the "×" area, with the width
        // clamped at 0, and is cut with an ellipsis when too long.
        TextRenderer.DrawText(e.Graphics, label, Font, new Rectangle(textLeft, r.Y + 3, Math.Max(0, r.Right - trailing - textLeft), r.Height - 4), Color.FromArgb(43, 52, 63), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, "×", Font, new Rectangle(r.Right - trailing, r.Y, trailing, r.Height), Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Creates the document, adds it to docs and to the tab control, and selects it. A binary
    /// document gets a hex panel; text gets an editor wrapped in a preview-capable surface.
    /// ApplyViews brings the new editor in line with the current symbol and indent settings.
    /// </summary>
    public Document NewDocument(string name = null, bool binary = false)
    {
        var d = new Document { Name = name ?? $"새 문서 {++untitled}" };
        docs.Add(d); tabs.TabPages.Add(d.Page);
        if (binary)
        {
            d.Hex = new HexView(); d.Page.Controls.Add(HexPanel(d.Hex));
            d.Hex.Changed += () => { if (!d.Loading) UpdateStatus(); };
        }
        else
        {
            d.Editor = new Sci { AutoIndent = autoIndent };
            d.Surface = new DocumentSurface(d, store.DirectoryPath); d.Page.Controls.Add(d.Surface);
            // A local link in the preview opens its target, or selects it if it is already open,
            // and shows that document in preview when it can be previewed.
            d.Surface.LocalLinkClicked += path => Guard(async () => { await OpenAsync(path); if (Current?.Surface?.CanPreview == true) await ShowDocumentViewAsync(DocumentViewMode.Preview); });
            // Reading Handle creates the editor's window handle, so Call messages work before the
            // page is ever shown. Change events are ignored while Loading is set, which keeps bulk
            // loads from refreshing the status on each chunk.
            _ = d.Editor.Handle; d.Editor.Changed += () => { if (!d.Loading) UpdateStatus(); }; d.Editor.PositionChanged += () => { if (!d.Loading) UpdateStatus(); };
            languages.Apply(d.Editor, "normal");
            // Steps are recorded only from the current tab, and only when it is neither loading
            // nor monitored.
            macros.Attach(d.Editor, () => !d.Loading && !d.Monitoring && Current == d);
        }
        // The trailing spaces widen the header the tab control measures from this text, which
        // leaves room for the drawn icon and "×".
        d.Page.Text = d.Name + "     "; tabs.SelectedTab = d.Page; ApplyViews(); UpdateStatus(); return d;
    }

    /// <summary>
    /// Puts the hex view on the left and a read-only inspector on the right. The inspector decodes
    /// the bytes at the caret and is refreshed on every hex change or endian toggle.
    /// </summary>
    private Control HexPanel(HexView hex)
    {
        var split = new SplitContainer { Size = new Size(1200, 600), Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, SplitterDistance = 900, Panel2MinSize = 210 };
        var inspector = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(245, 248, 247), Font = new Font("Consolas", 10F) };
        var endian = new CheckBox { Text = "Big endian", Dock = DockStyle.Top, Height = 30, Padding = new Padding(5) };
        var heading = new Label { Text = "데이터 검사", Dock = DockStyle.Top, Height = 37, Padding = new Padding(8), Font = new Font(Font, FontStyle.Bold) };
        split.Panel1.Controls.Add(hex); split.Panel2.Controls.Add(inspector); split.Panel2.Controls.Add(endian); split.Panel2.Controls.Add(heading);
        // A control does not dispose a font it was given, so the two made here go with the panel.
        split.Disposed += (_, _) => { inspector.Font.Dispose(); heading.Font.Dispose(); };
        // Keeps the inspector about 230 pixels wide once the panel is wider than 500.
        split.SizeChanged += (_, _) => { if (split.Width > 500) split.SplitterDistance = split.Width - 230; };
        // Refresh here is the local function below, which hides the form's own Refresh inside this
        // method.
        hex.Changed += Refresh;
        void Refresh()
        {
            // An empty file, or a caret past the last byte, shows only the end-of-file note.
            if (hex.Length == 0 || hex.Caret >= hex.Length) { inspector.Text = "파일 끝"; return; }
            // Reads up to 8 bytes from the caret. With the caret 3 bytes before the end, n is 3:
            // the 16-bit rows get values and the 32- and 64-bit rows show "—".
            int n = (int)Math.Min(8, hex.Length - hex.Caret);
            var bytes = Enumerable.Range(0, n).Select(i => hex.Read(hex.Caret + i)).ToArray();
            // Takes the first count bytes and reverses them when Big endian is checked, before
            // BitConverter reads them in the machine's byte order.
            string V(int count, Func<byte[], string> f)
            {
                if (n < count) return "—";
                var v = bytes.Take(count).ToArray();
                if (endian.Checked) Array.Reverse(v);
                return f(v);
            }
            // Int8 uses an unchecked cast, so 255 shows as -1. G9 and G17 print float and double
            // with enough digits to round-trip.
            inspector.Text = $"\r\n Offset\r\n 0x{hex.Caret:X}\r\n {hex.Caret:N0} (dec)\r\n\r\n UInt8    {bytes[0]}\r\n Int8     {unchecked((sbyte)bytes[0])}\r\n\r\n UInt16\r\n {V(2, b => BitConverter.ToUInt16(b).ToString())}\r\n Int16\r\n {V(2, b => BitConverter.ToInt16(b).ToString())}\r\n\r\n UInt32\r\n {V(4, b => BitConverter.ToUInt32(b).ToString())}\r\n Int32\r\n {V(4, b => BitConverter.ToInt32(b).ToString())}\r\n\r\n UInt64\r\n {V(8, b => BitConverter.ToUInt64(b).ToString())}\r\n\r\n Float32\r\n {V(4, b => BitConverter.ToSingle(b).ToString("G9"))}\r\n Float64\r\n {V(8, b => BitConverter.ToDouble(b).ToString("G17"))}\r\n\r\n {(hex.InsertMode ? "삽입" : "덮어쓰기")} 모드\r\n 수정 바이트: 주황색\r\n\r\n Ctrl+G  오프셋 이동\r\n Ctrl+F  Hex 검색";
        }
        endian.CheckedChanged += (_, _) => Refresh();
        return split;
    }

    /// <summary>
    /// Runs once from Shown. It restores the session (skipped in demo mode), opens the command-line
    /// files, makes sure at least one tab exists and fills the demo text. The timers start only
    /// after the restore, so no backup overwrites the old session before it has been read.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            if (!demo) await RestoreAsync();
            // Each path is guarded separately, so a missing file reports its error and the rest
            // still open.
            foreach (var path in initialFiles) await Guard(() => OpenAsync(path));
            if (docs.Count == 0) NewDocument();
            if (demo)
            {
                // Demo mode replaces the first tab's text with a sample script and renames the tab
                // to match.
                Current.Editor.SetText("// LitePad — 가볍게 쓰는 나만의 편집기\r\n// Alt + 드래그: 세로 선택 · Ctrl + 클릭: 다중 커서\r\n\r\nconst editor = {\r\n    name: \"LitePad\",\r\n    engine: \"Scintilla + Lexilla\",\r\n    features: [\"Text\", \"Hex\", \"Compare\", \"Recovery\"],\r\n    ready: true\r\n};\r\n\r\nfunction welcome(name) {\r\n    return `안녕하세요, ${name}!`;\r\n}\r\n");
                Current.Language = "javascript.js"; Current.Name = "welcome.js"; Current.Page.Text = "welcome.js     "; languages.Apply(Current.Editor, Current.Language); UpdateStatus();
            }
        }
        catch (Exception ex) { Dialogs.Message(ex.Message, "복원 오류 — 기존 백업은 보존됩니다."); statusRecovery.Text = "일부 복원 보류"; if (docs.Count == 0) NewDocument(); }
        finally
        {
            // Cleared in finally, so backups and file checks are allowed even after a failed
            // restore; the catch above has already made sure a tab exists.
            starting = false;
            ready.TrySetResult();
        }
        backupTimer.Start();
        fileMonitorTimer.Start();
        await CheckExternalChangesAsync();
    }

    /// <summary>
    /// Resolves the full path, fails if the file is missing and selects an existing tab for the
    /// same path (compared case-insensitively). Otherwise it creates a tab and loads the file into
    /// it. forceBinary overrides the detected binary flag; forceEncoding overrides the detected
    /// encoding and makes the BOM skip come from MatchingBom. On failure the half-built tab is
    /// removed and disposed before the exception goes on to the caller.
    /// </summary>
    public async Task OpenAsync(string path, bool? forceBinary = null, EncodingChoice forceEncoding = null)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("파일을 찾을 수 없습니다.", path);
        var existing = docs.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (existing != null) { tabs.SelectedTab = existing.Page; return; }
        var key = FileTypes.Detect(path);
        var d = NewDocument(Path.GetFileName(path), forceBinary ?? key.Binary);
        d.Path = path;
        d.Encoding = forceEncoding ?? key.Encoding;
        d.Language = languages.Detect(path);
        // Loading mutes status updates and macro recording, the disabled page blocks input, and
        // busy makes the menus, toolbar and timers stand aside until finally.
        d.Loading = true;
        d.Page.Enabled = false;
        busy = true;
        try
        {
            if (d.Hex is not null) { d.Hex.Open(path); d.Hex.Go(0); }
            else
            {
                // Files over 200 × 1,048,576 bytes count as Large, so a 210,000,000-byte log
                // qualifies.
                d.Editor.Large = new FileInfo(path).Length > 200L * 1048576;
                // Without a forced encoding, the detector's BOM skip is used; with one, only a
                // preamble that the file really starts with is skipped. Progress shows in the file
                // label in MiB.
                await d.Editor.LoadStreamAsync(path, d.Encoding.Strict, forceEncoding is null ? key.Skip : MatchingBom(path, d.Encoding),
                    p => statusFile.Text = $"여는 중: {p / 1048576.0:N1} MiB");
                languages.Apply(d.Editor, d.Language);
            }
            // A text load reports the disk state it read; a hex document takes its stamp from the
            // file afterwards.
            if (d.Editor?.LoadedState is { } state) d.SetDiskState(state);
            else d.RememberStamp();
        }
        catch
        {
            docs.Remove(d); RemovePage(d.Page); d.Dispose(); throw;
        }
        finally
        {
            d.Loading = false;
            d.Page.Enabled = true;
            busy = false;
            UpdateStatus();
        }
    }

    /// <summary>
    /// The active control leaves the page first: when it goes away with its page, Mono's TabControl reads its
    /// selected index before correcting it and throws.
    /// </summary>
    private void RemovePage(TabPage page)
    {
        if (page.Contains(ActiveControl)) ActiveControl = tabs;
        tabs.TabPages.Remove(page);
        // Mono leaves the page that takes the removed one's index hidden, and the focus on the tab strip.
        tabs.SelectedTab?.Show(); Current?.Editor?.Focus(); Current?.Hex?.Focus();
    }

    /// <summary>
    /// Returns the preamble length if the file starts with exactly those bytes, and 0 otherwise. An
    /// encoding with no preamble returns 0 without opening the file, and a file shorter than the
    /// preamble also gives 0 because Read returns fewer bytes.
    /// </summary>
    private static int MatchingBom(string path, EncodingChoice encoding)
    {
        var preamble = encoding.Strict.GetPreamble();
        if (preamble.Length == 0) return 0;
        using var stream = FileState.Open(path);
        var actual = new byte[preamble.Length];
        return stream.Read(actual) == actual.Length && actual.SequenceEqual(preamble) ? preamble.Length : 0;
    }

    /// <summary>
    /// Reads the session, then restores the view flags and each document. A document that fails is
    /// recorded in unavailable, its tab removed and the error collected; the rest carry on. After
    /// selecting the saved active tab, all errors are thrown together so StartAsync can report
    /// them.
    /// </summary>
    private async Task RestoreAsync()
    {
        Session s;
        try
        {
            s = store.Read();
        }
        catch (Exception ex)
        {
            // When the session cannot be read, later backups go to a sibling folder named
            // "new-session-" plus a local timestamp, and the message names both folders. The
            // unreadable session stays where it was.
            var previousDirectory = store.DirectoryPath;
            store = new(Path.Combine(Path.GetDirectoryName(previousDirectory), "new-session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
            throw new IOException($"{ex.Message}\n기존 복원 폴더: {previousDirectory}\n새 작업은 별도 폴더에 보관합니다: {store.DirectoryPath}", ex);
        }
        // A null session means there is nothing saved yet.
        if (s is null) return;
        whiteSpace = s.WhiteSpace; eolVisible = s.EolVisible; controlVisible = s.ControlsVisible; autoIndent = s.AutoIndent; autoIndentItem.Checked = autoIndent;
        var errors = new List<string>();
        foreach (var sd in s.Documents)
        {
            Document d = null;
            try
            {
                // The backup copy of unsaved text is used in preference to the original file.
                var snapshot = sd.Snapshot ?? sd.Path;
                if (snapshot is null || !File.Exists(snapshot)) throw new FileNotFoundException("파일 없음: " + snapshot);
                d = NewDocument(sd.Name, sd.Binary);
                d.Id = sd.Id; d.Path = sd.Path; d.Encoding = sd.Encoding; d.Language = sd.Language; d.Loading = true; d.Page.Enabled = false;
                if (d.Hex is not null)
                {
                    // The hex selection is rebuilt by going to the anchor first and then to the
                    // caret. The flag on the second call is set only when the two positions
                    // differ.
                    d.Hex.Open(snapshot);
                    d.Hex.Go(sd.Anchor);
                    d.Hex.Go(sd.Caret, sd.Anchor != sd.Caret);
                }
                else
                {
                    d.Editor.Large = new FileInfo(snapshot).Length > 200L * 1048576;
                    // Snapshots are read as UTF-8 with no BOM skipped; original files are read in
                    // their saved encoding, with their own preamble skipped when present.
                    await d.Editor.LoadStreamAsync(snapshot, sd.Snapshot is not null ? FileTypes.Utf8.Strict : sd.Encoding.Strict, sd.Snapshot is null ? MatchingBom(snapshot, sd.Encoding) : 0);
                    languages.Apply(d.Editor, sd.Language);
                    d.Editor.Call(SciMessage.SetWrapMode, sd.Wrap ? 1 : 0);
                    d.Editor.Call(SciMessage.SetEOLMode, sd.Eol);
                    d.Editor.Call(SciMessage.SetZoom, sd.Zoom);
                    d.Editor.Select(sd.Anchor, sd.Caret);
                    // Multiple selections replace the single one. The first goes through Select
                    // and the rest through AddSelection, which takes the caret before the anchor.
                    if (sd.Selections.Count > 1)
                    {
                        d.Editor.Call(SciMessage.ClearSelections);
                        for (int i = 0; i < sd.Selections.Count; i++)
                        {
                            var selection = sd.Selections[i];
                            if (i == 0) d.Editor.Select(selection.Anchor, selection.Caret);
                            else d.Editor.Call(SciMessage.AddSelection, selection.Caret, selection.Anchor);
                        }
                    }
                    d.Editor.Call(SciMessage.SetFirstLine, sd.FirstLine);
                }
                // Recovered marks a document whose text came from unsaved work rather than from
                // its file.
                d.Recovered = sd.Dirty;
                // Ties the snapshot to the revision just loaded.
                d.Snapshot = sd.Snapshot; d.SnapshotRevision = d.Revision;
                if (d.Surface?.CanPreview == true) await d.Surface.SetModeAsync(sd.ViewMode);
                // RememberStamp first takes the file's current stamp; for a dirty document the
                // next line replaces it with the saved one.
                d.RememberStamp();
                // A dirty document keeps the stamp and length its unsaved edits were based on, so
                // a file changed while the program was closed still differs from LoadedState and
                // is reported.
                if (sd.Dirty && sd.Stamp != default) { d.Stamp = sd.Stamp; d.OriginalLength = sd.OriginalLength; if (d.LoadedState is { } state) d.LoadedState = state with { WriteTicks = sd.Stamp.Ticks, Length = sd.OriginalLength }; }
            }
            catch (Exception ex)
            {
                unavailable.Add(sd);
                errors.Add(sd.Name + ": " + ex.Message);
                if (d != null) { docs.Remove(d); RemovePage(d.Page); d.Dispose(); }
            }
            finally
            {
                // The catch may already have disposed the page; only a surviving tab is re-enabled
                // and refreshed.
                if (d != null && !d.Page.IsDisposed) { d.Loading = false; d.Page.Enabled = true; d.Surface?.RequestRefresh(); }
            }
        }
        // The saved active index is clamped to the restored tabs: an index of 5 with 3 tabs
        // restored selects index 2.
        if (docs.Count > 0) tabs.SelectedIndex = Math.Clamp(s.Active, 0, docs.Count - 1);
        ApplyViews();
        if (errors.Count > 0) throw new IOException(string.Join("\n", errors));
    }

    /// <summary>
    /// Writes every document, the active index, the view flags, the unrestored entries and the
    /// indent setting. A successful save resets the recovery label after any earlier failure.
    /// </summary>
    private async Task BackupAsync()
    {
        await store.SaveAsync(docs, tabs.SelectedIndex, whiteSpace, eolVisible, controlVisible, unavailable, autoIndent);
        statusRecovery.Text = unavailable.Count == 0 ? "세션 자동 복원" : "일부 복원 보류";
        statusRecovery.ForeColor = Color.FromArgb(0, 119, 103);
    }

    /// <summary>
    /// Repaints only the tab headers whose name or dirty flag changed, then updates the folding
    /// menu, view buttons, macro controls, window title and status labels for the current document.
    /// It returns early once the form is disposed.
    /// </summary>
    public void UpdateStatus()
    {
        if (IsDisposed) return;
        var d = Current;
        foreach (var doc in docs)
        {
            var state = new TabHeaderState(doc.Name, doc.Dirty);
            if (doc.Page.Tag is TabHeaderState previous && previous == state) continue;
            doc.Page.Tag = state;
            var index = tabs.TabPages.IndexOf(doc.Page);
            if (index >= 0) tabs.Invalidate(tabs.GetTabRect(index));
        }
        UpdateFoldingUi();
        // With no current document, only the headers and the folding menu are updated.
        if (d is null) return;
        d.Surface?.UpdateContext();
        sourceButton.Checked = d.Surface?.Mode == DocumentViewMode.Source;
        previewButton.Checked = d.Surface?.Mode == DocumentViewMode.Preview;
        splitButton.Checked = d.Surface?.Mode == DocumentViewMode.Split;
        UpdateMacroUi();
        Text = (d.Dirty ? "● " : "") + d.Name + " — LitePad";
        statusFile.Text = d.Path ?? "저장하지 않은 문서";
        statusEncoding.Text = d.Hex != null ? "Hex / ASCII" : d.Encoding.Name;
        // The language's display name is used when one is known; otherwise the stored name is
        // shown as it is.
        statusLanguage.Text = d.Hex != null ? "Binary" : languages.Items.FirstOrDefault(x => x.Name == d.Language)?.Display ?? d.Language;
        if (d.Editor is { } ed)
        {
            // The line and column are shown from 1, so a caret at the very start reads "줄 1 열 1";
            // the length is the editor's count in bytes.
            statusPosition.Text = $"줄 {ed.Call(SciMessage.LineFromPosition, ed.Caret) + 1:N0}  열 {ed.Call(SciMessage.GetColumn, ed.Caret) + 1:N0}   |   {ed.Length:N0} bytes";
            // EOL mode 0 is CRLF, 1 is CR, and anything else is shown as LF; Large adds the
            // large-file note.
            statusMode.Text = (ed.Call(SciMessage.GetEOLMode) == 0 ? "CRLF" : ed.Call(SciMessage.GetEOLMode) == 1 ? "CR" : "LF") + "  " +
                (ed.Call(SciMessage.GetOvertype) == 0 ? "INS" : "OVR") + (ed.Large ? " · 대용량" : "");
        }
        else if (d.Hex is { } h)
        {
            statusPosition.Text = $"0x{h.Caret:X}   |   {h.Length:N0} bytes";
            statusMode.Text = h.InsertMode ? "INS" : "OVR";
        }
    }

    /// <summary>
    /// Does nothing for a hex document, which has no surface. The context is refreshed before the
    /// mode changes.
    /// </summary>
    public async Task ShowDocumentViewAsync(DocumentViewMode mode)
    {
        if (Current?.Surface is null) return;
        Current.Surface.UpdateContext();
        await Current.Surface.SetModeAsync(mode);
        UpdateStatus();
    }

    /// <summary>
    /// Pushes the indent setting and the three symbol toggles to every text editor, not only the
    /// current one. For the control-character symbol, 0 shows the characters' mnemonics and 32
    /// draws them as spaces.
    /// </summary>
    private void ApplyViews()
    {
        foreach (var d in docs)
            if (d.Editor is { } e)
            {
                e.AutoIndent = autoIndent;
                e.Call(SciMessage.SetViewWS, whiteSpace ? 1 : 0);
                e.Call(SciMessage.SetViewEOL, eolVisible ? 1 : 0);
                e.Call(SciMessage.SetControlCharSymbol, controlVisible ? 0 : 32);
            }
        UpdateStatus();
    }

    private async Task ChooseOpenAsync()
    {
        // Mono's file dialogs start in ~/Desktop and warn first where that folder does not exist.
        using var dialog = new OpenFileDialog { InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal), Multiselect = true, Filter = "모든 파일|*.*|텍스트 파일|*.txt;*.log;*.json;*.xml;*.html;*.sql" };
        // Each chosen file opens under its own Guard, so one failure does not stop the others.
        if (dialog.ShowDialog(this) == DialogResult.OK) foreach (var path in dialog.FileNames) await Guard(() => OpenAsync(path));
    }

    /// <summary>
    /// Returns false for no document, a document still loading, a cancelled dialog or a declined
    /// overwrite of an externally changed file; other failures throw. The content is written to a
    /// hidden temporary file next to the target and then swapped in, so a failed write leaves the
    /// old file as it was. The temporary file is deleted in finally if it is still there.
    /// </summary>
    public async Task<bool> SaveAsync(Document d, bool saveAs = false)
    {
        if (d is null) return false;
        if (d.Loading) return false;
        RequireEditable(d);
        var target = d.Path;
        if (saveAs || target is null)
        {
            // Mono's file dialogs start in ~/Desktop and warn first where that folder does not exist.
            using var dialog = new SaveFileDialog { InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal), FileName = d.Name, Filter = "모든 파일|*.*", OverwritePrompt = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            target = dialog.FileName;
        }
        // The external-change warning applies only when saving back to the document's own file.
        if (string.Equals(target, d.Path, StringComparison.OrdinalIgnoreCase) && d.ExternallyChanged() &&
            Dialogs.Message(this, "원본 파일이 외부에서 변경되었거나 삭제되었습니다. 현재 편집 내용으로 저장할까요?",
                "외부 변경", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return false;
        target = Path.GetFullPath(target);
        // Two tabs may not share a path, because OpenAsync and the reload logic find tabs by path.
        if (docs.Any(x => x != d && string.Equals(x.Path, target, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("다른 탭에 열려 있는 파일입니다.");
        // For a target "a.txt", the temporary file is ".a.txt." plus 32 hex digits plus ".tmp" in
        // the same folder, so Replace and Move stay on one volume.
        var temp = Path.Combine(Path.GetDirectoryName(target), "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        busy = true; d.Page.Enabled = false;
        try
        {
            if (d.Editor != null) await d.Editor.WriteStreamAsync(temp, d.Encoding.Strict, d.Encoding.Bom, true);
            else await d.Hex.WriteAsync(temp);
            // A hex view can still be reading from the file being replaced, so it lets go of that
            // file first and reopens it if the swap throws.
            var hexSource = d.Hex is not null && string.Equals(d.Hex.SourcePath, target, StringComparison.OrdinalIgnoreCase);
            if (hexSource) d.Hex.ReleaseSource();
            try
            {
                // File.Replace is used when the target exists, with no backup file and with
                // metadata merge errors ignored; Move is used otherwise.
                if (File.Exists(target)) File.Replace(temp, target, null, true); else File.Move(temp, target);
            }
            catch
            {
                if (hexSource) d.Hex.ReopenSource();
                throw;
            }
            // Path, name and tab text change only after the swap succeeds, so a failed Save As
            // leaves the document pointing at its old file.
            d.Path = target; d.Name = Path.GetFileName(target); d.Page.Text = d.Name + "     ";
            if (d.Editor != null) d.Editor.Saved(); else d.Hex.MarkSaved(target);
            d.EncodingChanged = d.Recovered = false;
            d.RememberStamp();
            return true;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); busy = false; d.Page.Enabled = true; UpdateStatus(); }
    }

    private async Task SaveAllAsync()
    {
        // Only dirty or never-saved documents are saved, over a copy of the list. The loop stops
        // at the first save that returns false, such as a cancelled dialog.
        foreach (var d in docs.ToArray()) if (d.Dirty || d.Path is null) if (!await SaveAsync(d)) break;
    }

    /// <summary>
    /// Refuses to close while busy, closing or playing, and waits for a running backup so the
    /// document is not disposed during it. A dirty tab asks Yes, No or Cancel; a failed or
    /// cancelled save keeps the tab open. Closing the last tab opens an empty one, so the tab
    /// control is not left empty by this path.
    /// </summary>
    private async Task CloseTabAsync(Document d)
    {
        if (d is null || busy || closing || macros.IsPlaying) return;
        if (backup?.IsCompleted == false) await backup;
        if (d.Dirty)
        {
            var answer = Dialogs.Message(this, $"'{d.Name}' 변경 내용을 저장할까요?\n'아니요'를 선택하면 이 탭의 변경 내용을 버립니다.", "탭 닫기", MessageBoxButtons.YesNoCancel, MessageBoxIcon.None);
            if (answer == DialogResult.Cancel) return;
            if (answer == DialogResult.Yes)
            {
                try { if (!await SaveAsync(d)) return; }
                catch (Exception ex) { Dialogs.Message(ex.Message, "LitePad"); return; }
            }
        }
        docs.Remove(d); compare.Remove(d); RemovePage(d.Page);
        if (d.Editor is not null) macros.Detach(d.Editor);
        d.Dispose();
        if (docs.Count == 0) NewDocument();
        UpdateStatus();
    }

    /// <summary>
    /// Works in two passes. The first always cancels the close, stops macros and timers, disables
    /// the form, waits for any backup, writes a final backup and the window placement, and then
    /// queues a second Close with allowClose set, which returns here at once and lets the form
    /// close. If saving fails, the flags and timers are restored and the window stays open.
    /// </summary>
    private async void OnClosing(object sender, FormClosingEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        // A second close request during shutdown, or during busy work, is swallowed.
        if (closing || busy) return;
        if (macros.IsPlaying)
        {
            macros.Cancel();
            // Playback errors are ignored here; only its end matters before the final backup.
            if (macroPlayback != null) try { await macroPlayback; } catch {}
        }
        if (macros.IsRecording) macros.Stop();
        closing = true; backupTimer.Stop(); fileMonitorTimer.Stop(); Enabled = false;
        try
        {
            if (backup?.IsCompleted == false) try { await backup; } catch {}
            await BackupAsync();
            windowPlacement.Save(WindowPlacementStore.Capture(this, lastVisibleWindowState));
            macros.Dispose();
            // Mono ignores Close on a disabled form and inside a closing handler that is still running, so the
            // final pass is queued on the form enabled again.
            Enabled = true; allowClose = true; BeginInvoke(new Action(Close));
        }
        catch (Exception ex) { closing = false; Enabled = true; backupTimer.Start(); fileMonitorTimer.Start(); Dialogs.Message(this, "세션 또는 창 설정 저장에 실패해 창을 유지합니다.\n" + ex.Message, "종료 보류", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Sends the message to the preview when it has focus, otherwise to the text editor. A hex view
    /// understands six of the commands and ignores the rest, such as line moves.
    /// </summary>
    private void Edit(int message)
    {
        if (Current?.Surface?.PreviewHasFocus == true) Guard(() => Current.Surface.EditAsync(message));
        else if (Current?.Editor is { } ed) ed.Call(message);
        else if (Current?.Hex is { } h)
        {
            if (message == SciMessage.Undo) h.Undo();
            if (message == SciMessage.Redo) h.Redo();
            if (message == SciMessage.Copy) h.Copy();
            if (message == SciMessage.Paste) h.Paste();
            if (message == SciMessage.Cut) h.Cut();
            if (message == SciMessage.SelectAll) h.SelectAll();
        }
        UpdateStatus();
    }

    /// <summary>
    /// "0x1F" is read as hex, giving 31, and "100" as decimal. For text the number is a line
    /// counted from 1 and converted to 0-based, with 0 as the lowest. A parse error is thrown to
    /// the caller; mo's Try shows it.
    /// </summary>
    private void GoTo()
    {
        if (Current is null) return;
        bool hex = Current.Hex != null;
        var input = Dialogs.Input(this, hex ? "오프셋 이동" : "줄 이동", hex ? "오프셋 (0x 접두사: 16진수, 그 외: 10진수)" : "이동할 줄 번호", hex ? "0x0" : "1");
        if (input is null) return;
        long value = input.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? long.Parse(input[2..], NumberStyles.HexNumber) : long.Parse(input);
        if (hex) Current.Hex.Go(value); else Current.Editor.Call(SciMessage.GotoLine, Math.Max(0, value - 1));
    }

    /// <summary>
    /// With focus off, the window is only created if needed, as F3 uses it. With focus on, a
    /// preview-only tab switches to split view so matches are visible, a selection shorter than
    /// 4096 positions seeds the query, and the window is shown over this form.
    /// </summary>
    public void ShowFind(bool replace, bool focus = true)
    {
        if (focus
            && Current?.Surface?.Mode == DocumentViewMode.Preview)
            Guard(() => ShowDocumentViewAsync(DocumentViewMode.Split));
        if (find is null || find.IsDisposed) find = new FindForm(this);
        if (focus)
        {
            if (Current?.Editor is { } editor)
            {
                var length = editor.SelectionEnd - editor.SelectionStart;
                if (length > 0 && length < 4096)
                    find.SetQuery(editor.TextRange(editor.SelectionStart, editor.SelectionEnd - editor.SelectionStart));
            }
            find.Show(this);
            find.Activate();
            find.FocusQuery(replace);
        }
    }

    private void ShowEncodingMenu()
    {
        // Index 5 is the encoding menu, from the order in BuildMenu.
        if (menu.Items[5] is ToolStripMenuItem item) item.ShowDropDown();
    }

    /// <summary>
    /// Needs a saved text document and asks before discarding unsaved text. The preamble is skipped
    /// only if the file really begins with the chosen encoding's BOM. Encoding changes and
    /// Recovered are cleared because the text now matches the disk.
    /// </summary>
    private async Task ReloadEncodingAsync(EncodingChoice choice)
    {
        RequireEditable(Current);
        if (Current?.Path is null || Current.Editor is null) throw new IOException("저장된 텍스트 파일에서 사용할 수 있습니다.");
        _ = choice.Strict;
        if (Current.Dirty && Dialogs.Message("저장하지 않은 내용을 버리고 다시 열까요?", "인코딩 다시 해석", MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes) return;
        var d = Current;
        var path = d.Path;
        busy = true;
        d.Page.Enabled = false;
        try
        {
            await d.Editor.LoadStreamAsync(path, choice.Strict, MatchingBom(path, choice));
            d.Encoding = choice; d.EncodingChanged = d.Recovered = false; d.RememberStamp();
            languages.Apply(d.Editor, d.Language);
        }
        finally { busy = false; d.Page.Enabled = true; UpdateStatus(); }
    }

    /// <summary>
    /// Only a saved, unmodified document can switch between text and hex. Its text is not carried
    /// over; the file is read again.
    /// </summary>
    private async Task ReopenAsync(bool hex)
    {
        RequireEditable(Current);
        var d = Current;
        if (d?.Path is null) throw new IOException("저장된 파일에서 사용할 수 있습니다.");
        if (d.Dirty) throw new IOException("변경 내용을 저장한 뒤 다시 열어 주세요.");
        var path = d.Path;
        // The old tab is removed before reopening because OpenAsync would otherwise find the same
        // path already open and only select it. It also leaves the compare set, as a closed tab does.
        docs.Remove(d); compare.Remove(d); RemovePage(d.Page); d.Dispose();
        await OpenAsync(path, hex);
    }

    /// <summary>
    /// The format step is recorded with the language as its query before formatting, so playback
    /// formats with the same rules.
    /// </summary>
    private async Task FormatAsync()
    {
        var d = Current;
        RequireEditable(d);
        if (d?.Editor is null) throw new IOException("텍스트 문서에서 사용할 수 있습니다.");
        macros.RecordAction(new() { Kind = MacroStepKind.Format, Query = d.Language });
        statusFile.Text = "정렬 중…";
        await MacroEditing.FormatAsync(d.Editor, d.Language);
        UpdateStatus();
    }

    /// <summary>
    /// Does nothing on hex tabs; read-only monitored tabs throw through RequireEditable.
    /// </summary>
    private void SortLines(bool descending)
    {
        RequireEditable(Current);
        if (Current?.Editor is not { } editor) return;
        macros.RecordAction(new() { Kind = MacroStepKind.SortLines, Descending = descending });
        MacroEditing.Sort(editor, descending);
    }

    private void ColumnEdit()
    {
        RequireEditable(Current);
        if (Current?.Editor is not { } editor) return;
        // A null result means the dialog was cancelled, and nothing is recorded.
        var input = Dialogs.Column(this);
        if (input == null) return;
        macros.RecordAction(new()
        {
            Kind = MacroStepKind.Column,
            Number = input.Value.Number,
            Query = input.Value.Text,
            Start = input.Value.Start,
            Increment = input.Value.Increment
        });
        MacroEditing.Column(editor, input.Value.Number, input.Value.Text, input.Value.Start, input.Value.Increment);
    }

    /// <summary>
    /// Needs exactly two marked tabs, both text, with at most 400,000 lines combined: 250,000 plus
    /// 160,000 is refused. The pair follows tab order, not the order of marking. The diff runs on
    /// the thread pool and opens in its own window.
    /// </summary>
    private async Task CompareAsync()
    {
        if (compare.Count != 2)
            throw new IOException("Ctrl을 누른 채 탭 두 개를 클릭해 비교 대상을 선택하세요. 탭 우클릭 메뉴에서도 선택할 수 있습니다.");
        var pair = docs.Where(compare.Contains).ToArray();
        if (pair.Any(x => x.Editor is null)) throw new IOException("줄 비교는 텍스트 탭 두 개에서 지원됩니다.");
        var a = LineDiff.Lines(pair[0].Editor.AllText());
        var b = LineDiff.Lines(pair[1].Editor.AllText());
        if (a.Length + b.Length > 400000) throw new IOException("비교는 두 문서 합계 400,000줄 이하에서 지원됩니다.");
        statusFile.Text = "줄 비교 중…";
        var rows = await Task.Run(() => LineDiff.Compare(a, b));
        new CompareForm(pair[0].Name, pair[1].Name, a, b, rows).Show(this);
        UpdateStatus();
    }

    private async Task HashAsync()
    {
        if (Current?.Hex is not { } hex) throw new IOException("Hex 탭에서 사용할 수 있습니다.");
        // The temporary file goes in the session folder, so hashing never touches the document's
        // own file.
        var temp = Path.Combine(store.DirectoryPath, Guid.NewGuid() + ".hash.tmp");
        try
        {
            statusFile.Text = "SHA-256 계산 중…";
            await hex.WriteAsync(temp);
            // Hashes on the thread pool and shows the digest as uppercase hex.
            var value = await Task.Run(() => { using var s = File.OpenRead(temp); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)); });
            Dialogs.Message(this, value, "SHA-256 — 미저장 편집 내용 포함");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); UpdateStatus(); }
    }

    /// <summary>
    /// Stops a running recording, or starts one on an editable text tab. The tab leaves
    /// preview-only mode first so the editor can take focus and keystrokes.
    /// </summary>
    private async Task ToggleMacroRecordingAsync()
    {
        RequireEditable(Current);
        if (macros.IsRecording) { macros.Stop(); return; }
        if (Current?.Editor == null || Current.Loading) throw new InvalidOperationException("텍스트 탭에서 매크로를 녹화하세요.");
        if (Current.Surface?.Mode == DocumentViewMode.Preview) await ShowDocumentViewAsync(DocumentViewMode.Source);
        macros.Start();
        Current.Editor.Focus();
    }

    /// <summary>
    /// Waits for any backup, leaves preview-only mode and hides the find window before running. The
    /// task is stored for OnClosing, and the result line shows how many runs completed and why
    /// playback ended.
    /// </summary>
    private async Task PlayMacroAsync(IReadOnlyList<MacroStep> steps = null, int times = 1, bool untilEnd = false)
    {
        var d = Current;
        RequireEditable(d);
        if (d?.Editor == null || d.Loading) throw new InvalidOperationException("편집 가능한 텍스트 탭에서 실행하세요.");
        if (backup?.IsCompleted == false) { try { await backup; } catch {} }
        if (d.Surface?.Mode == DocumentViewMode.Preview) await ShowDocumentViewAsync(DocumentViewMode.Source);
        find?.Hide();
        macroPlayback = macros.RunAsync(d.Editor, steps, times, untilEnd);
        var result = await macroPlayback;
        UpdateStatus();
        macroStatus.Text = $"매크로 {result.Completed:N0}회 · {result.Reason}";
    }

    private async Task RepeatMacroAsync()
    {
        using var dialog = new MacroRunDialog(macros);
        // Steps, count and run-to-end come from the dialog; cancelling runs nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK) await PlayMacroAsync(dialog.Steps, dialog.Times, dialog.UntilEnd);
    }

    private void SaveRecordedMacro()
    {
        var name = Dialogs.Input(this, "매크로 저장", "매크로 이름", "");
        // A null name means cancelled; errors from saving become a warning dialog.
        if (name is not null) Try(() => macros.SaveLast(name));
    }

    /// <summary>
    /// During playback, everything except the macro menu is disabled, so the stop command stays
    /// reachable; Esc also stops it through ProcessCmdKey. That bulk switch runs only when the
    /// playback state changes. The finer enable states below are then set every time, so the bulk
    /// re-enable never leaves a button wrongly enabled.
    /// </summary>
    private void UpdateMacroUi()
    {
        if (IsDisposed) return;
        var playing = macros.IsPlaying; var recording = macros.IsRecording;
        var canEdit = Current?.Editor != null && !Current.Loading && !Current.Monitoring;
        if (controlsInPlayback != playing)
        {
            controlsInPlayback = playing;
            foreach (ToolStripItem item in menu.Items) item.Enabled = !playing || item == macroMenu;
            foreach (ToolStripItem item in toolbar.Items) item.Enabled = !playing;
        }
        tabs.Enabled = !playing;
        UpdateFileWatchingUi();
        sourceButton.Enabled = !playing && canEdit;
        previewButton.Enabled = splitButton.Enabled = !playing && Current?.Surface?.CanPreview == true;
        macroRecordButton.Enabled = !playing && (canEdit || recording);
        var recordImage = recording ? uiImages.RecordActive : uiImages.RecordIdle;
        // The image is assigned only when it differs, so repeated calls do not reset it.
        if (!ReferenceEquals(macroRecordButton.Image, recordImage)) macroRecordButton.Image = recordImage;
        macroRecordButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
        macroRecordButton.AccessibleDescription = recording ? "매크로 녹화가 켜져 있습니다." : "매크로 녹화 대기 상태입니다.";
        macroStopButton.Enabled = playing || recording;
        macroPlayButton.Enabled = !playing && !recording && canEdit && macros.Last.Count > 0;
        macroRepeatButton.Enabled = !playing && !recording && canEdit && (macros.Last.Count > 0 || macros.Saved.Count > 0);
        if (macroRecordItem != null) macroRecordItem.Enabled = macroRecordButton.Enabled;
        if (macroStopItem != null) macroStopItem.Enabled = macroStopButton.Enabled;
        if (macroPlayItem != null) macroPlayItem.Enabled = macroPlayButton.Enabled;
        if (macroRepeatItem != null) macroRepeatItem.Enabled = macroRepeatButton.Enabled;
        if (macroSaveItem != null) macroSaveItem.Enabled = !playing && !recording && macros.Last.Count > 0;
        if (macroManageItem != null) macroManageItem.Enabled = !playing && !recording && macros.Saved.Count > 0;
        savedMacroMenu.Enabled = !playing && !recording && canEdit && macros.Saved.Count > 0;
        // Saved macros with ids 3 and 7 named A and B give "3:A|7:B". Each rebuilt item captures
        // its own macro's steps.
        var signature = string.Join('|', macros.Saved.Select(m => m.Id + ":" + m.Name));
        if (signature != savedMacroSignature)
        {
            savedMacroSignature = signature;
            savedMacroMenu.DropDownItems.Clear();
            foreach (var macro in macros.Saved)
                savedMacroMenu.DropDownItems.Add(macro.Name, null, (_, _) => Guard(() => PlayMacroAsync(macro.Steps)));
        }
        // The status shows the run count during playback, a controller error if one is set, and
        // otherwise the step count of the recording in progress or of the last one.
        if (playing) macroStatus.Text = $"매크로 실행 {macros.Completed:N0}회 · Esc 중지";
        else if (macros.Error != null) macroStatus.Text = macros.Error;
        else macroStatus.Text = $"{(recording ? macros.RecordedCount : macros.Last.Count):N0}단계";
        macroStatus.ForeColor = Color.FromArgb(0, 120, 105);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Placement is restored after base loading and before the form is first shown.
        windowPlacement.Restore(this);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Keeps Normal or Maximized as the state to save.
        if (WindowState != FormWindowState.Minimized) lastVisibleWindowState = WindowState;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // The image caches and the monitor timer are released after the base class disposes
            // the controls.
            fileMonitorTimer.Dispose();
            toolbarArtwork.Dispose();
            uiImages.Dispose();
        }
    }

    /// <summary>
    /// Mono's Windows Forms lacks Control.LogicalToDeviceUnits; one logical unit is one pixel at 96 DPI.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) => DialogStyle.Scale(value);

    /// <summary>
    /// Any exception, sync or async, becomes a warning dialog followed by a status refresh, so a
    /// failed command does not leave stale labels.
    /// </summary>
    public async Task Guard(Func<Task> operation)
    {
        try { await operation(); } catch (Exception ex) { Dialogs.Message(this, ex.Message, "LitePad", icon: MessageBoxIcon.Warning); UpdateStatus(); }
    }
    /// <summary>
    /// Catches only what the action throws before returning; an async action's later errors need
    /// Guard.
    /// </summary>
    private void Try(Action operation)
    {
        try { operation(); } catch (Exception ex) { Dialogs.Message(this, ex.Message, "LitePad", icon: MessageBoxIcon.Warning); }
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        // Esc is consumed only while a macro plays.
        if (key == Keys.Escape && macros.IsPlaying) { macros.Cancel(); return true; }
        if (key is (Keys.Control | Keys.Tab) or (Keys.Control | Keys.Shift | Keys.Tab))
        {
            // Ctrl+Tab and Ctrl+Shift+Tab cycle with wraparound: with 3 tabs, Shift from index 0
            // gives (0 - 1 + 3) % 3 = 2.
            if (tabs.TabCount > 0) tabs.SelectedIndex = (tabs.SelectedIndex + (key.HasFlag(Keys.Shift) ? -1 : 1) + tabs.TabCount) % tabs.TabCount;
            return true;
        }
        return base.ProcessCmdKey(ref msg, key);
    }

    /// <summary>
    /// Disabled until UpdateFoldingUi finds a current editor that supports folding.
    /// </summary>
    readonly ToolStripMenuItem foldingMenu = new("코드 접기") { Enabled = false };

    /// <summary>
    /// Folding needs an idle, loaded text editor with folding available that is not hidden behind a
    /// preview-only view.
    /// </summary>
    private bool CanFoldCurrent =>
        !busy && !macros.IsPlaying &&
        Current is { Loading: false } d &&
        d.Editor is { FoldingAvailable: true } &&
        Current.Surface?.Mode != DocumentViewMode.Preview;

    /// <summary>
    /// Alt+0 folds everything and Alt+Shift+0 unfolds it; Alt+1 to Alt+8 fold at that level and
    /// Alt+Shift adds unfold. Keys.D0 + level gives D1 to D8 because the digit keys are
    /// consecutive.
    /// </summary>
    private void BuildFoldingMenu(ToolStripMenuItem view)
    {
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(foldingMenu);

        ToolStripMenuItem Command(ToolStripMenuItem parent, string title,
            Keys keys, Action<Sci> action)
        {
            var item = new ToolStripMenuItem(title, null,
                (_, _) => Try(() => ApplyFold(action))) { ShortcutKeys = keys };
            parent.DropDownItems.Add(item);
            return item;
        }

        Command(foldingMenu, "현재 구간 접기 / 펼치기", Keys.Control | Keys.Alt | Keys.B,
            s => s.ToggleCurrentFold());
        foldingMenu.DropDownItems.Add(new ToolStripSeparator());
        Command(foldingMenu, "모두 접기", Keys.Alt | Keys.D0,
            s => s.SetAllFolds(false));
        Command(foldingMenu, "모두 펼치기", Keys.Alt | Keys.Shift | Keys.D0,
            s => s.SetAllFolds(true));
        foldingMenu.DropDownItems.Add(new ToolStripSeparator());

        var levelsFold = new ToolStripMenuItem("단계별 접기");
        var levelsUnfold = new ToolStripMenuItem("단계별 펼치기");
        foldingMenu.DropDownItems.AddRange([levelsFold, levelsUnfold]);

        for (int level = 1; level <= 8; level++)
        {
            // A for-loop variable is one variable shared by all passes, so without this copy every
            // lambda would see 9.
            int capturedLevel = level;
            Keys digit = Keys.D0 + level;
            Command(levelsFold, $"{level}단계",
                Keys.Alt | digit,
                s => s.SetFoldLevel(capturedLevel, false));
            Command(levelsUnfold, $"{level}단계",
                Keys.Alt | Keys.Shift | digit,
                s => s.SetFoldLevel(capturedLevel, true));
        }

        // The enable state is also checked each time the view menu opens.
        view.DropDownOpening += (_, _) => UpdateFoldingUi();
    }

    private void UpdateFoldingUi()
    {
        bool enabled = CanFoldCurrent;
        if (foldingMenu.Enabled != enabled) foldingMenu.Enabled = enabled;
    }

    private void ApplyFold(Action<Sci> action)
    {
        // Checked again because the state may have changed since the menu was enabled.
        if (!CanFoldCurrent) return;
        var editor = Current.Editor;
        action(editor);
        editor.Focus();
    }
    /// <summary>
    /// Adds a command item, with an optional shortcut, whose clicks are ignored while busy and
    /// whose synchronous exceptions show a warning. It returns the item so callers can keep it or
    /// set CheckOnClick.
    /// </summary>
    private ToolStripMenuItem mo(ToolStripMenuItem parent, string label, Action action, Keys keys = Keys.None)
    {
        var item = new ToolStripMenuItem(label, null, (_, _) => { if (!busy) Try(action); });
        if (keys != Keys.None) item.ShortcutKeys = keys;
        parent.DropDownItems.Add(item); return item;
    }

    /// <summary>
    /// A null document passes; only a monitored one throws.
    /// </summary>
    static internal void RequireEditable(Document d)
    {
        if (d?.Monitoring == true)
            throw new InvalidOperationException("로그 모니터링 중에는 읽기 전용입니다. 모니터링을 끈 후 편집하거나 저장하세요.");
    }

    /// <summary>
    /// Monitoring can be toggled only on a saved text document with no load, save, close or macro
    /// in progress; follow-tail can be toggled only while monitoring. The encoding menu stays
    /// disabled while the current tab is monitored or a macro plays.
    /// </summary>
    private void UpdateFileWatchingUi()
    {
        var d = Current;
        bool canToggle = !busy && !closing && !macros.IsPlaying && !macros.IsRecording && d?.Editor != null && d.Path != null;
        bool monitoring = d?.Monitoring == true;
        monitorButton.Enabled = canToggle;
        monitorButton.Checked = monitoring;
        followTailButton.Enabled = !busy && !closing && !macros.IsPlaying && !macros.IsRecording && monitoring;
        followTailButton.Checked = monitoring && d.FollowTail;
        if (monitorMenuItem != null) { monitorMenuItem.Enabled = monitorButton.Enabled; monitorMenuItem.Checked = monitoring; }
        if (followTailMenuItem != null) { followTailMenuItem.Enabled = followTailButton.Enabled; followTailMenuItem.Checked = followTailButton.Checked; }
        menu.Items[5].Enabled = !macros.IsPlaying && !monitoring;
        monitorStatusLabel.Text = monitoring ? "로그 · " + (d.FollowTail ? "끝 따라가기" : "위치 유지") + " · " + d.MonitorStatus : "";
        monitorStatusLabel.ForeColor = Color.FromArgb(0, 120, 105);
    }

    private void BuildFileWatchingMenu(ToolStripMenuItem view)
    {
        view.DropDownItems.Add(new ToolStripSeparator());
        // The manual check passes forcePrompt, so it asks again even about a change already
        // answered.
        view.DropDownItems.Add("외부 파일 변경 확인", null, async (_, _) => await CheckExternalChangesAsync(true));
        monitorMenuItem = new ToolStripMenuItem("로그 모니터링", null, (_, _) => Guard(ToggleCurrentMonitoringAsync));
        followTailMenuItem = new ToolStripMenuItem("끝 따라가기", null, (_, _) => ToggleFollowTail());
        view.DropDownItems.AddRange([monitorMenuItem, followTailMenuItem]);
    }

    /// <summary>
    /// Compares each saved, non-monitored document's file state with the one it was loaded from.
    /// Each distinct change is reported once unless forcePrompt is set, because NotifiedState
    /// records it whatever the answer. Files that cannot be read right now are skipped silently.
    /// Reading happens on the thread pool, and the state is rechecked after each await.
    /// </summary>
    public async Task CheckExternalChangesAsync(bool forcePrompt = false)
    {
        if (starting || closing || busy || checkingFiles || pollingFiles || macros.IsPlaying || macros.IsRecording || IsDisposed) return;
        checkingFiles = true;
        try
        {
            foreach (var d in docs.ToArray())
            {
                if (d.Path is null || d.Loading || d.Monitoring || d.Page.IsDisposed) continue;
                FileState current;
                try { current = await Task.Run(() => FileState.Read(d.Path)); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // Closing or busy work that began during the read ends the whole pass, not just
                // this file.
                if (closing || busy || IsDisposed || d.Page.IsDisposed) break;
                if (current != d.LoadedState && (forcePrompt || current != d.NotifiedState))
                {
                    bool reload;
                    if (ExternalReloadPrompt != null)
                        reload = ExternalReloadPrompt(d, current);
                    else if (!current.Exists)
                    {
                        Dialogs.Message(this, "'" + d.Name + "' 파일이 외부에서 삭제되었거나 이동되었습니다.\n현재 문서 내용은 유지합니다. 필요하면 다른 이름으로 저장하세요.", "외부 파일 변경", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        reload = false;
                    }
                    else
                    {
                        string note = d.Dirty ? "\n\n저장하지 않은 편집 내용이 있습니다. 다시 불러오면 현재 편집 내용이 사라집니다." : "";
                        reload = Dialogs.Message(this, $"'{d.Name}' 파일이 다른 프로그램에서 변경되었습니다.\n디스크의 최신 내용으로 다시 불러올까요?{note}\n\n아니요: 현재 내용 유지", "외부 파일 변경", MessageBoxButtons.YesNo, d.Dirty ? MessageBoxIcon.Warning : MessageBoxIcon.Question) == DialogResult.Yes;
                    }
                    // Recorded before any reload, so a failed reload is not asked about again
                    // until the file changes once more.
                    d.NotifiedState = current;
                    if (reload && current.Exists)
                    {
                        // A reload failure keeps the current text and only reports.
                        try { await ReloadFromDiskAsync(d); }
                        catch (Exception ex) { Dialogs.Message(this, ex.Message + "\n현재 문서 내용은 유지됩니다.", "다시 불러오기 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    }
                }
            }
        }
        finally { checkingFiles = false; }
    }

    /// <summary>
    /// Replaces the text with the disk content while keeping the selection and scroll position,
    /// clamped to the new length, and resets undo, dirty state, encoding change and recovery
    /// snapshot. Text is read into a separate editor first and swapped in only after the read
    /// succeeds.
    /// </summary>
    public async Task ReloadFromDiskAsync(Document d)
    {
        if (d.Path is null || !docs.Contains(d) || d.Loading || d.Monitoring) throw new IOException("다시 불러올 수 없는 문서입니다.");
        if (backup?.IsCompleted == false) await backup;
        // Loading mutes status updates and macro recording during the swap, as during OpenAsync.
        busy = d.Loading = true; d.Page.Enabled = false;
        try
        {
            if (d.Editor is { } editor)
            {
                var anchor = editor.Anchor;
                var caret = editor.Caret;
                var line = editor.Call(SciMessage.GetFirstVisibleLine);
                // Load a fresh document first. Clearing or overwriting the
                // live editor before its replacement can complete can lose
                // both the old and new text if file access is interrupted.
                using var staged = new Sci();
                _ = staged.Handle;
                staged.Large = new FileInfo(d.Path).Length > 200L * 1048576;
                await staged.LoadStreamAsync(d.Path, d.Encoding.Strict, MatchingBom(d.Path, d.Encoding));
                // Returns if the window began closing or the tab went away during the read;
                // finally still clears busy.
                if (closing || d.Page.IsDisposed) return;
                editor.UseDocumentFrom(staged);
                editor.Large = staged.Large;
                editor.Call(SciMessage.SetEOLMode, staged.Call(SciMessage.GetEOLMode));
                editor.Call(SciMessage.EmptyUndoBuffer);
                editor.Saved();
                // A caret at 5,000 in text now 3,000 long ends up at 3,000.
                editor.Select(Math.Min(anchor, editor.Length), Math.Min(caret, editor.Length));
                editor.Call(SciMessage.SetFirstLine, line);
                d.SetDiskState(staged.LoadedState.Value);
                languages.Apply(editor, d.Language);
            }
            else
            {
                var anchor = d.Hex.Anchor; var caret = d.Hex.Caret;
                // The state is read before opening, so the stamp recorded cannot be newer than
                // what was loaded.
                var state = FileState.Read(d.Path);
                d.Hex.Open(d.Path);
                d.Hex.Go(anchor);
                d.Hex.Go(caret, true);
                d.SetDiskState(state);
            }
            d.EncodingChanged = d.Recovered = false;
            // A snapshot no longer applies once the text matches the file again.
            d.Snapshot = null; d.SnapshotRevision = -1;
        }
        finally { busy = d.Loading = false; if (!d.Page.IsDisposed) d.Page.Enabled = true; d.Surface?.RequestRefresh(); UpdateStatus(); }
    }

    private async Task ToggleCurrentMonitoringAsync()
    {
        var d = Current;
        if (d == null) return;
        // Start errors propagate to the Guard on the caller's button or menu item.
        if (d.Monitoring) StopMonitoring(d); else await StartMonitoringAsync(d);
    }

    /// <summary>
    /// Requires an idle, saved, unmodified text document whose disk state matches what was loaded.
    /// If the disk has changed, it prompts to reload and refuses if the difference remains. The
    /// tailer starts from the loaded state, the editor turns read-only, the view switches to source
    /// and, with follow-tail on, the caret moves to the end.
    /// </summary>
    public async Task StartMonitoringAsync(Document d)
    {
        if (d.Monitoring) return;
        if (busy || closing || macros.IsPlaying || macros.IsRecording || d.Loading)
            throw new IOException("현재 작업이 끝난 뒤 모니터링을 시작하세요.");
        if (d.Editor == null || d.Path == null)
            throw new IOException("저장된 텍스트 파일에서 로그 모니터링을 사용할 수 있습니다.");
        if (d.Dirty)
            throw new IOException("저장하지 않은 편집 내용이 있습니다. 먼저 저장한 뒤 모니터링을 시작하세요.");
        if (d.ExternallyChanged())
        {
            await CheckExternalChangesAsync(true);
            if (d.ExternallyChanged()) throw new IOException("디스크의 최신 내용을 다시 불러온 후 모니터링을 시작하세요.");
        }
        if (backup?.IsCompleted == false) await backup;
        busy = true;
        try
        {
            var monitor = await LogTailer.CreateAsync(d.Path, d.Encoding.Strict, d.LoadedState.Value);
            // If the window began closing or the tab closed during creation, the tailer is not
            // attached.
            if (closing || d.Page.IsDisposed) return;
            d.Monitor = monitor;
            d.MonitorStatus = "읽기 전용";
            d.Editor.Call(SciMessage.SetReadOnly, 1);
            if (d.Surface?.Mode != DocumentViewMode.Source)
                await d.Surface.SetModeAsync(DocumentViewMode.Source);
            if (d.FollowTail) d.Editor.Select(d.Editor.Length, d.Editor.Length);
        }
        finally
        {
            busy = false;
            UpdateStatus();
        }
    }

    /// <summary>
    /// Detaches the tailer and makes the editor writable again. If input is pending or the read
    /// offset is behind the known file length, the document is marked Recovered, since its text
    /// lags the disk.
    /// </summary>
    public void StopMonitoring(Document d)
    {
        if (d.Monitor == null) return;
        if (d.Monitor.HasPendingInput || (d.LoadedState is { } known && d.Monitor.Offset < known.Length)) d.Recovered = true;
        d.Monitor = null;
        d.Editor?.Call(SciMessage.SetReadOnly, 0);
        d.MonitorStatus = "";
        UpdateStatus();
    }

    private void ToggleFollowTail()
    {
        var d = Current;
        if (d == null || !d.Monitoring || d.Editor is not { } editor) return;
        d.FollowTail = !d.FollowTail;
        // Turning follow-tail on jumps to the end right away instead of waiting for new input.
        if (d.FollowTail) editor.Select(editor.Length, editor.Length);
        UpdateStatus();
    }

    /// <summary>
    /// Runs from the one-second timer. It returns unless at least one tab is monitored and no other
    /// check, startup, busy work, close, playback or backup is in progress. Each tailer is polled;
    /// new text is appended with read-only and undo collection lifted only for the append, and the
    /// caret either follows the end or keeps its place. Errors are handled per document, so one
    /// failing log does not stop the others.
    /// </summary>
    public async Task PollMonitorsAsync()
    {
        if (pollingFiles || checkingFiles || starting || busy || closing || macros.IsPlaying || IsDisposed ||
            backup?.IsCompleted == false || !docs.Any(d => d.Monitoring))
            return;
        pollingFiles = true;
        bool uiChanged = false;
        try
        {
            foreach (var d in docs.ToArray())
            {
                var monitor = d.Monitor;
                if (monitor == null || d.Editor is not { } editor || d.Page.IsDisposed) continue;
                // Marks the status for refresh only when the polled document is the one shown.
                void Set(string value) { if (d.MonitorStatus == value) return; d.MonitorStatus = value; if (Current == d) uiChanged = true; }
                try
                {
                    var update = await monitor.PollAsync();
                    // The tab may have closed, or monitoring may have stopped or restarted, during
                    // the poll; the result is then dropped.
                    if (closing || d.Page.IsDisposed || d.Monitor != monitor) continue;
                    if (update.Missing) { Set("파일 재생성 대기"); continue; }
                    if (update.Reset || update.Text.Length > 0)
                    {
                        if (Current == d) uiChanged = true;
                        d.Loading = true;
                        editor.Call(SciMessage.SetReadOnly, 0);
                        editor.Call(SciMessage.SetUndoCollection, 0);
                        long firstLine = editor.Call(SciMessage.GetFirstVisibleLine);
                        long anchor = editor.Anchor, caret = editor.Caret;
                        try
                        {
                            // A reset, such as a truncated or recreated file, clears the text
                            // before the new content is appended.
                            if (update.Reset) editor.Call(SciMessage.ClearAll);
                            // The decoded text is re-encoded as UTF-8 bytes for the append
                            // message.
                            var bytes = Encoding.UTF8.GetBytes(update.Text);
                            if (bytes.Length > 0) editor.Bytes(SciMessage.AppendText, bytes, bytes.Length);
                            editor.Saved();
                            if (d.FollowTail) editor.Select(editor.Length, editor.Length);
                            else { editor.Select(Math.Min(anchor, editor.Length), Math.Min(caret, editor.Length)); editor.Call(SciMessage.SetFirstLine, firstLine); }
                            // Crossing 200 × 1024 × 1024 bytes (209,715,200), the same limit used
                            // when opening, switches the editor to Large and reapplies the
                            // language.
                            if (!editor.Large && editor.Length > 200L * 1024 * 1024) { editor.Large = true; languages.Apply(editor, d.Language); }
                        }
                        finally
                        {
                            // Undo is emptied so appended log text cannot be undone, and read-only
                            // is restored even if the append throws.
                            editor.Call(SciMessage.EmptyUndoBuffer);
                            editor.Call(SciMessage.SetUndoCollection, 1);
                            editor.Call(SciMessage.SetReadOnly, 1);
                            d.Loading = false;
                            d.Surface?.RequestRefresh();
                        }
                    }
                    d.SetDiskState(update.State);
                    // Reading 5 MiB into a 20 MiB file shows "읽는 중 5.0 MiB"; once caught up, it
                    // shows "읽기 전용".
                    Set(update.Offset < update.State.Length ? $"읽는 중 {update.Offset / 1048576.0:N1} MiB" : "읽기 전용");
                }
                catch (DecoderFallbackException)
                {
                    // Text that does not decode in the chosen encoding ends monitoring, and the
                    // recovery label says why.
                    StopMonitoring(d);
                    statusRecovery.Text = "로그 인코딩 불일치: 인코딩 확인 후 다시 시작";
                    statusRecovery.ForeColor = Color.DarkOrange;
                }
                catch (IOException)
                {
                    // A read error makes the tailer start over from the beginning on the next
                    // poll.
                    monitor.RetryFromStart();
                    Set("파일 읽기 재시도 대기");
                }
                catch (UnauthorizedAccessException)
                {
                    Set("파일 접근 대기");
                }
            }
        }
        finally
        {
            pollingFiles = false;
            if (uiChanged) UpdateStatus();
        }
    }

    /// <summary>
    /// Message numbers passed to the editor's Call and Bytes methods, named here so that the
    /// commands above read by name.
    /// </summary>
    private static class SciMessage
    {
        public const int ClearAll = 2004;
        public const int Redo = 2011;
        public const int SetUndoCollection = 2012;
        public const int SelectAll = 2013;
        public const int SetViewWS = 2021;
        public const int GotoLine = 2024;
        public const int ConvertEols = 2029;
        public const int GetEOLMode = 2030;
        public const int SetEOLMode = 2031;
        public const int GetColumn = 2129;
        public const int GetFirstVisibleLine = 2152;
        public const int LineFromPosition = 2166;
        public const int SetReadOnly = 2171;
        public const int EmptyUndoBuffer = 2175;
        public const int Undo = 2176;
        public const int Cut = 2177;
        public const int Copy = 2178;
        public const int Paste = 2179;
        public const int GetOvertype = 2187;
        public const int SetWrapMode = 2268;
        public const int GetWrapMode = 2269;
        public const int AppendText = 2282;
        public const int ZoomIn = 2333;
        public const int ZoomOut = 2334;
        public const int DeleteLine = 2338;
        public const int SetViewEOL = 2356;
        public const int SetZoom = 2373;
        public const int SetControlCharSymbol = 2388;
        public const int Duplicate = 2469;
        public const int ClearSelections = 2571;
        public const int AddSelection = 2573;
        public const int SetFirstLine = 2613;
        public const int MoveUp = 2620;
        public const int MoveDown = 2621;
        public const int AddWordSelection = 2688;
        public const int SelectAllWordMatches = 2689;
    }
}
