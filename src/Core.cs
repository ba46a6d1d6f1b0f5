using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace CALVADOR{
public class Product{public string name,publisher;public string[] executables;}
public class Rule{public bool enabled;public string name,publisher;}
public class Policy{public string mode;public Rule[] blocked;public int revision;}
public class BlockEvent{public string id,sid,file,time,user;}
public class RunningWarning{public string id,file;public double seconds;}
public class Envelope<T>{public T items;public Envelope(){}public Envelope(T items){this.items=items;}}
public static class Core{public static readonly string InstallDir=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd(Path.DirectorySeparatorChar);
 public static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"CALVADOR"),Private=Path.Combine(Root,"private");
 public static string Key(string s){return new string((s??"").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();}
 public static JavaScriptSerializer Json(){return new JavaScriptSerializer();}
 /// <summary>
 /// Writes beside the target and moves the file over it, so that no reader sees half a file.
 /// </summary>
 public static void Atomic(string path,string text){Directory.CreateDirectory(Path.GetDirectoryName(path));string tmp=path+".tmp";File.WriteAllText(tmp,text);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}
 public static string SystemExe(string name){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),name);}
 /// <summary>
 /// Runs the program with no window and waits; a non-zero exit code throws with its error output.
 /// </summary>
 public static void Command(string exe,string args){using(var p=Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true})){string error=p.StandardError.ReadToEnd();p.WaitForExit();if(p.ExitCode!=0)throw new Exception(error);}}}}
