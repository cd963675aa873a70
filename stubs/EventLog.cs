// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono's System.Core lacks.
// Compiled into the logbook only when not building on Windows. A log is a folder of Windows event XML files,
// one <Event> each: <LocalApplicationData>/EventLog/<log name>/*.xml. The query's EventID list and its
// "timediff(@SystemTime) <= ms" span are applied; events come oldest record first.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader {
 internal enum PathType { LogName=1 }

 internal sealed class EventLogQuery {
  public readonly string Path, Query;
  public EventLogQuery(string path, PathType type, string query) { Path=path; Query=query; }
 }

 internal sealed class EventRecord : IDisposable {
  readonly string xml;
  public EventRecord(string xml, long? recordId, DateTime? timeCreated) { this.xml=xml; RecordId=recordId; TimeCreated=timeCreated; }
  public long? RecordId { get; private set; }
  public DateTime? TimeCreated { get; private set; }
  public string ToXml() { return xml; }
  public void Dispose() { }
 }

 internal sealed class EventLogReader : IDisposable {
  readonly Queue<EventRecord> records=new Queue<EventRecord>();
  public EventLogReader(EventLogQuery query) {
   var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EventLog",query.Path);
   var ids=new HashSet<string>(Regex.Matches(query.Query,@"EventID=(\d+)").Cast<Match>().Select(m=>m.Groups[1].Value));
   var span=Regex.Match(query.Query,@"timediff\(@SystemTime\) <= (\d+)");
   var list=new List<EventRecord>();
   if(Directory.Exists(dir)) foreach(var file in Directory.GetFiles(dir,"*.xml")) {
    var doc=new XmlDocument{XmlResolver=null}; doc.Load(file);
    Func<string,XmlNode> node=name=>doc.SelectSingleNode("//*[local-name()='System']/*[local-name()='"+name+"']");
    var time=DateTime.Parse(node("TimeCreated").Attributes["SystemTime"].Value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToUniversalTime();
    if(ids.Count>0 && !ids.Contains(node("EventID").InnerText.Trim())) continue;
    if(span.Success && (DateTime.UtcNow-time).TotalMilliseconds>double.Parse(span.Groups[1].Value,CultureInfo.InvariantCulture)) continue;
    list.Add(new EventRecord(doc.DocumentElement.OuterXml,long.Parse(node("EventRecordID").InnerText.Trim(),CultureInfo.InvariantCulture),time.ToLocalTime()));
   }
   foreach(var r in list.OrderBy(r=>r.RecordId)) records.Enqueue(r);
  }
  public EventRecord ReadEvent() { return records.Count>0?records.Dequeue():null; }
  public void Dispose() { }
 }
}
