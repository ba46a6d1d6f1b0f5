using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CALVADOR{
static class Program{
 /// <summary>
 /// "remove" lifts the block. Otherwise the policy is applied on the first tick and every 60 ticks
 /// after, and block events and running warnings are shown on every tick.
 /// </summary>
 [STAThread]static void Main(string[] args){if(args.Length>0&&args[0]=="remove"){ExecutionControl.Remove();return;}ExecutionControl.InstallResource();using(var events=new BlockEvents()){var toast=new RunningWarningToast();var timer=new Timer{Interval=1000};int ticks=0;string outcome=null;timer.Tick+=(s,e)=>{if(ticks++%60==0){string result;try{result=ExecutionControl.Apply(Core.Json().Deserialize<Policy>(File.ReadAllText(Path.Combine(Core.Root,"policy.json"))),Inventory());}catch(Exception x){result=x.Message;}if(result!=outcome)Console.WriteLine(outcome=result);}var blocked=events.Snapshot();foreach(var b in blocked)new BlockToast(b.file).Show();events.Acknowledge(blocked.Select(b=>b.id).ToArray());var warnings=RunningControl.Check();toast.UpdateWarnings(warnings);toast.Visible=warnings.Length>0;};timer.Start();Application.Run();}}
 /// <summary>
 /// Each program registered for uninstall with a DisplayName, in the 64-bit and the 32-bit view.
 /// </summary>
 internal static List<Product> Inventory(){var products=new List<Product>();foreach(var path in new[]{@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"})using(var uninstall=Registry.LocalMachine.OpenSubKey(path)){if(uninstall==null)continue;foreach(var name in uninstall.GetSubKeyNames())using(var key=uninstall.OpenSubKey(name)){var display=key.GetValue("DisplayName") as string;if(String.IsNullOrEmpty(display))continue;var p=new Product{name=display,publisher=key.GetValue("Publisher") as string};p.executables=ExecutionControl.Resolve(p,key.GetValue("DisplayIcon") as string,key.GetValue("InstallLocation") as string);products.Add(p);}}return products;}}}
