/*
 * Starts the built program as a child mono process with HOME and XDG_DATA_HOME pointed at a
 * throwaway directory. It then reads back the status file, the period, the journal rows and the
 * registry files the program leaves there. Parallel tests are turned off for the assembly, so runs
 * that share these paths do not overlap. Rows builds dictionaries shaped like journal rows, and
 * event XML for the file-based event log, so tests can supply crash evidence without a real crash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts Exquise-IAS-Logboek.exe under Mono as a new user would, with a home of its own, and reads what it leaves there.
static class Logbook {
 /// <summary>
 /// The program under test is the assembly holding MonitorApp, so the child is the same build the
 /// tests reference.
 /// </summary>
 public static readonly string Exe = typeof(MonitorApp).Assembly.Location;
 static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
 /// <summary>
 /// A GUID in the name keeps each test's home apart.
 /// </summary>
 public static string NewHome() { var h=Path.Combine(Path.GetTempPath(),"logboek-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(h); return h; }
 public static string Data(string home) { return Path.Combine(home,".local","share"); }
 public static string Root(string home) { return Path.Combine(Data(home),"RenbeTo","Exquise-IAS-Logboek"); }
 public static int Run(string home, params string[] args) {
  // Each argument is wrapped in double quotes so a path with spaces stays one argument.
  var start=new ProcessStartInfo("mono","\""+Exe+"\" "+string.Join(" ",args.Select(a=>"\""+a+"\""))) { UseShellExecute=false };
  // Removing DISPLAY leaves the child no display to open a window on.
  start.EnvironmentVariables["HOME"]=home; start.EnvironmentVariables["XDG_DATA_HOME"]=Data(home); start.EnvironmentVariables.Remove("DISPLAY");
  // Waits up to two minutes, so a hung child fails with its arguments in the message instead of
  // blocking the run.
  using(var p=Process.Start(start)) { Assert.True(p.WaitForExit(120000),"timed out: "+string.Join(" ",args)); return p.ExitCode; }
 }
 /// <summary>
 /// /stop must exit 0, and the monitor counts as ended only once its status file says running is
 /// false.
 /// </summary>
 public static void Stop(string home) { Assert.Equal(0,Run(home,"/stop")); Until(()=>!Running(home),"running=false"); }
 public static void Until(Func<bool> condition, string what) {
  // Polls every 200 ms and fails after 30 seconds.
  for(var end=DateTime.UtcNow.AddSeconds(30); !condition(); Thread.Sleep(200)) Assert.True(DateTime.UtcNow<end,"waited in vain for "+what);
 }
 /// <summary>
 /// A missing file reads as an empty dictionary, so callers see absent keys rather than an
 /// exception.
 /// </summary>
 public static Dictionary<string,object> Read(string file) { return File.Exists(file)?Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file)):new Dictionary<string,object>(); }
 /// <summary>
 /// The status file name carries this process's session id.
 /// </summary>
 public static Dictionary<string,object> Status(string home) { return Read(Path.Combine(Root(home),"status-"+Process.GetCurrentProcess().SessionId+".json")); }
 public static bool Running(string home) { var s=Status(home); return s.ContainsKey("running") && (bool)s["running"]; }
 public static LogPeriod Period(string home) { return LogPeriod.Read(Root(home)); }
 public static List<Dictionary<string,object>> Rows(string home) {
  var dir=Path.Combine(Period(home).DataRoot,"Logs");
  return Directory.GetFiles(dir,"events-*.jsonl").SelectMany(File.ReadAllLines).Select(l=>Json.Deserialize<Dictionary<string,object>>(l)).ToList();
 }
 public static bool Has(string home, string kind) { return Rows(home).Any(r=>(string)r["kind"]==kind); }
 // The Mono registry keeps each key's values in an XML file under ~/.mono/registry.
 public static string Registry(string home, string key) {
  // The key is lowercased and split on backslashes into nested folders, and a missing values.xml
  // reads as empty text.
  var file=Path.Combine(new[]{home,".mono","registry","CurrentUser"}.Concat(key.ToLowerInvariant().Split('\\')).Concat(new[]{"values.xml"}).ToArray());
  return File.Exists(file)?File.ReadAllText(file):"";
 }
 public static object Private(string name, params object[] args) {
  // Rethrows the inner exception, so tests can assert on the real exception type instead of
  // TargetInvocationException.
  try { return typeof(MonitorApp).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,args); }
  catch(TargetInvocationException x) { throw x.InnerException; }
 }
}

// Rows as the monitor writes them: an Exquise process that ended, and Windows' crash event for it.
static class Rows {
 public static Dictionary<string,object> Exit(int pid, DateTime started, DateTime exited) {
  return new Dictionary<string,object>{{"kind","process_exited"},{"app","Exquise.exe"},{"pid",pid},{"session",0},{"ownerVerified",true},
   {"startedUtc",started.ToString("o")},{"utc",exited.ToString("o")},{"version","5.2.0.1"},{"exitCode",-1073741819}};
 }
 public static Dictionary<string,object> Crash(int pid, DateTime at, int record=4711) {
  // The pid is written as lowercase hex with 0x and the record id as a string, so pid 77 becomes
  // 0x4d.
  return new Dictionary<string,object>{{"kind","windows_event"},{"app","Exquise.exe"},{"eventId",1000},{"provider","Application Error"},
   {"ProcessId","0x"+pid.ToString("x")},{"utc",at.ToString("o")},{"recordId",record.ToString()},{"ModuleName","clr.dll"}};
 }
 public static string EventXml(int id, string provider, DateTime at, string data, string system="") {
  // EventRecordID is fixed at 4711. system lets a test add extra System children such as
  // Execution.
  return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='"+provider+"'/><EventID Qualifiers='0'>"+id+"</EventID><TimeCreated SystemTime='"+at.ToString("o")+"'/><EventRecordID>4711</EventRecordID>"+system+"</System><EventData>"+data+"</EventData></Event>";
 }
}
