// Stand-in for Windows' known folders: under Mono, System.Environment returns "" for them. It reads the
// variables that Windows itself sets, which stubs/windows points at folders of the stand-in.
using System.IO;

namespace CALVADOR{
internal static class Environment{public enum SpecialFolder{Windows,System,ProgramFiles,CommonApplicationData}
 static string Get(string name){return System.Environment.GetEnvironmentVariable(name)??"";}
 public static string GetFolderPath(SpecialFolder f){return f==SpecialFolder.Windows?Get("windir"):f==SpecialFolder.System?Path.Combine(Get("windir"),"System32"):f==SpecialFolder.ProgramFiles?Get("ProgramFiles"):Get("ProgramData");}
 public static string ExpandEnvironmentVariables(string s){return System.Environment.ExpandEnvironmentVariables(s);}}}
