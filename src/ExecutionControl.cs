/*
 * Enforces a blocklist policy by matching installed products against enabled rules and collecting
 * their executables, minus system and shell binaries. The list is written to a plan file, which is
 * handed to a PowerShell script extracted from the assembly's embedded resources. Apply rewrites
 * the plan and reruns the script only when the file set, the files' write times or the policy
 * revision change, or when five minutes have passed. BlockEvents watches the AppLocker EXE and DLL
 * log for event 8004 and keeps events whose rule name carries the agent prefix, saving them to a
 * pending list and a recent list under one lock. BlockToast is a borderless notice in the
 * bottom-right corner that does not take focus, and the last three classes only hold data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace CALVADOR{
/// <summary>
/// signature and applied persist across Apply calls. Their starting values ("" and MinValue) make
/// the first Apply run the script, because a real signature always ends with ":" plus the revision.
/// </summary>
public static class ExecutionControl{public static readonly string Script=Path.Combine(Core.InstallDir,"ApplyPolicy.ps1");static string signature="";static DateTime applied=DateTime.MinValue;
 /// <summary>
 /// Run executes the file at Script, so this must run first; File.Create truncates any existing
 /// copy.
 /// </summary>
 public static void InstallResource(){using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("ApplyPolicy.ps1")){using(var f=File.Create(Script))s.CopyTo(f);}}
 /// <summary>
 /// The rule name must be non-empty and contained in the normalized product name. The one named
 /// 한글뷰어 also matches products naming Hangul or Hancom Office together with a viewer word. An empty
 /// rule publisher accepts any publisher.
 /// </summary>
 public static bool Matches(Product p,Rule r){if(!r.enabled)return false;string c=Core.Key(p.name),n=Core.Key(r.name);bool hangul=n=="한글뷰어"&&(c.Contains("한글")||c.Contains("한컴오피스")||c.Contains("hancomoffice"))&&(c.Contains("뷰어")||c.Contains("viewer"));return n.Length>0&&(c.Contains(n)||hangul)&&(String.IsNullOrEmpty(r.publisher)||Core.Key(p.publisher).Contains(Core.Key(r.publisher)));}
 /// <summary>
 /// Each check rejects: missing files, reparse points, files whose version info names a Windows
 /// operating system product, listed shell and system binaries by OriginalFilename, non-.exe paths,
 /// files under the Windows or install folders, and UNC paths. The separator is appended so that
 /// "C:\Windows2\a.exe" is not mistaken for a Windows file. Any exception yields false.
 /// </summary>
 public static bool SafeExecutable(string path){try{path=Path.GetFullPath(path);if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;var v=FileVersionInfo.GetVersionInfo(path);string file=(v.OriginalFilename??"").ToLowerInvariant(),product=(v.ProductName??"").ToLowerInvariant();if(product.Contains("windows")&&product.Contains("operating system"))return false;if(new[]{"cmd.exe","powershell.exe","pwsh.exe","explorer.exe","msiexec.exe","services.exe","svchost.exe","rundll32.exe","winlogon.exe","taskhostw.exe"}.Contains(file))return false;return path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)&&File.Exists(path)&&!path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(Core.InstallDir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(@"\\",StringComparison.Ordinal);}catch{return false;}}
 /// <summary>
 /// Viewer products need a viewer word in the file's product name, description or file name. Other
 /// files need a version product name of at least 3 characters, with one name containing the other;
 /// "ab" is too short and fails.
 /// </summary>
 public static bool Belongs(Product p,string file){var v=FileVersionInfo.GetVersionInfo(file);string product=Core.Key(p.name), actual=Core.Key(v.ProductName??""), description=Core.Key(v.FileDescription??"");if((product=="카카오톡"||product=="kakaotalk")&&actual=="kakaotalk"&&Core.Key(v.CompanyName??"").Contains("kakao"))return true;bool viewer=product.Contains("뷰어")||product.Contains("viewer");return viewer?(actual.Contains("뷰어")||actual.Contains("viewer")||description.Contains("뷰어")||description.Contains("viewer")||Path.GetFileName(file).IndexOf("viewer",StringComparison.OrdinalIgnoreCase)>=0):(actual.Length>=3&&(product.Contains(actual)||actual.Contains(product)));}
 /// <summary>
 /// A quoted icon path is taken up to the closing quote, and an unquoted one up to the first
 /// ".exe". Both "\"C:\App\a.exe\",0" and "C:\App\a.exe,0" give C:\App\a.exe.
 /// </summary>
 public static string[] Resolve(Product product,string icon,string location){var files=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string cleaned=Environment.ExpandEnvironmentVariables(icon??"").Trim(),candidate="";if(cleaned.StartsWith("\"")){int q=cleaned.IndexOf('"',1);if(q>1)candidate=cleaned.Substring(1,q-1);}else{int e=cleaned.IndexOf(".exe",StringComparison.OrdinalIgnoreCase);if(e>=0)candidate=cleaned.Substring(0,e+4);}if(SafeExecutable(candidate)&&Belongs(product,candidate))files.Add(Path.GetFullPath(candidate));
 // The root must be longer than the Program Files path plus 2 and lie outside Windows, so Program
 // Files itself is never scanned. The breadth-first scan dequeues at most 100 directories,
 // descends 5 levels and skips reparse points. It stops once 100 files are found, and an exception
 // ends it while keeping the files found so far.
 if(!String.IsNullOrWhiteSpace(location)&&Directory.Exists(location)){try{string root=Path.GetFullPath(location).TrimEnd('\\');string pf=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);if(root.Length>pf.Length+2&&!root.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows),StringComparison.OrdinalIgnoreCase)){var q=new Queue<Tuple<string,int>>();q.Enqueue(Tuple.Create(root,0));int visited=0;while(q.Count>0&&visited++<100&&files.Count<100){var item=q.Dequeue();if((File.GetAttributes(item.Item1)&FileAttributes.ReparsePoint)!=0)continue;foreach(var file in Directory.GetFiles(item.Item1,"*.exe")){if(!SafeExecutable(file))continue;if(Belongs(product,file))files.Add(file);}if(item.Item2<5)foreach(var dir in Directory.GetDirectories(item.Item1))q.Enqueue(Tuple.Create(dir,item.Item2+1));}}}catch{}}
 // One directory can add many files after the 100 check, so the result is capped again here.
 return files.Take(100).ToArray();}
 /// <summary>
 /// Executables are re-filtered and deduplicated case-insensitively. Matched products with no
 /// executables are listed for manual checking. The signature joins sorted paths with their write
 /// ticks using "|", so editing any blocked file also forces a rerun.
 /// </summary>
 public static string Apply(Policy policy,List<Product> inventory){if(policy==null||policy.mode!="blocklist")throw new Exception("비허용 목록 정책이 아닙니다.");var matched=inventory.Where(p=>(policy.blocked??new Rule[0]).Any(r=>Matches(p,r))).ToArray();var safe=matched.SelectMany(p=>p.executables??new string[0]).Where(SafeExecutable).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();var manual=matched.Where(p=>(p.executables??new string[0]).Length==0).Select(p=>p.name).Distinct().ToArray();string sig=String.Join("|",safe.OrderBy(p=>p).Select(p=>p+":"+File.GetLastWriteTimeUtc(p).Ticks))+":"+policy.revision;
 // signature and applied are set only after Run returns, so an exception from Run leaves them
 // unchanged and the next call retries.
 if(sig!=signature||DateTime.UtcNow-applied>TimeSpan.FromMinutes(5)){string plan=Path.Combine(Core.Private,"block-plan.json");Core.Atomic(plan,Core.Json().Serialize(new Envelope<string[]>(safe)));Run(plan,false);signature=sig;applied=DateTime.UtcNow;}
 // The summary reports either the blocked file count, matched products with nothing blockable, or
 // nothing installed, and is cut to 950 characters.
 string result=safe.Length>0?"실행 차단 적용 · "+safe.Length+"개 파일":matched.Length>0?"실행 차단 미적용":"차단 대상 프로그램 미설치";if(manual.Length>0)result+=" · 실행파일 확인 필요: "+String.Join(", ",manual);return result.Length<=950?result:result.Substring(0,950);}
 /// <summary>
 /// Reuses the last plan path with the script's -Remove switch.
 /// </summary>
 public static void Remove(){Run(Path.Combine(Core.Private,"block-plan.json"),true);}
 /// <summary>
 /// Single quotes are doubled to escape them inside PowerShell single-quoted strings.
 /// -EncodedCommand expects UTF-16LE Base64, hence Encoding.Unicode.
 /// </summary>
 static void Run(string plan,bool remove){string script="& '"+Script.Replace("'","''")+"' -PlanPath '"+plan.Replace("'","''")+"'"+(remove?" -Remove":"");Core.Command(Core.SystemExe(@"WindowsPowerShell\v1.0\powershell.exe"),"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));}}
/// <summary>
/// pending (capped at 1000) is saved to PendingPath, and recent (capped at 100) is saved to
/// events.json under Core.Root. gate guards both.
/// </summary>
public class BlockEvents:IDisposable{public static readonly string PendingPath=Path.Combine(Core.Private,"block-pending.json");List<BlockEvent> recent=new List<BlockEvent>();List<BlockEvent> pending=new List<BlockEvent>();EventLogWatcher watcher;readonly object gate=new object();
 /// <summary>
 /// An unreadable pending file is ignored. The watcher starts here, so Received can fire on another
 /// thread as soon as construction finishes.
 /// </summary>
 public BlockEvents(){if(File.Exists(PendingPath))try{pending=Core.Json().Deserialize<List<BlockEvent>>(File.ReadAllText(PendingPath))??new List<BlockEvent>();}catch{}var q=new EventLogQuery("Microsoft-Windows-AppLocker/EXE and DLL",PathType.LogName,"*[System[(EventID=8004)]]");watcher=new EventLogWatcher(q);watcher.EventRecordWritten+=Received;watcher.Enabled=true;}
 /// <summary>
 /// Returns a copy of at most 100 entries, taken under the lock.
 /// </summary>
 public BlockEvent[] Snapshot(){lock(gate)return pending.Take(100).ToArray();}
 /// <summary>
 /// Removes entries by id and saves what remains; a null or empty id list does nothing.
 /// </summary>
 public void Acknowledge(string[] ids){if(ids==null||ids.Length==0)return;lock(gate){pending.RemoveAll(e=>ids.Contains(e.id));Core.Atomic(PendingPath,Core.Json().Serialize(pending));}}
 /// <summary>
 /// Events from rules without the "CALVADOR-SW|" prefix return null. External entities are not
 /// resolved. TargetUser is preferred, and User is used when it is empty.
 /// </summary>
 public static BlockEvent Parse(string xml,string id){var doc=new XmlDocument();doc.XmlResolver=null;doc.LoadXml(xml);Func<string,string> get=name=>{var n=doc.SelectSingleNode("//*[local-name()='"+name+"'] | //*[@Name='"+name+"']");return n==null?"":n.InnerText;};string rule=get("RuleName");if(!rule.StartsWith("CALVADOR-SW|",StringComparison.Ordinal))return null;string sid=get("TargetUser");if(String.IsNullOrEmpty(sid))sid=get("User");return new BlockEvent{id=id,sid=sid,file=get("FilePath"),time=DateTime.UtcNow.ToString("o")};}
 /// <summary>
 /// The id joins RecordId with the creation ticks. %OSDRIVE% becomes the Windows drive without its
 /// backslash, so "%OSDRIVE%\App\a.exe" becomes "C:\App\a.exe". Failures are dropped silently.
 /// </summary>
 void Received(object sender,EventRecordWrittenEventArgs args){if(args.EventRecord==null)return;using(var rec=args.EventRecord){try{var b=Parse(rec.ToXml(),Convert.ToString(rec.RecordId)+"-"+(rec.TimeCreated??DateTime.UtcNow).ToUniversalTime().Ticks);if(b==null)return;b.time=(rec.TimeCreated??DateTime.UtcNow).ToUniversalTime().ToString("o");b.file=Environment.ExpandEnvironmentVariables(b.file.Replace("%OSDRIVE%",Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).TrimEnd('\\')));Record(b);}catch{}}}
 /// <summary>
 /// The SID is translated to an account name, falling back to the raw SID. When a list exceeds its
 /// cap, the oldest entry is dropped.
 /// </summary>
 public void Record(BlockEvent item){try{item.user=new SecurityIdentifier(item.sid).Translate(typeof(NTAccount)).Value;}catch{item.user=item.sid;}lock(gate){pending.Add(item);if(pending.Count>1000)pending.RemoveAt(0);Core.Atomic(PendingPath,Core.Json().Serialize(pending));recent.Add(item);if(recent.Count>100)recent.RemoveAt(0);Core.Atomic(Path.Combine(Core.Root,"events.json"),Core.Json().Serialize(recent));}}
 /// <summary>
 /// Disabling first stops further events before the watcher is released.
 /// </summary>
 public void Dispose(){if(watcher!=null){watcher.Enabled=false;watcher.Dispose();}}}
public class BlockToast:Form{Timer timer;protected override bool ShowWithoutActivation{get{return true;}}protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=0x08000000|0x00000080;return p;}}
 /// <summary>
 /// The toast sits 16 pixels from the bottom-right of the primary working area. m is added before t
 /// so that t, docked first, sits above m. A click on the form or any label closes it, as does the
 /// timer after 8 seconds, and the timer is disposed on close.
 /// </summary>
 public BlockToast(string file){Text="CALVADOR S/W 차단";Width=410;Height=175;FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;BackColor=Color.FromArgb(248,249,252);Font=new Font("맑은 고딕",10);StartPosition=FormStartPosition.Manual;var a=Screen.PrimaryScreen.WorkingArea;Location=new Point(a.Right-Width-16,a.Bottom-Height-16);Padding=new Padding(18);var t=new Label{Text="CALVADOR S/W 차단",Dock=DockStyle.Top,Height=30,Font=new Font("맑은 고딕",11,FontStyle.Bold)};var m=new Label{Text="비허용된 소프트웨어입니다. 관리자에게 문의해주세요.",Dock=DockStyle.Top,Height=55};var f=new Label{Text=Path.GetFileName(file),Dock=DockStyle.Bottom,Height=28,ForeColor=Color.DimGray};Controls.Add(m);Controls.Add(t);Controls.Add(f);EventHandler close=(s,e)=>Close();Click+=close;foreach(Control c in Controls)c.Click+=close;timer=new Timer{Interval=8000};timer.Tick+=(s,e)=>Close();timer.Start();FormClosed+=(s,e)=>timer.Dispose();}}
/// <summary>
/// Holds a release's version, url, sha256, signature and size fields.
/// </summary>
public class AgentRelease{public string version;public string url;public string sha256;public string signature;public long size;}
public class UpdateJournal{public bool pending;public string version;public string sha256;}
/// <summary>
/// Holds a status and the failedHash value.
/// </summary>
public class UpdateResult{public string status;public string failedHash;}}
