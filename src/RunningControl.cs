using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CALVADOR{
public static class RunningControl{static readonly Dictionary<string,DateTime> shown=new Dictionary<string,DateTime>();
 /// <summary>
 /// Warns about each running process whose main module is a path of the block plan. It has 30 seconds
 /// from the time its warning was first shown, and is then killed. A process that cannot be read is
 /// skipped.
 /// </summary>
 public static RunningWarning[] Check(){string plan=Path.Combine(Core.Private,"block-plan.json");if(!File.Exists(plan))return new RunningWarning[0];var paths=Core.Json().Deserialize<Envelope<string[]>>(File.ReadAllText(plan)).items??new string[0];var warnings=new List<RunningWarning>();foreach(var p in Process.GetProcesses())using(p)try{string file=p.MainModule.FileName;if(!paths.Contains(file,StringComparer.OrdinalIgnoreCase))continue;string id=p.Id+"-"+p.StartTime.ToUniversalTime().Ticks;DateTime first;double seconds=30;lock(shown)if(shown.TryGetValue(id,out first))seconds-=(DateTime.UtcNow-first).TotalSeconds;if(seconds<=0)p.Kill();else warnings.Add(new RunningWarning{id=id,file=file,seconds=seconds});}catch{}return warnings.ToArray();}
 public static void AcknowledgeShown(RunningWarning[] warnings){lock(shown)foreach(var w in warnings)if(!shown.ContainsKey(w.id))shown[w.id]=DateTime.UtcNow;}}}
