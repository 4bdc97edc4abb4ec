/*
 * Saves and restores the editor session as session.json, alongside snapshot files that hold
 * unsaved text. SaveAsync writes the snapshots first, then the manifest, keeping the old one as
 * session.json.bak, and finally deletes snapshots that neither manifest names. Read falls back to
 * that backup.
 */
using System.Text.Json;
namespace LitePad;
internal sealed class SessionStore{string directory;
/// <summary>
/// Message ids sent through editor.Call to read selection, scroll, wrap, line-ending and zoom
/// state.
/// </summary>
const int SCI_GETSELECTIONS=2570,SCI_GETSELECTIONNANCHOR=2579,SCI_GETSELECTIONNCARET=2577,SCI_GETFIRSTVISIBLELINE=2152,SCI_GETWRAPMODE=2269,SCI_GETEOLMODE=2030,SCI_GETZOOM=2374;
public SessionStore(string directory)=>this.directory=directory;
public string DirectoryPath=>directory;
public string Manifest=>Path.Combine(directory,"session.json");
/// <summary>
/// Returns the first of session.json and its backup that parses with Version 1. Missing files are
/// skipped, so with neither present the result is null. If every present file fails, the last error
/// is wrapped in an IOException.
/// </summary>
public Session? Read(){Exception? failure=null;foreach(string path in new[]{Manifest,Manifest+".bak"})if(File.Exists(path))try{var result=JsonSerializer.Deserialize<Session>(File.ReadAllText(path));if(result==null||result.Version!=1)throw new IOException("지원하지 않는 세션 버전입니다.");return result;}catch(Exception ex){failure=ex;}if(failure!=null)throw new IOException("세션 파일을 읽지 못했습니다. 백업은 유지됩니다.",failure);return null;}
/// <summary>
/// Aborts with IOException while any document is still loading. A snapshot is rewritten only for a
/// dirty or pathless document whose snapshot is absent, deleted or from an older revision. The
/// revision is captured before the await, so if Revision changes during the write, the snapshot
/// still counts as stale next time. Hex documents record wrap as true and zero line, EOL and zoom.
/// The manifest is flushed to disk before File.Replace. Cleanup keeps snapshots named by either
/// manifest and ignores IO and JSON errors.
/// </summary>
public async Task SaveAsync(List<Document> documents,int active,bool whitespace,bool eol,bool controls,List<SessionDocument>? unavailable=null,bool autoIndent=true){Directory.CreateDirectory(directory);var data=new List<SessionDocument>();foreach(var document in documents.ToArray()){if(document.Loading||document.Page.IsDisposed)throw new IOException("문서를 여는 중입니다.");if((document.Dirty||document.Path==null)&&(document.Snapshot==null||document.SnapshotRevision!=document.Revision||!File.Exists(document.Snapshot))){string target=Path.Combine(directory,$"{document.Id}-{Guid.NewGuid():N}.snapshot"),temp=target+".tmp";long revision=document.Revision;try{if(document.Editor!=null)await document.Editor.WriteStreamAsync(temp,FileTypes.Utf8.Strict,false,true);else await document.Hex!.WriteAsync(temp);File.Move(temp,target);document.Snapshot=target;document.SnapshotRevision=revision;}catch{if(File.Exists(temp))File.Delete(temp);throw;}}var editor=document.Editor;var selections=new List<Selection>();if(editor!=null)for(int i=0;i<(int)editor.Call(SCI_GETSELECTIONS);i++)selections.Add(new((long)editor.Call(SCI_GETSELECTIONNANCHOR,i),(long)editor.Call(SCI_GETSELECTIONNCARET,i)));data.Add(new SessionDocument{Id=document.Id,Path=document.Path,Name=document.Name,Encoding=document.Encoding,Language=document.Language,ViewMode=document.Surface?.Mode??DocumentViewMode.Source,Binary=document.Hex!=null,Dirty=document.Dirty,Snapshot=document.Dirty||document.Path==null?document.Snapshot:null,Caret=editor?.Caret??document.Hex!.Caret,Anchor=editor?.Anchor??document.Hex!.Anchor,FirstLine=editor?.Call(SCI_GETFIRSTVISIBLELINE)??0,Selections=selections,Wrap=editor==null||(nuint)editor.Call(SCI_GETWRAPMODE)>0,Eol=(int)(editor?.Call(SCI_GETEOLMODE)??0),Zoom=(int)(editor?.Call(SCI_GETZOOM)??0),Stamp=document.Stamp,OriginalLength=document.OriginalLength});}if(unavailable!=null)data.AddRange(unavailable);string temporary=Manifest+".tmp";string text=JsonSerializer.Serialize(new Session{Active=active,Documents=data,WhiteSpace=whitespace,EolVisible=eol,ControlsVisible=controls,AutoIndent=autoIndent},new JsonSerializerOptions{WriteIndented=true});await File.WriteAllTextAsync(temporary,text);using(var fs=new FileStream(temporary,FileMode.Open,FileAccess.ReadWrite,FileShare.None))fs.Flush(true);if(File.Exists(Manifest))File.Replace(temporary,Manifest,Manifest+".bak",true);else File.Move(temporary,Manifest);var current=data.Select(x=>x.Snapshot).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);try{if(File.Exists(Manifest+".bak"))foreach(string snapshot in JsonSerializer.Deserialize<Session>(File.ReadAllText(Manifest+".bak"))?.Documents.Select(x=>x.Snapshot).OfType<string>()??Array.Empty<string>())current.Add(snapshot);foreach(string snapshot in Directory.GetFiles(directory,"*.snapshot"))if(!current.Contains(snapshot))File.Delete(snapshot);}catch(Exception ex)when(ex is IOException or JsonException){}}}
