// Stand-in for Windows' event log reader, which Mono lacks. A log is a folder,
// %windir%/System32/winevt/Logs/<log name>/, with one event a file named <record id>.xml.
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader{
public enum PathType{LogName}
public class EventLogQuery{internal string folder,id;public EventLogQuery(string path,PathType type,string query){folder=Path.Combine(Environment.GetEnvironmentVariable("windir")??"","System32","winevt","Logs",path);id=Regex.Match(query,@"EventID=(\d+)").Groups[1].Value;}}
public class EventRecord:IDisposable{string xml;public long? RecordId;public DateTime? TimeCreated;internal EventRecord(string file){xml=File.ReadAllText(file);RecordId=long.Parse(Path.GetFileNameWithoutExtension(file));TimeCreated=File.GetLastWriteTimeUtc(file);}public string ToXml(){return xml;}public void Dispose(){}}
public class EventRecordWrittenEventArgs:EventArgs{public EventRecord EventRecord;}
public class EventLogWatcher:IDisposable{FileSystemWatcher files;public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;
 /// <summary>
 /// A new file raises an event when its EventID is the query's. It is read once it holds whole XML.
 /// </summary>
 public EventLogWatcher(EventLogQuery query){Directory.CreateDirectory(query.folder);files=new FileSystemWatcher(query.folder,"*.xml");files.Created+=(s,e)=>{EventRecord record=null;for(int i=0;record==null&&i<50;i++)try{record=new EventRecord(e.FullPath);new XmlDocument().LoadXml(record.ToXml());}catch{record=null;Thread.Sleep(100);}if(record!=null&&Regex.Match(record.ToXml(),@"<EventID[^>]*>\s*(\d+)").Groups[1].Value==query.id&&EventRecordWritten!=null)EventRecordWritten(this,new EventRecordWrittenEventArgs{EventRecord=record});};}
 public bool Enabled{get{return files.EnableRaisingEvents;}set{files.EnableRaisingEvents=value;}}
 public void Dispose(){files.Dispose();}}}
