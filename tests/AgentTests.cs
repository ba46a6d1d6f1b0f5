/*
 * xUnit tests drive the agent end to end: each test copies executables into its own fresh folder
 * under ProgramFiles, then calls ExecutionControl, BlockEvents, RunningControl, the toasts or
 * Program.Inventory. Results are checked through the block plan, the script calls logged in
 * powershell.log under windir, events.json, the registry and the text of the forms. Wait pumps the
 * message loop while polling, so form timers and file watchers get to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace CALVADOR{
// The jobs share the block plan, the pending events and RunningControl's state, so they run one at a time.
public class AgentTests:IDisposable{static readonly string Exe=typeof(Core).Assembly.Location,Windows=System.Environment.GetEnvironmentVariable("windir");readonly string dir=Path.Combine(System.Environment.GetEnvironmentVariable("ProgramFiles"),"Tests",Guid.NewGuid().ToString("N"));
 /// <summary>
 /// Event XML with EventID 8004: {0} becomes RuleName and {1} becomes TargetUser, while User always
 /// holds S-1-5-21-7 so the sid fallback can be seen.
 /// </summary>
 const string Event="<Event><System><EventID>8004</EventID></System><UserData><RuleAndFileData><RuleName>{0}</RuleName><TargetUser>{1}</TargetUser><User>S-1-5-21-7</User><FilePath>/opt/app.exe</FilePath></RuleAndFileData></UserData></Event>";
 /// <summary>
 /// Copies the test assembly, or the given file, into this test's folder and creates any subfolder
 /// in the name; File.Copy throws if the target already exists.
 /// </summary>
 string Copy(string name,string from=null){string path=Path.Combine(dir,name);Directory.CreateDirectory(Path.GetDirectoryName(path));File.Copy(from??Exe,path);return path;}
 /// <summary>
 /// The logged calls accumulate, so only the last line belongs to the call just made.
 /// </summary>
 static string LastCall(){return File.ReadAllLines(Path.Combine(Windows,"powershell.log")).Last();}
 /// <summary>
 /// A blocklist policy with one enabled rule and no publisher, so the rule matches on name alone.
 /// </summary>
 static Policy Block(string name){return new Policy{mode="blocklist",revision=1,blocked=new[]{new Rule{enabled=true,name=name}}};}
 // Polls for up to tenths of a second while the forms' timers run.
 static T Wait<T>(Func<T> found,int tenths=100)where T:class{for(int i=0;i<tenths;i++){var value=found();if(value!=null)return value;Application.DoEvents();Thread.Sleep(100);}return null;}
 /// <summary>
 /// xUnit builds a new instance per test, so each test's Guid folder is removed after that test.
 /// </summary>
 public void Dispose(){if(Directory.Exists(dir))Directory.Delete(dir,true);}

 /// <summary>
 /// The script written by InstallResource must equal the embedded ApplyPolicy.ps1 byte for byte.
 /// </summary>
 [Fact]public void BlockWritesThePlanAndCallsTheScript(){ExecutionControl.InstallResource();var embedded=new MemoryStream();typeof(Core).Assembly.GetManifestResourceStream("ApplyPolicy.ps1").CopyTo(embedded);Assert.Equal(embedded.ToArray(),File.ReadAllBytes(ExecutionControl.Script));
  string exe=Copy("app.exe"),plan=Path.Combine(Core.Private,"block-plan.json");
  // One matched product with one executable gives a status that counts 1 file.
  Assert.Equal("실행 차단 적용 · 1개 파일",ExecutionControl.Apply(Block("CALVADOR"),new List<Product>{new Product{name="CALVADOR Demo",executables=new[]{exe}}}));
  Assert.Equal(new[]{exe},Core.Json().Deserialize<Envelope<string[]>>(File.ReadAllText(plan)).items);
  Assert.Equal("& '"+ExecutionControl.Script+"' -PlanPath '"+plan+"'",LastCall());
  // A policy whose mode is not blocklist throws with this message instead of returning a status.
  Assert.Equal("비허용 목록 정책이 아닙니다.",Assert.Throws<Exception>(()=>ExecutionControl.Apply(new Policy{mode="allowlist"},new List<Product>())).Message);
  // A product that matches but has no executables gives a "not applied, check executables" status
  // that names the product.
  Assert.Equal("실행 차단 미적용 · 실행파일 확인 필요: CALVADOR Demo",ExecutionControl.Apply(Block("CALVADOR"),new List<Product>{new Product{name="CALVADOR Demo"}}));
  // When no installed product matches, the status says the blocked program is not installed.
  Assert.Equal("차단 대상 프로그램 미설치",ExecutionControl.Apply(Block("CALVADOR"),new List<Product>{new Product{name="Other"}}));}

 /// <summary>
 /// Remove still passes the plan path, followed by -Remove.
 /// </summary>
 [Fact]public void RemoveCallsTheScriptWithRemove(){ExecutionControl.Remove();Assert.EndsWith("block-plan.json' -Remove",LastCall());}

 [Fact]public void MatchesNeedsAnEnabledNamedRuleAndItsPublisher(){var kakao=new Product{name="카카오톡",publisher="Kakao Corp."};
  // Matches despite the space in the rule name and the shorter, lower-case publisher.
  Assert.True(ExecutionControl.Matches(kakao,new Rule{enabled=true,name="카카오 톡",publisher="kakao"}));
  Assert.False(ExecutionControl.Matches(kakao,new Rule{enabled=false,name="카카오톡"}));
  // A name that is blank after trimming matches nothing.
  Assert.False(ExecutionControl.Matches(kakao,new Rule{enabled=true,name=" "}));
  Assert.False(ExecutionControl.Matches(kakao,new Rule{enabled=true,name="카카오톡",publisher="Naver"}));
  // The English viewer name is expected to match the Korean rule name, while the full office suite
  // name must not.
  Assert.True(ExecutionControl.Matches(new Product{name="Hancom Office 2020 Viewer"},Block("한글뷰어").blocked[0]));
  Assert.False(ExecutionControl.Matches(new Product{name="한컴오피스 2020"},Block("한글뷰어").blocked[0]));}

 /// <summary>
 /// The sibling folder is windir plus "2", so a plain string-prefix test would wrongly refuse it.
 /// </summary>
 [Fact]public void SafeExecutableRefusesWindowsTheInstallFolderAndNonExecutables(){string inside=Path.Combine(Windows,"test.exe"),sibling=Path.Combine(Windows+"2","test.exe");
  try{File.Copy(Exe,inside);Directory.CreateDirectory(Windows+"2");File.Copy(Exe,sibling);Assert.False(ExecutionControl.SafeExecutable(inside));Assert.True(ExecutionControl.SafeExecutable(sibling));}
  finally{File.Delete(inside);Directory.Delete(Windows+"2",true);}
  // Refused: the test assembly in the install folder, a .dll, and a file that does not exist.
  Assert.False(ExecutionControl.SafeExecutable(Exe));Assert.False(ExecutionControl.SafeExecutable(Copy("app.dll")));Assert.False(ExecutionControl.SafeExecutable(Path.Combine(dir,"missing.exe")));}

 [Fact]public void ResolveFindsTheIconAndTheInstallLocation(){var product=new Product{name="CALVADOR"};string exe=Copy("app.exe"),nested=Copy(Path.Combine("bin","nested.exe"));
  // DisplayIcon may be quoted and followed by arguments; only the path inside the quotes is kept.
  Assert.Equal(new[]{exe},ExecutionControl.Resolve(product,"\""+exe+"\" --tray",null));
  // A trailing ",0" icon index is cut off.
  Assert.Equal(new[]{exe},ExecutionControl.Resolve(product,exe+",0",null));
  // InstallLocation is searched into subfolders, here returning app.exe and then bin/nested.exe.
  Assert.Equal(new[]{exe,nested},ExecutionControl.Resolve(product,null,dir));
  var viewer=new Product{name="한글뷰어"};string hwp=Copy("HwpViewer.exe");
  // For this product, HwpViewer.exe is accepted but app.exe is not.
  Assert.Equal(new[]{hwp},ExecutionControl.Resolve(viewer,hwp,null));Assert.Empty(ExecutionControl.Resolve(viewer,exe,null));}

 [Fact]public void ParseKeepsCalvadorRulesAndPrefersTargetUser(){
  // Rules not named CALVADOR-… yield null.
  Assert.Null(BlockEvents.Parse(string.Format(Event,"Other|/opt/app.exe","S-1-5-18"),"1"));
  Assert.Equal("S-1-5-18",BlockEvents.Parse(string.Format(Event,"CALVADOR-SW|/opt/app.exe","S-1-5-18"),"1").sid);
  // An empty TargetUser falls back to User.
  Assert.Equal("S-1-5-21-7",BlockEvents.Parse(string.Format(Event,"CALVADOR-SW|/opt/app.exe",""),"1").sid);}

 /// <summary>
 /// The file name carries the record id, and an event's id begins with that id and a dash.
 /// </summary>
 [Fact]public void BlockEventsRecordsTheLogUntilAcknowledged(){string record=DateTime.UtcNow.Ticks.ToString(),file=Path.Combine(Windows,"System32","winevt","Logs","Microsoft-Windows-AppLocker","EXE and DLL",record+".xml");BlockEvent seen;
  using(var events=new BlockEvents()){File.WriteAllText(file,string.Format(Event,"CALVADOR-SW|/opt/app.exe","S-1-5-18"));seen=Wait(()=>events.Snapshot().FirstOrDefault(e=>e.id.StartsWith(record+"-")));}
  // S-1-5-18 is resolved to its account name.
  File.Delete(file);Assert.Equal(@"NT AUTHORITY\SYSTEM",seen.user);Assert.Equal("/opt/app.exe",seen.file);
  Assert.Contains(Core.Json().Deserialize<List<BlockEvent>>(File.ReadAllText(Path.Combine(Core.Root,"events.json"))),e=>e.id==seen.id);
  // A new instance reloads events.json, and Acknowledge drops the event from it.
  using(var again=new BlockEvents()){Assert.Contains(again.Snapshot(),e=>e.id==seen.id);again.Acknowledge(new[]{seen.id});Assert.DoesNotContain(again.Snapshot(),e=>e.id==seen.id);}}

 /// <summary>
 /// Only the file name is shown, and the toast must dispose of itself within the default ten
 /// seconds.
 /// </summary>
 [Fact]public void ToastsShowTheFileAndCloseOrCountTheRest(){var block=new BlockToast("/opt/app.exe");block.Show();Assert.Contains(block.Controls.Cast<Control>(),c=>c.Text=="app.exe");Assert.NotNull(Wait(()=>block.IsDisposed?block:null));
  using(var toast=new RunningWarningToast()){toast.UpdateWarnings(Enumerable.Range(1,7).Select(i=>new RunningWarning{id="x"+i,file="/opt/app"+i+".exe",seconds=2.1}).ToArray());
   // 2.1 seconds shows as 3; with seven warnings, four lines are listed and "3 more" covers the
   // rest, after three header lines.
   Assert.Equal(new[]{"app1.exe · 3초 후 종료","app2.exe · 3초 후 종료","app3.exe · 3초 후 종료","app4.exe · 3초 후 종료","외 3개"},toast.Controls[0].Text.Split('\n').Skip(3));}}

 // A native executable, since Mono runs a managed one as mono itself. The toast acknowledges only once it is shown.
 [Fact]public void RunningBlockedSoftwareIsWarnedThenEnded(){string exe=Copy("sleeper.exe","/bin/sleep");ExecutionControl.Apply(Block("Sleeper"),new List<Product>{new Product{name="Sleeper",executables=new[]{exe}}});
  // Polls until Check reports the sleeper.
  using(var process=Process.Start(exe,"120"))using(var toast=new RunningWarningToast()){var warning=Wait(()=>RunningControl.Check().FirstOrDefault(w=>w.file==exe));
   // The hidden toast has not acknowledged the warning, so the countdown has not started and 30
   // seconds remain.
   Assert.Equal(process.Id+"-"+process.StartTime.ToUniversalTime().Ticks,warning.id);toast.UpdateWarnings(new[]{warning});Assert.Equal(30,RunningControl.Check().Single().seconds);
   // Once shown, the toast records the time, and later checks report less than 30.
   toast.Show();Wait(()=>{toast.UpdateWarnings(RunningControl.Check());return RunningControl.Check().Single().seconds<30?toast:null;});var watch=Stopwatch.StartNew();
   // Check must keep running, since it does the killing; the kill is expected about 30 seconds
   // after the warning was shown.
   Assert.NotNull(Wait(()=>{RunningControl.Check();return process.HasExited?process:null;},400));Assert.InRange(watch.Elapsed.TotalSeconds,28,32);}}

 [Fact]public void InventoryResolvesTheUninstallKeys(){string exe=Copy("app.exe"),name="CALVADOR "+Guid.NewGuid().ToString("N"),path=@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\"+name;
  // DisplayIcon uses the ",0" form, so Inventory must strip the icon index to resolve exe.
  using(var key=Registry.LocalMachine.CreateSubKey(path)){key.SetValue("DisplayName",name);key.SetValue("Publisher","CALVADOR");key.SetValue("DisplayIcon",exe+",0");}
  // The key is deleted in finally, so a failed assertion leaves no entry behind.
  try{var product=Program.Inventory().Single(p=>p.name==name);Assert.Equal("CALVADOR",product.publisher);Assert.Equal(new[]{exe},product.executables);}finally{Registry.LocalMachine.DeleteSubKeyTree(path);}}}}
