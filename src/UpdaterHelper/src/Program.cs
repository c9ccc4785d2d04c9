/*
 * Validates an update job folder under the user's local app data, writes progress snapshots and an
 * event log into it, waits on a separately started helper process, and shows a window that runs an
 * update action while displaying its progress. StartHelper and Check run first so a bad job path
 * throws before anything launches. StartHelper and WaitReady both write a cancel-handoff.json
 * marker into the job when they give up waiting. The form hands its own Report method to the
 * action as the progress callback, and it refuses to close until the action's outcome arrives.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace ThreadsWriter.Updates {
public static class UpdateJob {
    /// <summary>
    /// Trimming the trailing backslash makes GetDirectoryName return the real parent. The parent
    /// must equal the updates folder, ignoring case, and the name must be exactly 32 lowercase hex
    /// characters, so a nested subfolder or uppercase hex throws.
    /// </summary>
    public static string Check(string value){string p=Path.GetFullPath(value).TrimEnd('\\');string b=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ThreadsWriter","updates");if(!string.Equals(Path.GetDirectoryName(p),b,StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(Path.GetFileName(p),"^[a-f0-9]{32}$"))throw new Exception("업데이트 작업 경로가 올바르지 않아요.");UpdateCore.NoLinks(p);return p;}
    /// <summary>
    /// Percent is clamped, so 130 becomes 100 and -5 becomes 0. progress.json is replaced on every
    /// call, while events.log gains one line per call.
    /// </summary>
    public static void Report(string job,string phase,int percent,string detail="",bool terminal=false,bool success=false){var state=new UpdateProgressState{phase=phase,message=phase,percent=Math.Max(0,Math.Min(100,percent)),detail=detail??"",terminal=terminal,success=success,at=DateTimeOffset.UtcNow.ToString("o")};UpdateCore.Write(Path.Combine(job,"progress.json"),UpdateCore.Json.Serialize(state));File.AppendAllText(Path.Combine(job,"events.log"),state.at+" | "+state.percent+"% | "+phase+" | "+detail+Environment.NewLine);}
    /// <summary>
    /// Polls every 100 ms for up to 20 s. It returns as soon as the ready file exists and throws at
    /// once if the helper has already exited.
    /// </summary>
    public static async Task WaitReady(Process helper,string job){const int timeoutMilliseconds=20000;var deadline=DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);while(DateTime.UtcNow<deadline){if(File.Exists(Path.Combine(job,"helper-ready.json")))return;if(helper.HasExited)throw new Exception("업데이트 도우미가 시작되지 않았어요. 보안 프로그램 알림과 작업 기록을 확인해 주세요.");await Task.Delay(100);}UpdateCore.Write(Path.Combine(job,"cancel-handoff.json"),"{}");throw new Exception("업데이트 도우미의 시작 확인 시간이 지났어요. 현재 프로그램은 유지했어요. 보안 프로그램 알림과 작업 기록을 확인해 주세요.");}
    /// <summary>
    /// If the launch task loses the race against the timeout, the continuation disposes a Process
    /// that arrives later and reads a faulted task's exception so it stays observed. A launch that
    /// finishes in time is awaited, which returns the process or rethrows.
    /// </summary>
    public static async Task<Process> StartHelper(string helper,string job,Func<Task<Process>> startProcess=null,int timeoutMilliseconds=20000){Check(job);var launch=startProcess!=null?startProcess():Task.Run(()=>Process.Start(new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(helper)}));var timeout=Task.Delay(timeoutMilliseconds);var completed=await Task.WhenAny(launch,timeout);if(!ReferenceEquals(completed,launch)){UpdateCore.Write(Path.Combine(job,"cancel-handoff.json"),"{}");_=launch.ContinueWith(t=>{if(t.Status==TaskStatus.RanToCompletion&&t.Result!=null)t.Result.Dispose();else if(t.IsFaulted)GC.KeepAlive(t.Exception);},TaskScheduler.Default);throw new TimeoutException("업데이트 도우미 실행 요청이 응답하지 않아요. 현재 앱은 유지했어요. 보안 프로그램 알림과 오류 기록을 확인해 주세요.");}return await launch;}
    /// <summary>
    /// Returns the draft path only if the file exists and is at most 1048576 bytes; otherwise it
    /// returns an empty string.
    /// </summary>
    public static string Recovery(string job){var installJob=Check(job);var path=Path.Combine(installJob,"recovery-draft.json");UpdateCore.NoLinks(path);return File.Exists(path)&&new FileInfo(path).Length<=1048576?path:"";}
    public static string ClientLogPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ThreadsWriter","updates","client-events.log");
}
public sealed class UpdateProgressForm:Form{
 readonly Label phase=new Label{Name="installStatus",Dock=DockStyle.Fill,Text="업데이트 도우미를 시작하고 있어요…",Font=new Font("맑은 고딕",14,FontStyle.Bold)};
 readonly Label detail=new Label{Name="installDetail",Dock=DockStyle.Fill};readonly ProgressBar progress=new ProgressBar{Name="installProgress",Dock=DockStyle.Fill};readonly Button close=new Button{Name="installClose",Text="진행 중",Enabled=false,Width=150,Height=38};
 /// <summary>
 /// finishTimer closes the window 8 s after a successful finish. elapsedTimer rewrites the detail
 /// text each second as the last reported detail plus elapsed seconds. finished gates closing.
 /// </summary>
 readonly Timer finishTimer=new Timer{Interval=8000};readonly Timer elapsedTimer=new Timer{Interval=1000};readonly DateTime started=DateTime.UtcNow;string currentDetail="";bool finished;
 public UpdateProgressForm(string job,Func<Action<string,int,string>,Task<UpdateOutcome>> action,bool autoClose=true){
  Text="글공방 업데이트 진행";Name="UpdateProgressForm";StartPosition=FormStartPosition.CenterScreen;ClientSize=new Size(660,300);Font=new Font("맑은 고딕",11);BackColor=Color.FromArgb(248,250,252);MaximizeBox=false;
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=4};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,65));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,30));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
  layout.Controls.Add(phase,0,0);layout.Controls.Add(progress,0,1);layout.Controls.Add(detail,0,2);
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};bottom.Controls.Add(close);var log=new Button{Name="installLog",Text="진행 기록 보기",Width=150,Height=38};log.Click+=(s,e)=>{try{Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"notepad.exe"),"\""+Path.Combine(job,"events.log")+"\""){UseShellExecute=true});}catch(Exception x){detail.Text=x.Message;}};bottom.Controls.Add(log);layout.Controls.Add(bottom,0,3);Controls.Add(layout);
  // Every close attempt, including the user's, is cancelled until finished is set.
  close.Click+=(s,e)=>Close();FormClosing+=(s,e)=>{if(!finished){e.Cancel=true;detail.Text="파일 교체가 진행 중이에요. 성공 또는 실패 안내가 나올 때까지 이 창을 유지해 주세요.";}};FormClosed+=(s,e)=>{finishTimer.Dispose();elapsedTimer.Dispose();};
  finishTimer.Tick+=(s,e)=>{finishTimer.Stop();Close();};elapsedTimer.Tick+=(s,e)=>detail.Text=currentDetail+"\n경과 시간: "+(int)(DateTime.UtcNow-started).TotalSeconds+"초";
  // An exception from the action becomes a failed outcome carrying its message, so the window
  // always reaches the finished state.
  Shown+=async(s,e)=>{elapsedTimer.Start();UpdateOutcome outcome;try{outcome=await action(Report);}catch(Exception x){outcome=new UpdateOutcome{success=false,message=x.Message};}
    // The form may have been disposed during the await, so controls are not touched then.
    if(IsDisposed)return;
    elapsedTimer.Stop();finished=true;phase.Text=outcome.success?"업데이트 성공":"업데이트 실패";phase.ForeColor=outcome.success?Color.FromArgb(0,105,85):Color.Firebrick;
    // On failure the bar keeps its last reported value.
    detail.Text=outcome.message;progress.Value=outcome.success?100:progress.Value;close.Enabled=true;close.Text="닫기";if(outcome.success&&autoClose)finishTimer.Start();
  };
 }
 /// <summary>
 /// May be called from any thread. Off the UI thread it re-posts itself through BeginInvoke and
 /// returns immediately.
 /// </summary>
 public void Report(string text,int value,string extra){if(IsDisposed)return;if(InvokeRequired){BeginInvoke((Action)(()=>Report(text,value,extra)));return;}
     phase.Text=text;progress.Value=Math.Max(0,Math.Min(100,value));currentDetail=extra??"";detail.Text=currentDetail;}
}
}
