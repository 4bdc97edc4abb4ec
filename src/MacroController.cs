/*
 * Records edits from attached editors into a list of steps, saves that list and named copies to a
 * JSON file, and plays a list back on an editor. Start and Stop turn capture on and off for every
 * attached editor, and Stop keeps the buffer as the last macro. RunAsync replays steps, in passes,
 * through ExecuteAsync. Each change to the last or saved macros is written at once by Save, and
 * the constructor reads the file back, falling back to the backup copy that Save leaves.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LitePad;

// --- 매크로 ---
sealed partial class MacroController : IDisposable {
 /// <summary>
 /// MaxSteps caps every step list that is recorded, loaded or played; MaxStringBytes is 4&lt;&lt;20
 /// = 4,194,304 bytes per string field.
 /// </summary>
 const int MaxSteps=100000, MaxStringBytes=4<<20;
 /// <summary>
 /// Keeps each attached editor's capture predicate together with the exact handler delegate, so
 /// Detach can unsubscribe the same instance it added.
 /// </summary>
 readonly string path; readonly Dictionary<Sci,(Func<bool> CanCapture,Action<int,long,long> Handler)> editors=new();
 /// <summary>
 /// recorded fills only during recording; Stop copies it into last, which RunAsync plays when no
 /// steps are passed.
 /// </summary>
 readonly List<MacroStep> recorded=new(); List<MacroStep> last=new(); readonly List<SavedMacro> saved=new();
 /// <summary>
 /// suppressed counts open SuppressCapture scopes, and cancellation is non-null only while RunAsync
 /// is running.
 /// </summary>
 CancellationTokenSource? cancellation; int suppressed; bool precedingCr;
 public bool IsRecording { get; private set; } public bool IsPlaying { get; private set; }
 public IReadOnlyList<MacroStep> Last { get { return last; } }
 public IReadOnlyList<SavedMacro> Saved { get { return saved; } }
 public int RecordedCount { get { return recorded.Count; } }
 public long Completed { get; private set; }
 public string? Error { get; private set; }
 public event Action? StateChanged;
 public MacroController(string profile) { path=Path.Combine(profile,"macros.json");
  // The main file is tried first, then the .bak copy; break keeps the first one that fully
  // validates. last and saved are assigned only after every check passes, so a rejected file
  // leaves no partial state.
  foreach(string candidate in new[]{path,path+".bak"}) if(File.Exists(candidate)) {
   try { MacroFile f=(JsonSerializer.Deserialize<MacroFile>(File.ReadAllText(candidate))??throw new IOException("빈 매크로 파일입니다.")); if(f.Version!=1) throw new IOException("지원하지 않는 매크로 버전입니다."); Validate(f.Last); if(f.Saved==null) throw new InvalidDataException("저장된 매크로 목록이 없습니다."); foreach(SavedMacro m in f.Saved) { if(m==null||string.IsNullOrWhiteSpace(m.Name)||m.Name.Length>100||string.IsNullOrEmpty(m.Id)) throw new InvalidDataException("저장된 매크로 정보가 올바르지 않습니다."); Validate(m.Steps); } last=f.Last; saved.AddRange(f.Saved); Error=null; break; } catch(Exception ex) when(ex is IOException or JsonException or InvalidDataException or ArgumentException) { Error="매크로 파일을 읽지 못했습니다: "+ex.Message; }
  }
  // If neither copy loaded, the unreadable main file is kept under a unique damaged-suffix name,
  // and the controller starts empty.
  if(Error!=null&&File.Exists(path)) File.Copy(path,path+".damaged-"+Guid.NewGuid().ToString("N"),false);
 }
 /// <summary>
 /// Attaching twice is ignored; an editor attached mid-recording gets message 3001 at once so that
 /// it joins the capture.
 /// </summary>
 public void Attach(Sci editor,Func<bool>? canCapture=null) { if(editors.ContainsKey(editor)) return; Action<int,long,long> handler=(m,w,l)=>Capture(editor,m,w,l); editors.Add(editor,(canCapture??(()=>true),handler)); editor.MacroRecorded+=handler; if(IsRecording) editor.Call(3001,0,0); }
 /// <summary>
 /// Message 3002 is skipped for a disposed editor, but the handler is still unsubscribed.
 /// </summary>
 public void Detach(Sci editor) { if(!editors.Remove(editor,out var state)) return; if(!editor.IsDisposed) editor.Call(3002,0,0); editor.MacroRecorded-=state.Handler; }
 public void Start() {
  if(IsPlaying) throw new InvalidOperationException("실행 중인 매크로를 먼저 중지하세요.");
  recorded.Clear();
  precedingCr=false; Error=null; IsRecording=true; foreach(Sci editor in editors.Keys.Where(e=>!e.IsDisposed)) editor.Call(3001,0,0); StateChanged?.Invoke();
 }
 /// <summary>
 /// Stop snapshots recorded into last, so a later Start, which clears recorded, cannot alter the
 /// kept macro.
 /// </summary>
 public void Stop() { if(!IsRecording) return; IsRecording=false; foreach(Sci editor in editors.Keys.Where(e=>!e.IsDisposed)) editor.Call(3002,0,0); last=recorded.ToList(); Save(); StateChanged?.Invoke(); }
 /// <summary>
 /// Scopes nest: capture stays off until every returned scope is disposed.
 /// </summary>
 public IDisposable SuppressCapture() { suppressed++; return new CaptureScope(()=>{suppressed--;}); }
 /// <summary>
 /// Steps are dropped while playing or suppressed. At the limit the step is discarded and recording
 /// stops with Error set. Validate throws on a bad step before it is added.
 /// </summary>
 public void RecordAction(MacroStep step) { if(!IsRecording||IsPlaying||suppressed>0) return; if(recorded.Count>=MaxSteps) { Error="매크로 녹화 한도(100,000단계)에 도달했습니다."; Stop(); return; } Validate(new[]{step}); recorded.Add(step); precedingCr=false; StateChanged?.Invoke();
 }
 /// <summary>
 /// Names are trimmed and compared case-insensitively; the saved macro gets its own copy of last.
 /// </summary>
 public SavedMacro SaveLast(string name) { if(IsRecording||IsPlaying) throw new InvalidOperationException("녹화·실행을 마친 뒤 저장하세요."); if(last.Count==0) throw new InvalidOperationException("저장할 녹화 내용이 없습니다."); name=name.Trim(); if(name.Length==0||name.Length>100) throw new ArgumentException("이름은 1~100자로 입력하세요."); if(saved.Any(m=>m.Name.Equals(name,StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("같은 이름의 매크로가 있습니다. 다른 이름을 입력하세요."); SavedMacro created=new(Guid.NewGuid().ToString("N"),name,last.ToList()); saved.Add(created); Save(); StateChanged?.Invoke(); return created; }
 /// <summary>
 /// Saves even when no macro matched the id.
 /// </summary>
 public void Delete(string id) { saved.RemoveAll(m=>m.Id==id); Save(); StateChanged?.Invoke(); }
 /// <summary>
 /// An unknown id is ignored; a duplicate check skips the macro being renamed.
 /// </summary>
 public void Rename(string id,string name) { int index=saved.FindIndex(m=>m.Id==id); if(index<0) return; name=name.Trim(); if(name.Length==0||name.Length>100||saved.Any(m=>m.Id!=id&&m.Name.Equals(name,StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("중복되지 않는 1~100자의 이름을 입력하세요."); saved[index]=saved[index] with { Name=name }; Save(); StateChanged?.Invoke();
 }
 /// <summary>
 /// Writes to a .tmp file and flushes it to disk before swapping it in. File.Replace moves the
 /// previous file to .bak, which the constructor falls back on.
 /// </summary>
 void Save() { Directory.CreateDirectory(Path.GetDirectoryName(path)!); string tmp=path+".tmp"; File.WriteAllText(tmp,JsonSerializer.Serialize(new MacroFile(1,last,saved),new JsonSerializerOptions{WriteIndented=true})); using(var f=new FileStream(tmp,FileMode.Open,FileAccess.ReadWrite,FileShare.None)) f.Flush(true); if(File.Exists(path)) File.Replace(tmp,path,path+".bak",true); else File.Move(tmp,path); }
 /// <summary>
 /// Command steps: string commands need Data and LParam 0, and for 2001 and 2282 WParam must equal
 /// Data's length. Other commands must have no Data and LParam 0. A null Query or Replacement makes
 /// GetByteCount throw ArgumentNullException.
 /// </summary>
 static void Validate(IReadOnlyList<MacroStep> steps) { if(steps==null||steps.Count>MaxSteps) throw new InvalidDataException("매크로 단계 목록이 올바르지 않습니다."); foreach(var step in steps) { if(step==null||!Enum.IsDefined(step.Kind)) throw new InvalidDataException("지원하지 않는 매크로 동작입니다."); if ((step.Data?.Length??0)>MaxStringBytes||Encoding.UTF8.GetByteCount(step.Query)>MaxStringBytes||Encoding.UTF8.GetByteCount(step.Replacement)>MaxStringBytes) throw new InvalidDataException("매크로 텍스트가 너무 큽니다."); if(step.Kind==MacroStepKind.ConvertEol&&(step.WParam<0||step.WParam>2)) throw new InvalidDataException("올바르지 않은 줄바꿈 형식입니다."); if(step.Kind==MacroStepKind.Command) { if(!MacroCommands.Allowed.Contains(step.Message)) throw new InvalidDataException("허용되지 않는 편집 명령입니다."); if(MacroCommands.StringCommands.Contains(step.Message)) { if(step.Data==null||step.LParam!=0) throw new InvalidDataException("매크로 문자열이 올바르지 않습니다."); if((step.Message==2001||step.Message==2282)&&step.WParam!=step.Data.Length) throw new InvalidDataException("매크로 문자열 길이가 일치하지 않습니다."); } else if(step.LParam!=0||step.Data!=null) throw new InvalidDataException("허용되지 않는 명령 매개변수입니다."); } } }
 public void Cancel() => cancellation?.Cancel();
 /// <summary>
 /// The editor is disabled and bracketed by messages 2078 and 2079, restored in finally even on
 /// cancel. A pass that finds nothing ends the run, counting that pass only if the revision
 /// changed. The UI gets a one-millisecond delay every 12 ms. With untilEnd, a pass that leaves as
 /// much text after the caret and no fewer lines stops the loop: length 100 and caret 10 before,
 /// and the same after, gives 90 &gt;= 90.
 /// </summary>
 public async Task<MacroRunResult> RunAsync(Sci editor,IReadOnlyList<MacroStep>? steps=null,int repeats=1,bool untilEnd=false) { if(IsRecording||IsPlaying) throw new InvalidOperationException("매크로 녹화·실행 중에는 다른 매크로를 실행할 수 없습니다."); MacroStep[]? macro=(steps??last).ToArray(); Validate(macro); if(macro.Length==0) throw new InvalidOperationException("먼저 매크로를 녹화하거나 저장된 매크로를 선택하세요."); if(repeats<1||repeats>1000000) throw new ArgumentOutOfRangeException(nameof(repeats)); if(editor.IsDisposed||editor.Call(2140,0,0)!=0) throw new InvalidOperationException("편집 가능한 텍스트 문서가 필요합니다."); IsPlaying=true; Completed=0; cancellation=new CancellationTokenSource(); bool wasEnabled=editor.Enabled; editor.Enabled=false; editor.Call(2078,0,0); StateChanged?.Invoke(); string reason="완료"; bool cancelled=false; Stopwatch yield=Stopwatch.StartNew(); long? lastEmpty=null; try { while(untilEnd||Completed<repeats) { cancellation.Token.ThrowIfCancellationRequested(); long beforeLength=editor.Length,beforeCaret=editor.Caret,beforeLine=editor.Call(2166,beforeCaret,0),beforeLines=editor.Call(2154,0,0),beforeRevision=editor.Revision; foreach(MacroStep step in macro) { cancellation.Token.ThrowIfCancellationRequested(); if(editor.IsDisposed) throw new OperationCanceledException(); if(!await ExecuteAsync(editor,step,untilEnd,lastEmpty)) { if(editor.Revision!=beforeRevision) Completed++; return new(Completed,"검색 결과가 없어 중지했습니다.",false); } if(step.Kind==MacroStepKind.Find||step.Kind==MacroStepKind.Replace) lastEmpty=editor.SelectionStart==editor.SelectionEnd?editor.Caret:null; if(yield.ElapsedMilliseconds>=12) { StateChanged?.Invoke(); await Task.Delay(1); yield.Restart(); } } Completed++; StateChanged?.Invoke(); if(untilEnd) { long caret=editor.Caret,line=editor.Call(2166,caret,0),lines=editor.Call(2154,0,0); if(line<beforeLine&&lines>=beforeLines) { reason="커서가 문서 끝 방향으로 이동하지 않아 중지했습니다."; break; } if(line==beforeLine&&caret==editor.Length&&editor.SelectionStart==editor.SelectionEnd) { reason="문서 끝에 도달했습니다."; break; } if(editor.Length-caret>=beforeLength-beforeCaret&&lines>=beforeLines) { reason="커서 이동이나 줄 삭제가 없어 반복을 중지했습니다."; break; } } if(yield.ElapsedMilliseconds>=12) { await Task.Delay(1); yield.Restart(); } } } catch(OperationCanceledException) { cancelled=true; reason="사용자가 실행을 중지했습니다."; } finally { if(!editor.IsDisposed) { editor.Call(2079,0,0); editor.Enabled=wasEnabled; editor.Call(2169,0,0); } IsPlaying=false; cancellation.Dispose(); cancellation=null; StateChanged?.Invoke(); } return new(Completed,reason,cancelled); }
 /// <summary>
 /// Returns false only when a search finds nothing; every other kind returns true after running.
 /// </summary>
 static async Task<bool> ExecuteAsync(Sci s,MacroStep step,bool untilEnd,long? lastEmpty) {
  // The buffer is one byte longer than Data, so the text passed on ends with a zero byte.
  if(step.Kind==MacroStepKind.Command) { if(step.Data!=null) { byte[] text=new byte[step.Data.Length+1]; step.Data.CopyTo(text,0); s.Bytes(step.Message,text,step.WParam); } else s.Call(step.Message,step.WParam,step.LParam); return true; }
  if(step.Kind==MacroStepKind.ConvertEol) { s.Call(2029,step.WParam,0); s.Call(2031,step.WParam,0); return true; }
  if(step.Kind==MacroStepKind.Format) { await MacroEditing.FormatAsync(s,step.Query); return true; }
  if(step.Kind==MacroStepKind.SortLines) { MacroEditing.Sort(s,step.Descending); return true; }
  if(step.Kind==MacroStepKind.Column) { MacroEditing.Column(s,step.Number,step.Query,step.Start,step.Increment); return true; }
  if(step.Kind==MacroStepKind.ReplaceAll) { await Search.ReplaceAllAsync(s,step.Query,step.Replacement,step.Flags); return true; }
  if(step.Kind==MacroStepKind.Replace) {
   (long a,long b)? selected=Search.In(s,step.Query,s.SelectionStart,s.SelectionEnd,step.Flags);
   // Replaces only when the current selection exactly matches the query, then selects the
   // replacement text and falls through to find the next match.
   if(selected is var hit && hit.HasValue&&hit.Value.a==s.SelectionStart&&hit.Value.b==s.SelectionEnd) { int length=Search.Replace(s,step.Replacement,(step.Flags&2097152)!=0); s.Select(hit.Value.a,hit.Value.a+length); }
  }
  // Searching continues from the selection's start going backwards, or from its end going
  // forwards.
  long from=step.Backwards?s.SelectionStart:s.SelectionEnd;
  // When the previous find or replace left an empty selection at this very position and flag
  // 2097152 is set, the start moves by message 2417 or 2418 before searching.
  if(lastEmpty==from&&(step.Flags&2097152)!=0) from=s.Call(step.Backwards?2417:2418,from,0);
  (long,long)? next=Search.In(s,step.Query,from,step.Backwards?0:s.Length,step.Flags);
  // Wrapping searches the rest of the document up to the start point, and is off in untilEnd mode
  // so that the run can end.
  if(next==null&&step.Wrap&&!untilEnd) next=Search.In(s,step.Query,step.Backwards?s.Length:0,from,step.Flags);
  if(next is not {} found) return false; s.Select(found.Item1,found.Item2); return true;
 }
 /// <summary>
 /// Stop also saves the recording; ToArray is needed because Detach removes entries from editors.
 /// </summary>
 public void Dispose() { Cancel(); if(IsRecording) Stop(); foreach(Sci editor in editors.Keys.ToArray()) Detach(editor); }
 /// <summary>
 /// The disposed flag makes release run once, so disposing twice decrements suppressed only once.
 /// </summary>
 sealed class CaptureScope:IDisposable { Action? release; bool disposed; public CaptureScope(Action release)=>this.release=release; public void Dispose(){ if(!disposed) { disposed=true; release!(); } } }
}
