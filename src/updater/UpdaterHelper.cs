/*
 * Runs the update job found in the folder above the helper's own directory. Main reads
 * request.json and either runs headless for isolated verification or shows a progress form that
 * runs Run on a background task. Run verifies the signed update.json, waits for the running app to
 * exit, checks that the installed program is unchanged, and applies the staged package. It then
 * starts the new executable in a health-check mode, writes result.json and relaunches. If a
 * failure happens after files were replaced, it restores the backup and relaunches the previous
 * program; the exit code is 0 only on success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ThreadsWriter.Updates;
public static class UpdaterHelper {
    [STAThread]
    public static int Main(string[] args) {
        // The job folder holds every input and output used below: request.json, update.json,
        // package, backup, result.json and the log.
        var job=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..")).TrimEnd('\\');
        try {
            if(args.Length!=0)throw new Exception("업데이트 도우미 인수가 올바르지 않아요.");
            UpdateJob.Check(job); var request=UpdateCore.Json.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(job,"request.json")));
            if(request==null)throw new Exception("업데이트 요청이 비어 있어요.");
            // Verification-only runs skip the form, and the exit code comes straight from Run.
            if(request.verifyOnly)return Run(job,null).success?0:1;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UpdateOutcome result=null;
            // result is set by the form's callback and read after Application.Run returns; if it
            // is still null, the exit code is 1.
            using(var progress=new UpdateProgressForm(job,async report=>result=await Task.Run(()=>Run(job,report)),true))
                Application.Run(progress);
            return result!=null&&result.success?0:1;
        } catch(Exception e) {
            // A failure while reporting is swallowed so the message box still appears.
            try{UpdateJob.Report(job,"업데이트 실패",0,e.Message,true,false);}catch{}
            MessageBox.Show(e.Message,"글공방 업데이트 실패",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }
    static UpdateOutcome Run(string job,Action<string,int,string> display) {
        bool changed=false;UpdateRequest request=null;UpdateManifest manifest=null;var target="";
        var receipt=Path.Combine(job,"result.json");
        // Every step is recorded through UpdateJob.Report; display is null on the headless path.
        Action<string,int,string>report=(phase,percent,detail)=>{UpdateJob.Report(job,phase,percent,detail,false,false);if(display!=null)display(phase,percent,detail);};
        try {
            UpdateJob.Check(job);
            if(File.Exists(Path.Combine(job,"cancel-handoff.json")))throw new Exception("앱 종료 인계를 취소했어요. 현재 프로그램은 유지됩니다.");
            report("업데이트 파일을 확인하고 있어요",5,"서명과 설치 대상을 확인해요.");
            request=UpdateCore.Json.Deserialize<UpdateRequest>(File.ReadAllText(Path.Combine(job,"request.json")));
            // Passing null makes Verify use its built-in key.
            manifest=UpdateCore.Verify(File.ReadAllText(Path.Combine(job,"update.json")),null);
            // installDir must be rooted and at least five characters long: "C:\ab" passes, "C:\a"
            // fails.
            if(request==null||!Path.IsPathRooted(request.installDir)||request.installDir.Length<5)throw new Exception("설치 폴더를 확인해 주세요.");
            target=Path.GetFullPath(request.installDir).TrimEnd('\\');
            UpdateCore.NoLinks(target);
            // Verification-only runs may install only into the job's test-install folder.
            if(request.verifyOnly&&!target.Equals(Path.Combine(job,"test-install"),StringComparison.OrdinalIgnoreCase))throw new Exception("검증 전용 실행은 격리 폴더에서만 허용해요.");
            // The mutex name comes from a hash of the lowercased path, so differently cased
            // spellings of one folder share a lock. WaitOne(0) fails at once instead of waiting.
            using(var mutex=new System.Threading.Mutex(false,"Local\\GeulgongbangUpdate-"+HashText(target.ToLowerInvariant()))) {
                if(!mutex.WaitOne(0))throw new Exception("이 폴더에서 다른 업데이트가 진행 중이에요.");
                try {
                    UpdateCore.VerifyFiles(Path.Combine(job,"package"),manifest);
                    UpdateCore.Write(Path.Combine(job,"helper-ready.json"),UpdateCore.Json.Serialize(new{version=manifest.version,pid=Process.GetCurrentProcess().Id}));
                    report("실행 중인 글공방의 종료를 기다리고 있어요",10,"앱에서 시작한 업데이트는 자동 종료돼요. 이전 버전이 계속 열려 있으면 트레이에서 완전 종료해 주세요.");
                    if(request.parentPid>0) {
                        try {
                            var p=Process.GetProcessById(request.parentPid);
                            try {
                                if(!p.HasExited) {
                                    // The start-time and executable-path check prevents waiting on
                                    // an unrelated process that has reused the PID.
                                    if(p.StartTime.ToUniversalTime().ToString("o")!=request.parentStarted||!p.MainModule.FileName.Equals(Path.Combine(target,"ThreadsWriter.exe"),StringComparison.OrdinalIgnoreCase))
                                        throw new Exception("실행 중인 프로그램 정보가 달라요.");
                                    var deadline=DateTime.UtcNow.AddSeconds(90);
                                    // The loop polls every 150 ms for up to 90 s, checking for the
                                    // cancel file on each pass.
                                    while(!p.WaitForExit(150)) {
                                        if(File.Exists(Path.Combine(job,"cancel-handoff.json")))throw new Exception("앱 종료 인계를 취소했어요. 현재 프로그램은 유지됩니다.");
                                        if(DateTime.UtcNow>deadline)throw new Exception("글공방이 종료되지 않았어요. 트레이에서 완전 종료한 뒤 다시 업데이트해 주세요.");
                                    }
                                }
                            } finally{p.Dispose();}
                        } catch(ArgumentException){}
                    }
                    if(File.Exists(Path.Combine(job,"cancel-handoff.json")))throw new Exception("앱 종료 인계를 취소했어요.");
                    // SameFolder counts a live process whose path cannot be read as being in the
                    // same folder.
                    if(Process.GetProcessesByName("ThreadsWriter").Any(p=>SameFolder(p,target)))
                        throw new Exception("같은 폴더의 다른 글공방 창이 실행 중이에요. 트레이에서 완전 종료해 주세요.");
                    var exe=Path.Combine(target,"ThreadsWriter.exe");
                    // This checks the folder still matches the request: no executable when none
                    // was expected, or the exact recorded hash otherwise.
                    if(request.oldExeHash=="") {
                        if(File.Exists(exe))throw new Exception("설치 대상이 변경됐어요.");
                    } else if(!File.Exists(exe)||UpdateCore.Hash(exe)!=request.oldExeHash)throw new Exception("현재 프로그램이 변경되어 중단했어요.");
                    report("프로그램 파일을 교체하고 있어요",20,"기존 파일을 백업하고 로그인·설정·예약 데이터는 보존해요.");
                    int replaced=0;
                    // Progress runs from 20 to 75: with 100 files, file 1 reports 20 (55/100
                    // rounds to 0), file 50 reports 47 and file 100 reports 75.
                    UpdateCore.Apply(Path.Combine(job,"package"),target,Path.Combine(job,"backup"),manifest,file=>report("프로그램 파일을 교체하고 있어요",20+(++replaced)*55/manifest.files.Length,file));
                    // Apply rolls back its own failures, so changed is set only afterwards; from
                    // here on, the catch block restores from the backup.
                    changed=true;
                    report("새 버전의 시작을 검증하고 있어요",80,"v"+manifest.version+" · 파일 교체 완료");
                    var health=Path.Combine(job,"health.txt");
                    Health(exe,health,target,manifest.version);
                    if(request.verifyOnly) {
                        // The first health file is moved aside so the second run must write a
                        // fresh one.
                        File.Move(health,Path.Combine(job,"initial-health.txt"));
                        report("새 버전의 재시작을 검증하고 있어요",90,"운영 계정과 발송기는 시작하지 않는 격리 검증이에요.");
                        Health(exe,health,target,manifest.version);
                    }
                    // The receipt is written before the relaunch, so the new process can read it
                    // through the --update-result argument.
                    UpdateCore.Write(receipt,UpdateCore.Json.Serialize(new UpdateReceipt{status="applied",version=manifest.version,message="업데이트와 시작 검증 완료",at=DateTimeOffset.UtcNow.ToString("o")}));
                    if(!request.verifyOnly) {
                        report("새 버전으로 다시 실행하고 있어요",95,"v"+manifest.version);
                        // A launch that gives no answer within 15 s still counts as a successful
                        // update, but with a different message.
                        if(!LaunchApp(new ProcessStartInfo(exe,"--update-result "+Quote(job)){UseShellExecute=true,WorkingDirectory=target})) {
                            UpdateJob.Report(job,"업데이트 성공 · 자동 실행 확인 필요",100,"파일 교체와 시작 검증은 완료했지만 자동 실행 요청의 응답을 확인하지 못했어요. 글공방을 직접 열어 주세요.",true,true);
                            return new UpdateOutcome{success=true,message="v"+manifest.version+" 설치와 시작 검증은 완료됐어요.\n자동 실행 요청의 응답을 확인하지 못했어요. 글공방을 직접 열어 주세요."};
                        }
                    }
                    UpdateJob.Report(job,"업데이트 성공",100,"v"+manifest.version+" 설치 및 시작 검증을 완료했어요.",true,true);
                    return new UpdateOutcome{success=true,message="v"+manifest.version+" 업데이트가 완료됐어요.\n"+(request.verifyOnly?"격리 시작·재시작 검증 완료":"글공방을 다시 실행했어요. 작성 중이던 글은 복구본에서 복원해요.")};
                } finally{mutex.ReleaseMutex();}
            }
        } catch(Exception e) {
            var message=e.Message;
            // Restore runs only once Apply has completed; earlier failures leave the install
            // untouched or already rolled back.
            if(changed&&request!=null&&manifest!=null) {
                try {
                    report("문제가 발생해 이전 버전으로 복구하고 있어요",85,message);
                    UpdateCore.Restore(target,Path.Combine(job,"backup"),manifest);
                    message+="\n이전 프로그램 파일로 복구했어요.";
                    if(!request.verifyOnly) {
                        var draft=UpdateJob.Recovery(job);
                        // UpdateJob.Recovery returns an empty string when there is nothing to
                        // open, and then the app starts with no arguments.
                        if(!LaunchApp(new ProcessStartInfo(Path.Combine(target,"ThreadsWriter.exe"),draft==""?"":"--open "+Quote(draft)){UseShellExecute=true,WorkingDirectory=target}))
                            message+="\n이전 글공방을 직접 실행해 주세요.";
                    }
                } catch(Exception restore) {message+="\n복구 확인 필요: "+restore.Message;}
            }
            try {
                // The full exception text goes to events.log, while the receipt and report carry
                // the user-facing message. Failures here are swallowed so an outcome is still
                // returned.
                File.AppendAllText(Path.Combine(job,"events.log"),e+Environment.NewLine);
                UpdateCore.Write(receipt,UpdateCore.Json.Serialize(new UpdateReceipt{status="failed",version=manifest==null?"":manifest.version,message=message,at=DateTimeOffset.UtcNow.ToString("o")}));
                UpdateJob.Report(job,"업데이트 실패",0,message,true,false);
            } catch {}
            return new UpdateOutcome{success=false,message=message+"\n‘진행 기록 보기’에서 상세 내용을 확인할 수 있어요."};
        }
    }
    /// <summary>
    /// Passes only if the new executable exits with code 0 and the health file contains exactly
    /// "READY " followed by the version. Process.Start runs on a task with a 30 s limit, then the
    /// process gets 30 s to exit.
    /// </summary>
    static void Health(string exe,string health,string target,string version) {
        var task=Task.Run(()=>Process.Start(new ProcessStartInfo(exe,"--update-health-check "+Quote(health)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=target}));
        if(!task.Wait(30000)) {
            // After a start timeout, this continuation later kills and disposes the process if one
            // appeared, or reads the exception so it is not left unobserved.
            task.ContinueWith(t=>{
                if(t.Status==TaskStatus.RanToCompletion&&t.Result!=null) {
                    try{if(!t.Result.HasExited)t.Result.Kill();}catch{}
                    t.Result.Dispose();
                } else if(t.IsFaulted) {
                    var ignored=t.Exception;
                }
            },TaskScheduler.Default);
            throw new Exception("시작 확인용 프로세스 실행 요청이 응답하지 않아요. 보안 프로그램 알림과 진행 기록을 확인해 주세요.");
        }
        using(var p=task.GetAwaiter().GetResult()) {
            if(!p.WaitForExit(30000)) {
                try{p.Kill();}catch{}
                // After Kill, a further 3 s is allowed; a process still alive after that gets its
                // own message.
                if(!p.WaitForExit(3000))throw new Exception("시작 확인용 프로세스가 응답하지 않아요. 보안 프로그램 알림을 확인해 주세요. 종료 대기는 중단했어요.");
                throw new Exception("새 프로그램 시작 확인 시간이 초과됐어요. 보안 프로그램 알림과 진행 기록을 확인해 주세요.");
            }
            if(p.ExitCode!=0||!File.Exists(health)||File.ReadAllText(health)!="READY "+version)throw new Exception("새 프로그램 시작 검증에 실패했어요.");
        }
    }
    /// <summary>
    /// Returns false when Process.Start does not return within 15 s, or when it returns null, which
    /// shell execution can do without starting a new process.
    /// </summary>
    static bool LaunchApp(ProcessStartInfo info) {
        var task=Task.Run(()=>Process.Start(info));
        if(!task.Wait(15000)) {
            task.ContinueWith(t=>{
                if(t.Status==TaskStatus.RanToCompletion&&t.Result!=null) {
                    t.Result.Dispose();
                } else if(t.IsFaulted) {
                    var ignored=t.Exception;
                }
            },TaskScheduler.Default);
            return false;
        }
        using(var p=task.GetAwaiter().GetResult())return p!=null;
    }
    static bool SameFolder(Process p,string folder){
        // If the module path cannot be read, a live process is treated as a match; if even
        // HasExited fails, it is not.
        try{return!p.HasExited&&Path.GetDirectoryName(p.MainModule.FileName).Equals(folder,StringComparison.OrdinalIgnoreCase);}
        catch{try{return!p.HasExited;}catch{return false;}}
    }
    /// <summary>
    /// Quote wraps the text in double quotes and escapes inner quotes with a backslash. HashText
    /// returns the uppercase hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    public static string Quote(string s){return"\""+s.Replace("\"","\\\"")+"\"";} private static string HashText(string s){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","");}
}
namespace ThreadsWriter.Updates {
    /// <summary>
    /// Holds an RSA public key in XML key-value form and an origin string as constants.
    /// </summary>
    public static class UpdateTrust {
        public const string PublicKey="<RSAKeyValue><Modulus>0/qrA6UwhyX2BreyGOLYjsCUb+nz3haEGVbIE0LQmgyQIWvZqE6cDGCEL7yZZNJQZolKV7DPhvx416UfxLfrP8zXw6MaDmj9HIPyFotNj/0+od1fKSQaG5uQsDVb/RjpMssOkK9qXXP0yV2QBzrojiau/gwL5IefTNLesGGYnmkRxTelj5SWskPA3JJbs+Z25zvIE6CaUpqQOsOtPyIXcMr4YNPmnBorP+S+lS7MSvqr2OfxGaDYK01X1PykLR3Zr+zFrCUsg3ZHJpFonKsEklWDbHyHszStG0xZHyRx+/UaQJPt3N0T09dplVS91lqxcCPPWM2aSqFNrQK5Dh3sz2kDLBou8hpfK2GXi56XJXEytZgg5/fOqSTrD9qx4fcApsVP8FXsIkbALiZuK1912paLxyiKDjHPS+oRUzsyv3fHvDkQZeTOK/L0h+k/LvZAjP/3SljToHwd2q6flPIVT3uWvfpp5yiSe00JJFW6D+bmsE8KjsgjITvya5e3FNXB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public const string Origin="https://writer-updates.example";
    }
}
