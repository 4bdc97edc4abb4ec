/*
 * Exercises the macro recorder and player against a live editor control hosted on a test form,
 * reporting each outcome through the supplied check callback. One long-lived MacroController
 * records native edits into Last, and later RunAsync calls without explicit steps replay that
 * recording, so the order of the steps matters. Hand-built MacroStep arrays test until-end-of-file
 * termination, semantic search, replace and format steps, and the rejection of unsafe steps.
 * Separate controllers on fresh or shared profile folders cover persistence, gated capture and
 * corrupt files. The run ends by driving the main window, taking screenshots into the output
 * folder and waiting for the window to close.
 */
namespace LitePad;
using System.Runtime.InteropServices; using System.Text.Json; using System.Text.RegularExpressions; using Win = System.Windows.Forms;
static class MacroTests {
 /// <summary>
 /// Builds a raw message step. Text is stored as UTF-8 bytes, and a null text leaves Data null so
 /// the step carries no payload.
 /// </summary>
 static MacroStep Native(int message,string?text=null,long wp=0)=>new(){Message=message,WParam=wp,Data=text is null?null:System.Text.Encoding.UTF8.GetBytes(text)};
 public static async Task RunAsync(Win.Form host,string folder,string output,Action<bool,string>check){
  // Reading Handle forces the native window to exist before any message is sent to the control.
  using var s=new Sci();((Win.Control)host).Controls.Add(s);_=s.Handle;
  string profile=Path.Combine(folder,"macro-profile");
  // This controller stays open across most checks below, so each Start/Stop pair replaces Last and
  // later parameterless replays use whatever was recorded most recently.
  using(var macros=new MacroController(profile)){
   macros.Attach(s);s.SetText("one\ntwo\nthree");s.Select(0,0);
   s.Call(2175);macros.Start();
   s.Call(2312);s.Str(2170,"// ");s.Call(2300);
   macros.Stop();
   // Recording must keep exactly the three calls made between Start and Stop, in their original
   // order.
   check(macros.Last.Select(step=>step.Message).SequenceEqual(new[]{2312,2170,2300}),"Native SCN_MACRORECORD captures text insertion and cursor movements");
   check(System.Text.Encoding.UTF8.GetString(macros.Last[1].Data!)=="// ","Macro text is copied out of the temporary native pointer");
   s.SetText("one\ntwo\nthree");s.Select(0,0);s.Call(2175);
   // The whole recording is replayed twice, so the first two of the three lines gain the prefix
   // and the third line stays unchanged.
   var repeated=await macros.RunAsync(s,repeats:2);
   check(repeated.Completed==2&&s.AllText()=="// one\n// two\nthree","Fixed repeat count applies exactly twice");
   s.Call(2176);check(s.AllText()=="one\ntwo\nthree","One undo reverses the entire repeated macro");
   s.SetText("one\ntwo\nthree");s.Select(0,0);
   var untilEnd=await macros.RunAsync(s,repeats:1,untilEnd:true);
   // Three lines with the caret at the start give three completed passes, one per original line,
   // and no extra pass after the last line.
   check(s.AllText()=="// one\n// two\n// three"&&untilEnd.Completed==3,"Run until EOF edits every original line including the last line once");
   // Offset 2 is the start of the second line, so the first line must stay untouched.
   s.SetText("a\nb\nc\nd");s.Select(2,2);
   untilEnd=await macros.RunAsync(s,repeats:1,untilEnd:true);
   check(s.AllText()=="a\n// b\n// c\n// d","Run until EOF begins at current cursor position");
   // Randomized documents with varying line lengths and empty lines.
   var rng=new Random(72);
   for(int trial=0;trial<60;trial++){
    string[] lines=Enumerable.Range(0,rng.Next(1,20)).Select(_=>new string('x',rng.Next(0,10))).ToArray();
    s.SetText(string.Join("\n",lines));s.Select(0,0);
    await macros.RunAsync(s,repeats:1,untilEnd:true);
    check(s.AllText()==string.Join("\n",lines.Select(line=>"// "+line)),$"EOF repetition covers short/empty lines {trial}");
   }
   // The returned entry's Id is what Rename and Delete use below.
   var saved=macros.SaveLast("줄 앞 주석");
   // A second controller on the same profile folder must read back both the last recording and the
   // saved list from disk.
   using(var restored=new MacroController(profile)){
    check(restored.Last.Count==3&&restored.Saved.Single().Name=="줄 앞 주석","Last recording and named macros persist in profile");
    s.SetText("abc");s.Select(0,0);await restored.RunAsync(s,steps:restored.Saved[0].Steps);
    check(s.AllText()=="// abc","Persisted named macro replays without native pointers");
    restored.Rename(saved.Id,"주석 추가");
    check(restored.Saved[0].Name=="주석 추가","Saved macro can be renamed");
    restored.Delete(saved.Id);
    check(restored.Saved.Count==0,"Saved macro can be deleted");
   }
   // Korean text typed as WM_CHAR messages.
   s.SetText("");s.Select(0,0);macros.Start();
   foreach(char c in "한글")s.Call(258,c);
   macros.Stop();
   check(s.AllText()=="한글"&&macros.Last.Count>0,"Actual WM_CHAR Korean typing is recorded");
   // With no steps given, RunAsync replays Last, which now holds the character-by-character
   // recording.
   s.SetText("");await macros.RunAsync(s,repeats:1);check(s.AllText()=="한글","Recorded Korean typing replays as UTF-8");
   s.SetText("");s.Call(2031,0);macros.Start();s.Call(2329);macros.Stop();
   check(macros.Last.Count==1&&macros.Last[0].Message==2329,"CRLF recording normalizes to one newline command");
   s.SetText("");s.Call(2031,2);await macros.RunAsync(s,repeats:1);
   check(s.AllText()=="\n","Recorded newline follows target document EOL mode");
   // Until EOF terminates for insertion-only, line-deleting, line-moving and newline-only macros.
   s.SetText("abc");s.Select(0,0);
   var insertion=new[]{Native(2170,"X")};
   // Positional arguments here are steps, one repeat and until-end true; the document must grow by
   // a single insertion only.
   var bounded=await macros.RunAsync(s,insertion,1,true);
   check(bounded.Completed==1&&s.AllText()=="Xabc","Until EOF stops insertion-only macros rather than growing indefinitely");
   s.SetText("a\nb\nc");s.Select(0,0);
   var lineEnd=new[]{Native(2338)}; // Delete line.
   untilEnd=await macros.RunAsync(s,lineEnd,1,true);
   // The bound of four completions allows one pass per line plus a final pass on the empty
   // document.
   check(s.AllText()==""&&untilEnd.Completed<=4,"Until EOF handles shrinking documents and line deletion");
   s.SetText("a\nb\nc");s.Select(4,4);
   untilEnd=await macros.RunAsync(s,new[]{Native(2302)},1,true); // Move up one line.
   check(untilEnd.Completed==1,"Until EOF stops a macro that moves away from document end");
   s.SetText("abc");s.Select(0,0);
   var lineFeed=new[]{Native(2329)}; // New Line.
   untilEnd=await macros.RunAsync(s,lineFeed,1,true);
   check(untilEnd.Completed==1,"Until EOF stops a macro that only creates new lines");
   // Semantic search/regex operations are recorded as options, not raw byte pointers.
   s.SetText("猫 dog 猫 dog");s.Select(0,0);
   var find=new MacroStep{Kind=MacroStepKind.Find,Query="dog",Wrap=false};
   await macros.RunAsync(s,new[]{find});
   // The document mixes multi-byte characters with ASCII, so the selection is only correct if byte
   // offsets are used rather than character indexes.
   check(s.TextRange(s.SelectionStart,s.SelectionEnd-s.SelectionStart)=="dog","Recorded semantic search finds UTF-8 byte offsets");
   var replace=new MacroStep{Kind=MacroStepKind.Replace,Query="dog",Replacement="개",Wrap=false};
   // Both matches are replaced, one per pass, and the run ends once no match remains.
   await macros.RunAsync(s,new[]{replace},repeats:1,untilEnd:true);
   check(s.AllText()=="猫 개 猫 개","Recorded semantic replace repeats until no matches remain");
   s.SetText("a1 b2");s.Select(0,0);
   await macros.RunAsync(s,new[]{new MacroStep{Kind=MacroStepKind.ReplaceAll,Query=@"([a-z])(\d)",Replacement=@"\2\1",Flags=0x00A00000}});
   check(s.AllText()=="1a 2b","Recorded regex replace-all retains captures and options");
   s.SetText("{\"한글\":true}");s.Select(0,0);
   await macros.RunAsync(s,new[]{new MacroStep{Kind=MacroStepKind.Format,Query="json"}});
   check(s.AllText().Contains('\n')&&JsonDocument.Parse(s.AllText()).RootElement.GetProperty("한글").GetBoolean(),"Formatting command replays semantically instead of storing absolute offsets");
   s.SetText("z\na\nb");s.Select(0,s.Length);
   await macros.RunAsync(s,new[]{new MacroStep{Kind=MacroStepKind.SortLines}});
   // Either line ending is accepted, because the sort may rejoin lines with a different
   // end-of-line sequence.
   check(s.AllText()=="a\r\nb\r\nz"||s.AllText()=="a\nb\nz","Selected-line sort is replayed");
   s.SetText("a\nb\nc");s.Select(0,0);s.Call(2573,2,2);s.Call(2573,4,4);
   // With the caret at the start of each of the three lines, numbering from 10 in steps of 5
   // inserts 10, 15 and 20.
   await macros.RunAsync(s,new[]{new MacroStep{Kind=MacroStepKind.Column,Number=true,Start=10,Increment=5}});
   check(s.AllText()=="10a\n15b\n20c","Column-numbering macro uses current multiple cursors");
   s.SetText("dog dog");s.Select(0,0);
   untilEnd=await macros.RunAsync(s,new[]{find},1,true);
   check(untilEnd.Completed<=3,"Until EOF never wraps recorded searches back to document start");
   s.SetText("x\ny");await macros.RunAsync(s,new[]{new MacroStep{Kind=MacroStepKind.ConvertEol,WParam=0}});
   check(s.AllText()=="x\r\ny","Recorded EOL conversion replays");
   bool rejected=false;
   // The step carries a raw parameter value; the check requires InvalidDataException to be thrown
   // before anything is executed.
   try{await macros.RunAsync(s,new[]{new MacroStep{Message=2358,LParam=123}});}
   catch(InvalidDataException){rejected=true;}
   check(rejected,"Macro replay rejects commands that could treat persisted values as pointers");
   s.SetText("");s.Select(0,0);
   using(var timer=new Win.Timer{Interval=15}){
    // The timer fires on the UI thread, so cancellation only takes effect if RunAsync yields
    // between repeats.
    timer.Tick+=delegate{macros.Cancel();};timer.Start();
    var cancelled=await macros.RunAsync(s,insertion,1000000);
    timer.Stop();
    check(cancelled.Cancelled&&cancelled.Completed<1000000,"Long repeat remains responsive and can be cancelled");
    // After cancellation, a single undo must still restore the empty document.
    s.Call(2176);check(s.AllText()=="","Cancelled repetition remains one undo action");
   }
   // File loading must not be captured.
   bool captureAllowed=false;
   using(var loading=new MacroController(Path.Combine(folder,"loading-macro"))){
    // The predicate gates capture, so the SetText below happens while capture is refused and only
    // the later insertion is counted.
    loading.Attach(s,delegate{return captureAllowed;});loading.Start();
    s.SetText("loaded file");captureAllowed=true;s.Str(2170,"edited");loading.Stop();
    check(loading.Last.Count==1,"File loading is excluded from native recording");
   }
   string badPath=Path.Combine(folder,"bad-macro");Directory.CreateDirectory(badPath);
   // A file holding a disallowed step must load with Error set and an empty Last rather than
   // yielding a runnable macro.
   File.WriteAllText(Path.Combine(badPath,"macros.json"),JsonSerializer.Serialize(new MacroFile(1,[new(){Message=2358,LParam=1}],[])));
   using(var bad=new MacroController(badPath))check(bad.Last.Count==0&&bad.Error!=null,"Invalid macro files are preserved and not executed");
   // Icon file holds nine size variants.
   using(var stream=File.OpenRead(Path.Combine(AppContext.BaseDirectory,"data","LitePad.ico")))using(var binary=new BinaryReader(stream)){
    // An ICO header is three little-endian 16-bit fields: reserved 0, type 1 for icons, then the
    // image count. The && chain reads them in that order.
    check(binary.ReadUInt16()==0&&binary.ReadUInt16()==1&&binary.ReadUInt16()==9,"Windows icon contains nine size variants from 16 to 256 pixels");
   }
   // Main-window wiring: typed text is replayed through its Edit control.
   using(var app=new MainForm(Path.Combine(folder,"macro-app"),[],false)){
    // Ready must complete before Current and its editor are used.
    app.Show(host);await app.Ready;
    app.Current.Editor.SetText("첫 번째 줄\r\n두 번째 줄\r\n세 번째 줄");
    app.Current.Editor.Select(0,0);
    app.Macros.Start();app.Current.Editor.Call(2312);
    app.Current.Editor.Str(2170,"// ");app.Current.Editor.Call(2300);
    app.Macros.Stop();
    check(app.Macros.Last.Count==3,"Main window connects the recorder to its text tabs");
    SelfTests.Screenshot(app,Path.Combine(output,"macro-preview.png"));
    var savedDocument=app.NewDocument("저장된 문서.txt");
    savedDocument.Editor.SetText("저장된 문서의 아이콘은 배경이 투명합니다.");savedDocument.Editor.Saved();
    var dirty=app.NewDocument("편집 중.txt");
    dirty.Editor.Str(2170,"저장하지 않은 문서는 파스텔 빨강으로 표시됩니다.");
    // The short delays let the window repaint so each screenshot reflects the state just set.
    await Task.Delay(80);
    SelfTests.Screenshot(app,Path.Combine(output,"tab-status-idle.png"));
    app.Macros.Start();await Task.Delay(80);
    SelfTests.Screenshot(app,Path.Combine(output,"tab-status-recording.png"));
    app.Macros.Stop();
    // The width is saved, shrunk to the minimum for the compact screenshot, and restored
    // afterwards.
    int wide=((Win.Control)app).Width;((Win.Control)app).Width=((Win.Control)app).MinimumSize.Width;
    await Task.Delay(80);
    SelfTests.Screenshot(app,Path.Combine(output,"toolbar-compact-preview.png"));
    ((Win.Control)app).Width=wide;
    using(var dialog=new MacroRunDialog(app.Macros)){
     dialog.Show(app);await Task.Delay(80);
     SelfTests.Screenshot(dialog,Path.Combine(output,"macro-repeat-preview.png"));
     dialog.Close();
    }
    // The handler is attached before Close so the completion cannot be missed, and awaiting it
    // keeps disposal from running before the form has closed.
    var closed=new TaskCompletionSource();app.FormClosed+=delegate{closed.TrySetResult();};
    app.Close();await closed.Task;
   }
  }
 }
}
