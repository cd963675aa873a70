/*
 * Watches two named programs for the current Windows user and logon session, records each start
 * and exit plus matching Windows Application-log crash events into a journal, and keeps a
 * heartbeat status file that other modes read. Main picks a mode from the first command-line
 * switch. Install copies the executable into a folder named by version and hash, registers it to
 * run at logon, stops any older monitor and waits until a heartbeat from the new build and the
 * current measurement period appears. Monitor holds a session mutex and loops every half second
 * until a named stop event is set or the period changes. The other modes export a zip report, run
 * the mail worker, or show the incident or log windows; they judge liveness only through the
 * status file and Fresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

public static class MonitorApp {
 /// <summary>
 /// Registry key under HKCU that holds the "Disabled" flag; automatic /ensure runs honour it and
 /// explicit enables clear it.
 /// </summary>
 const string Reg = @"Software\RenbeTo\ExquiseIasLogboek";
 /// <summary>
 /// Per-user Run key; Install stores a value here so the monitor starts with "/monitor" at each
 /// logon.
 /// </summary>
 const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
 public const string Version = "17.15.16";
 public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeTo", "Exquise-IAS-Logboek");
 static readonly int Session = Process.GetCurrentProcess().SessionId;
 /// <summary>
 /// Joins the user SID with the session id, so the same user in two sessions gets separate mutexes,
 /// stop events and status files.
 /// </summary>
 static readonly string Id = WindowsIdentity.GetCurrent().User.Value + "-" + Session;
 /// <summary>
 /// The "Local\" prefix puts the stop event in the session namespace; Stop and Monitor must build
 /// exactly this name to find each other.
 /// </summary>
 static readonly string StopName = "Local\\RenbeTo.ExquiseIas.Logboek.Stop." + Id;
 static readonly string MutexName = "Local\\RenbeTo.ExquiseIas.Logboek." + Id;
 static string eventHealth = "Nog niet gecontroleerd";
 static string processHealth = "OK";
 static string diskHealth = "OK";
 /// <summary>
 /// A new serializer is made on each access, so no instance is shared between calls.
 /// </summary>
 static JavaScriptSerializer Json { get { return new JavaScriptSerializer(); } }
 /// <summary>
 /// Status file per session, so monitors of the same user in different sessions do not overwrite
 /// each other's heartbeat.
 /// </summary>
 static string StatusPath { get { return Path.Combine(Root, "status-" + Session + ".json"); } }
 /// <summary>
 /// Writes to a uniquely named temp file first and then swaps it in, so a reader never sees
 /// half-written JSON; File.Replace needs an existing target, hence the Move for the first write.
 /// </summary>
 static void Atomic(string path, object data) {
  var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
  File.WriteAllText(tmp, Json.Serialize(data), new UTF8Encoding(false));
  if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
 }
 /// <summary>
 /// Any read or parse failure yields an empty dictionary, which Fresh treats as not running.
 /// </summary>
 static Dictionary<string,object> Read(string path) { try { return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(path)); } catch { return new Dictionary<string,object>(); } }
 /// <summary>
 /// A status counts as live only if its "utc" stamp is under 20 seconds old and "running" is true;
 /// with a heartbeat every 5 seconds, three missed beats are tolerated, and the running=false
 /// written on shutdown fails at once.
 /// </summary>
 static bool Fresh(Dictionary<string,object> s) {
  DateTime t;
  return s.ContainsKey("utc") && DateTime.TryParse(Convert.ToString(s["utc"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out t)
   && DateTime.UtcNow - t.ToUniversalTime() < TimeSpan.FromSeconds(20)
   && s.ContainsKey("running") && Convert.ToBoolean(s["running"]);
 }
 /// <summary>
 /// Path of the running assembly, used both to hash the build and to relaunch the same executable
 /// in other modes.
 /// </summary>
 static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
 /// <summary>
 /// Starts without shell or console window; the caller owns the returned Process and disposes it
 /// without waiting, so the child keeps running.
 /// </summary>
 static Process Start(string exe, string args) {
  var p = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
  return Process.Start(p);
 }
 /// <summary>
 /// Only signals the session's stop event and does not wait; if no monitor created the event,
 /// opening fails and the call does nothing.
 /// </summary>
 static void Stop() {
  try { using (var stop = EventWaitHandle.OpenExisting(StopName)) stop.Set(); }
  catch (WaitHandleCannotBeOpenedException) { }
 }
 /// <summary>
 /// explicitEnable overrides a stored "Disabled" flag; fresh starts a new measurement period
 /// instead of reusing the current one.
 /// </summary>
 public static void Install(bool explicitEnable, bool fresh = false) {
  Directory.CreateDirectory(Root); MonitorPreferences.Migrate(fresh);
  // The period chosen here is what the heartbeat's periodId must match before Install counts as
  // confirmed.
  var period = fresh ? LogPeriod.Begin(Root, LogRoots.Current(), DateTime.UtcNow) : LogPeriod.Ensure(Root);
  using (var key = Registry.CurrentUser.CreateSubKey(Reg)) {
   // An automatic /ensure stops here when the user disabled monitoring, so the Run entry and
   // monitor are not restored.
   if (!explicitEnable && Convert.ToString(key.GetValue("Disabled", "0"))=="1") return;
   // Build id is the first 12 of the 64 hex characters of the executable's SHA-256, the same value
   // Monitor puts in its heartbeat.
   string sha; using (var sh=SHA256.Create()) using(var f=File.OpenRead(Self)) sha=BitConverter.ToString(sh.ComputeHash(f)).Replace("-","").Substring(0,12);
   // One folder per version and build, so a new build gets its own copy and a copy that is already
   // running is never overwritten.
   var dir=Path.Combine(Root,"Bin",Version+"-"+sha); Directory.CreateDirectory(dir);
   var exe=Path.Combine(dir,"Exquise-IAS-Logboek.exe"); if(!File.Exists(exe)) File.Copy(Self,exe);
   using (var run=Registry.CurrentUser.CreateSubKey(Run)) run.SetValue("RenbeToExquiseIasLogboek","\""+exe+"\" /monitor");
   key.SetValue("Disabled", "0");
   var s=Read(StatusPath);
   // When a live monitor of the same build and period already reports, nothing is restarted.
   if (Fresh(s) && s.ContainsKey("build") && Convert.ToString(s["build"])==sha && CrashPolicy.Get(s,"periodId")==period.Id) return;
   Stop();
   // Polls up to 30 × 100 ms = 3 s until the monitor mutex can be created anew, meaning the old
   // monitor has let go of it; after that it proceeds regardless.
   for(int i=0;i<30;i++){ bool created; using(new Mutex(false,MutexName,out created)) { if(created) break; } Thread.Sleep(100); }
   // Only the handle is disposed; the new monitor keeps running.
   using(Start(exe,"/monitor")) {}
   // Waits up to 60 × 100 ms = 6 s for the new monitor's first matching heartbeat.
   for(int i=0;i<60;i++){ s=Read(StatusPath); if(Fresh(s) && s.ContainsKey("build") && Convert.ToString(s["build"])==sha && CrashPolicy.Get(s,"periodId")==period.Id) return; Thread.Sleep(100); }
   // The message reaches the user through Main's message box or the log window's caller.
   throw new Exception("De bewaking kon niet worden bevestigd. Open het logboekvenster en controleer de status.");
  }
 }
 /// <summary>
 /// Keeps the Process object open across scans so exit code and exit time can still be read after
 /// the program ends; Handle records whether a handle could be opened.
 /// </summary>
 sealed class Tracked { public Process P; public Dictionary<string,object> Info; public bool Handle; }
 /// <summary>
 /// Adds newly found processes of this session and writes a start row, then writes an exit row for
 /// every tracked process that vanished or exited; first marks processes found on the monitor's
 /// first pass as already running.
 /// </summary>
 static void Scan(Journal j, Dictionary<int,Tracked> tracked, bool first) {
  var seen=new HashSet<int>();
  foreach(var name in new [] {"Exquise","ImageAcquisitionService"}) foreach(var p in Process.GetProcessesByName(name)) {
   // Processes of other sessions and ones already tracked are disposed at once; the stored Process
   // of a tracked id is the one kept.
   try { if(p.SessionId!=Session){p.Dispose();continue;} seen.Add(p.Id); if(tracked.ContainsKey(p.Id)){p.Dispose();continue;}
    var info=new Dictionary<string,object>(); info["app"]=p.ProcessName+".exe"; info["pid"]=p.Id; info["session"]=Session;
    info["ownerVerified"]=ProcessOwner.IsCurrent(p.Id);
    try { info["startedUtc"]=p.StartTime.ToUniversalTime().ToString("o"); } catch { }
    try { var path=p.MainModule.FileName; var v=FileVersionInfo.GetVersionInfo(path); info["version"]=v.FileVersion??"onbekend";
     // The package is the first path segment with the expected prefix and an underscore; the
     // channel tests are checked in order, so the more specific test-channel substring wins over
     // the general one.
     var parts=path.Split('\\'); string pkg=parts.FirstOrDefault(x=>x.StartsWith("Vertimart.",StringComparison.OrdinalIgnoreCase)&&x.Contains("_"));
     info["channel"]=path.IndexOf("Vertimart.Exquise.Main.Test_",StringComparison.OrdinalIgnoreCase)>=0?"Main.Test":path.IndexOf("Vertimart.Exquise_",StringComparison.OrdinalIgnoreCase)>=0?"Gewone Exquise MSIX":path.IndexOf("Vertimart.ImageAcquisitionService_",StringComparison.OrdinalIgnoreCase)>=0?"IAS MSIX":path.IndexOf(@"\Apps\2.0\",StringComparison.OrdinalIgnoreCase)>=0?"ClickOnce / oude installatie":"Onbekend (alleen procesnaam herkend)";
     if(pkg!=null) info["package"]=pkg;
    } catch { info["version"]="niet leesbaar"; info["channel"]="niet leesbaar"; }
    // Reading Handle opens the process handle now, which is what lets ExitCode be read later; a
    // failure only downgrades processHealth.
    var t=new Tracked{P=p,Info=info}; try { var h=p.Handle; t.Handle=true; } catch { processHealth="Niet alle procesgegevens leesbaar; afsluitcode kan ontbreken"; }
    // The row is a copy, so adding kind and finding does not change the Info that later appears in
    // the heartbeat's tracked list.
    tracked[p.Id]=t; var row=new Dictionary<string,object>(info); row["kind"]=first?"already_running":"process_started"; row["finding"]=first?"Al actief bij aanvang bewaking.":"Proces tijdens bewaking aangetroffen."; j.Write(row);
   } catch { p.Dispose(); }
  }
  // ToArray allows removing entries while looping; a process counts as gone when it was not listed
  // in this scan or reports HasExited.
  foreach(var kv in tracked.ToArray()) { var t=kv.Value; bool gone=!seen.Contains(kv.Key); try{ if(t.P.HasExited) gone=true; }catch{}
   if(gone){ var row=new Dictionary<string,object>(t.Info); row["kind"]="process_exited"; row["finding"]="Proces afgesloten; oorzaak onbekend. Een afsluitcode alleen bewijst geen crash of bewuste gebruikersactie.";
    // The hex form reinterprets the signed exit code as unsigned, e.g. −1 becomes 0xFFFFFFFF; if
    // any read fails, exitCode becomes "onbekend" while fields already set stay.
    try { row["exitCode"]=t.P.ExitCode; row["exitCodeHex"]="0x"+((uint)t.P.ExitCode).ToString("X8"); row["utc"]=t.P.ExitTime.ToUniversalTime().ToString("o"); } catch { row["exitCode"]="onbekend"; }
    j.Write(row); t.P.Dispose(); tracked.Remove(kv.Key); }
  }
 }
 /// <summary>
 /// Reads crash-related Application-log events since from, skipping records already written; the
 /// look-back is clamped to between 2 minutes and 24 hours, e.g. from 10 minutes ago gives 600000
 /// ms.
 /// </summary>
 static void WindowsEvents(Journal j, HashSet<string> seen, DateTime from) {
  long span=(long)(DateTime.UtcNow-from).TotalMilliseconds; if(span<120000)span=120000; if(span>86400000)span=86400000;
  try {
   // Filters event ids 1000, 1001, 1002 and 1026 whose creation time lies within span milliseconds
   // of now.
   var q=new EventLogQuery("Application",PathType.LogName,"*[System[(EventID=1000 or EventID=1001 or EventID=1002 or EventID=1026) and TimeCreated[timediff(@SystemTime) <= "+span+"]]]");
   using(var reader=new EventLogReader(q)){ EventRecord rec; int inspected=0;
    // Stops after 20000 records and keeps that warning as eventHealth; the RecordId|TimeCreated
    // key prevents double rows across overlapping windows, and records Parse rejects are also
    // marked seen.
    while((rec=reader.ReadEvent())!=null) using(rec) { if(++inspected>20000){eventHealth="Meer dan 20000 Windows-meldingen: deel mogelijk niet gelezen";return;} string key=rec.RecordId+"|"+rec.TimeCreated; if(seen.Contains(key))continue; var row=SafeEvent.Parse(rec.ToXml()); if(row!=null)j.Write(row); seen.Add(key); }
   }
   // Clearing the set above 40000 keys bounds memory; events in the next overlapping window may
   // then be written once more.
   if(seen.Count>40000) seen.Clear(); eventHealth="OK";
  } catch(Exception x){ eventHealth="Windows-foutlog niet volledig leesbaar ("+x.GetType().Name+")"; }
 }
 /// <summary>
 /// Only one monitor per session: the mutex is requested as initially owned, and a second instance
 /// returns at once.
 /// </summary>
 public static void Monitor() {
  bool created;
  using(var mutex=new Mutex(true,MutexName,out created)) {
   if(!created) return;
   // Manual reset keeps the event signalled once Stop sets it, so every later WaitOne in the loop
   // sees it.
   using(var stopEvent=new EventWaitHandle(false,EventResetMode.ManualReset,StopName)) {
   Directory.CreateDirectory(Root);
   var period = LogPeriod.Ensure(Root);
   var j=new Journal(Path.Combine(period.DataRoot,"Logs"),Session.ToString(), period.Start);
   // Same 12-character hash as Install computes, so Install can compare it with the heartbeat's
   // "build".
   string sha; using(var sha256=SHA256.Create()) using(var f=File.OpenRead(Self)) { sha=BitConverter.ToString(sha256.ComputeHash(f)).Replace("-","").Substring(0,12); }
   var previousStatus=Read(StatusPath);
   var start=new Dictionary<string,object>{{"kind","monitor_started"},{"session",Session},{"finding","Bewaking gestart voor dit Windows-account en deze sessie."}};
   DateTime windowsLogSince = period.Start;
   // After a restart in the same period, the Windows log is reread from two minutes before the
   // last heartbeat, but never from before the period start, to cover the gap while no monitor
   // ran.
   if(CrashPolicy.Get(previousStatus,"periodId")==period.Id && previousStatus.ContainsKey("utc")) { DateTime prev; if(DateTime.TryParse(Convert.ToString(previousStatus["utc"]),null,System.Globalization.DateTimeStyles.RoundtripKind,out prev)) windowsLogSince=prev.ToUniversalTime().AddMinutes(-2); if(windowsLogSince<period.Start) windowsLogSince=period.Start; start["previousHeartbeatUtc"]=previousStatus["utc"]; start["previousRunning"]= previousStatus.ContainsKey("running") ? previousStatus["running"] : false; }
   start["periodId"]=period.Id; start["measurementStartedUtc"]=period.StartedUtc;
   var mail=new CrashMailbox(period.DataRoot); var notifications=new Queue<Dictionary<string,object>>(); string mailHealth="OK";
   try { mail.ReviewUnsent(); } catch { mailHealth="Oude wachtrij tijdelijk niet te herbeoordelen; verzenden vereist steeds crashbewijs."; }
   var notices = new NoticeStore(period); var noticeLauncher = new NoticeLauncher(); var noticeEvents = new Queue<Dictionary<string,object>>();
   try { notices.ReviewPending(); } catch { noticeLauncher.Health = "Oude meldingen tijdelijk niet te herbeoordelen; het uitvalvenster vereist steeds crashbewijs."; }
   // Rows outside the period are ignored; each other row goes to the notice queue, and to the mail
   // queue only when mail is enabled and the row is not older than the mail start time.
   j.Observer=row => { var time=CrashPolicy.Time(CrashPolicy.Get(row,"utc")); if(!period.Includes(CrashPolicy.Get(row,"utc"))) return; noticeEvents.Enqueue(row); if(CrashMailSettings.Enabled && time.HasValue && time.Value>=CrashMailSettings.Since) notifications.Enqueue(row); };
   // Replays journal files written in the last day through the same observer, so the mail and
   // notice stores see rows from before this start.
   foreach(var log in Directory.GetFiles(j.Dir,"events-*.jsonl").Where(p=>File.GetLastWriteTimeUtc(p)>=DateTime.UtcNow.AddDays(-1))) {
    try{ using(var s=new FileStream(log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(var r=new StreamReader(s)) { string line; while((line=r.ReadLine())!=null){ var row=Json.Deserialize<Dictionary<string,object>>(line); j.Observer(row);} } }
    catch { mailHealth="Een eerder logbestand kon niet volledig worden herlezen"; }
   }
   j.Write(start);
   var tracked=new Dictionary<int,Tracked>(); var seenWinEvents=new HashSet<string>(); bool first=true;
   // MinValue makes every timed task run on the first pass.
   DateTime nextWin=DateTime.MinValue,nextHeartbeat=DateTime.MinValue,nextTrim=DateTime.MinValue,nextMail=DateTime.MinValue,nextNoticeCheck=DateTime.MinValue; Process mailWorker=null;
   try {
    while(!stopEvent.WaitOne(0)) {
     // The period check runs only when a heartbeat is due, so a new period ends this monitor
     // within about 5 seconds.
     if(DateTime.UtcNow>=nextHeartbeat && !LogPeriod.IsCurrent(Root,period.Id)) break;
     // A Scan failure is kept as its exception type name for the heartbeat's disk status.
     try { Scan(j,tracked,first); first=false; diskHealth="OK"; } catch(Exception x){ diskHealth=x.GetType().Name; }
     // Each read moves the window to two minutes ago, so consecutive reads overlap and the seen
     // set removes duplicates.
     if(DateTime.UtcNow>=nextWin) { WindowsEvents(j,seenWinEvents,windowsLogSince); windowsLogSince=DateTime.UtcNow.AddMinutes(-2); nextWin=DateTime.UtcNow.AddSeconds(15); }
     // Peek before Dequeue keeps a row that failed to store at the head for the next pass; at most
     // 100 rows move per pass.
     for(int i=0;i<100&&notifications.Count>0;i++) { try { mail.Observe(notifications.Peek()); notifications.Dequeue(); } catch { mailHealth="Mailwachtrij tijdelijk niet toegankelijk; gebeurtenissen wachten lokaal"; break; } }
     bool hadNoticeEvents=noticeEvents.Count>0;
     for(int i=0;i<100&&noticeEvents.Count>0;i++){ try{ notices.Observe(noticeEvents.Peek()); noticeEvents.Dequeue(); } catch { noticeLauncher.Health="Uitvalmelding wacht op lokaal opslaan."; break; } }
     // Pending notices are checked after new events arrive and otherwise every 5 seconds; the
     // launcher is asked to show the incident window while any are pending.
     if(hadNoticeEvents || DateTime.UtcNow>=nextNoticeCheck){
      try{ if(notices.Pending(Session).Count>0) noticeLauncher.Ensure(Self); }catch{ noticeLauncher.Health="Uitvalvenster kon niet worden gecontroleerd."; }
      nextNoticeCheck=DateTime.UtcNow.AddSeconds(5);
     }
     // Once a minute, a mail worker is started only when none is running and some entry is not in
     // a final state such as sent, local only, permission or draft changed.
     if(DateTime.UtcNow>=nextMail && CrashMailSettings.Enabled) { try { if(mailWorker==null || mailWorker.HasExited){ if(mailWorker!=null) mailWorker.Dispose(); if(mail.LoadAll().Any(v=>!new[]{"sent_outlook","local_only","permission","draft_changed"}.Contains(v.state))) mailWorker=Start(Self,"/mail-worker"); } } catch { mailHealth="Mailverwerking kon niet starten; rapporten blijven bewaard"; } nextMail=DateTime.UtcNow.AddMinutes(1); }
     // Trimming runs every 10 minutes; failures are ignored and retried next time.
     if(DateTime.UtcNow>=nextTrim) { try { j.Trim(); mail.TrimCompleted(DateTime.UtcNow); notices.Trim(DateTime.UtcNow); } catch { } nextTrim=DateTime.UtcNow.AddMinutes(10); }
     if(DateTime.UtcNow>=nextHeartbeat) {
      // build and periodId here are the fields Install and the log window check to confirm this
      // monitor.
      try { Atomic(StatusPath,new { utc=DateTime.UtcNow.ToString("o"), running=true, version=Version, build=sha, periodId=period.Id, measurementStartedUtc=period.StartedUtc, pid=Process.GetCurrentProcess().Id, session=Session, tracked=tracked.Values.Select(v=>v.Info).ToArray(), windowsLog=eventHealth, processLog=processHealth, diskLog=diskHealth, mailLog=mailHealth, incidentWindow=noticeLauncher.Health, mail=mail.Summary() }); } catch { }
      nextHeartbeat=DateTime.UtcNow.AddSeconds(5);
     }
     // Half-second pause that returns early when the stop event is set.
     stopEvent.WaitOne(500);
    }
   } finally {
    foreach(var t in tracked.Values) t.P.Dispose();
    j.Write(new Dictionary<string,object>{{"kind","monitor_stopped"},{"finding","Bewaking gecontroleerd gestopt; Exquise en IAS zijn niet afgesloten."}});
    Atomic(StatusPath,new { utc=DateTime.UtcNow.ToString("o"), running=false, version=Version });
   }
   }
   mutex.ReleaseMutex();
  }
 }
 /// <summary>
 /// Gathers journal rows of the current period from all files, sorts them by their "utc" text, and
 /// writes a zip with an HTML report, a text report and the raw rows; FileMode.CreateNew makes it
 /// fail when destination exists.
 /// </summary>
 public static string Export(string destination) {
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
  var rows=new List<Dictionary<string,object>>(); int bad=0;
  var period = LogPeriod.Ensure(Root);
  string log=Path.Combine(period.DataRoot,"Logs");
  // Lines that fail to parse are counted as bad; rows without "utc" or outside the period are left
  // out silently.
  if(Directory.Exists(log)) foreach(var file in Directory.GetFiles(log,"events-*.jsonl")) using(var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) using(var r=new StreamReader(input)) { string line; while((line=r.ReadLine())!=null){ try{var row=Json.Deserialize<Dictionary<string,object>>(line); if(row.ContainsKey("utc") && period.Includes(Convert.ToString(row["utc"]))) rows.Add(row);}catch{bad++;} } }
  // Ordering by text matches time order because rows use the round-trip "o" format with the same
  // offset.
  rows=rows.OrderBy(x=>x.ContainsKey("utc")?Convert.ToString(x["utc"]):"").ToList();
  var s=new StringBuilder("RENBETO - EXQUISE / IAS DIAGNOSE\r\n");
  s.AppendLine("Computer: "+Environment.MachineName);
  s.AppendLine("Verzameld: "+DateTimeOffset.Now.ToString("o"));
  s.AppendLine("Bewaking: " + Version);
  s.AppendLine("Meetperiode: "+period.Id+"; vanaf UTC: "+period.StartedUtc+". Voorgaande metingen en oude mailwachtrijen blijven apart bewaard.");
  s.AppendLine("Lokale registratie per Windows-account. Start/stop is geen bewijs van een crash. Windows-gebeurtenissen kunnen ook andere sessies betreffen.");
  s.AppendLine("Procescontrole elke 0,5 seconde: zeer korte processen kunnen ontbreken. Uitval van de computer of bewaking kan een gat geven. Bij herstart worden maximaal 24 uur Windows-meldingen herlezen, uitsluitend binnen deze meetperiode.");
  s.AppendLine("Geen patiëntinhoud, venstertitels, opdrachtregels, geheugendumps of volledige foutteksten worden verzameld. Computernaam en technische procesgegevens zijn wel opgenomen.");
  s.AppendLine("Logboekbewaring lokaal: maximaal 30 dagen en circa 50 MB. Onverwerkte automatische Exquise-meldingen blijven apart bewaard. Automatische mail kan naar "+CrashPolicy.Recipient+" zijn ingeschakeld; status staat in het logboekvenster. Deze handmatige export wordt niet automatisch verzonden.");
  s.AppendLine("Niet leesbare / gedeeltelijke regels: " + bad);
  s.AppendLine();
  // Liveness comes from the same status file the monitor writes.
  var status=Read(StatusPath); s.AppendLine("Bewaking nu: " + (Fresh(status)?"actief":"niet bevestigd (status ontbreekt, oud of gestopt)"));
  foreach(var k in new[]{"utc","windowsLog","processLog","diskLog"}) if(status.ContainsKey(k)) s.AppendLine(k+": "+status[k]);
  s.AppendLine();
  var html=new StringBuilder("<!doctype html><html lang='nl'><meta charset='utf-8'><title>Exquise en IAS diagnose</title><style>body{font:15px system-ui;margin:32px;max-width:1200px;color:#17342d}pre{white-space:pre-wrap}td,th{padding:8px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}table{border-collapse:collapse;width:100%}</style><h1>Exquise en IAS - diagnose</h1><pre>");
  // Every value is HTML-encoded, so text from journal rows cannot add markup to the report.
  html.Append(WebUtility.HtmlEncode(s.ToString())); html.Append("</pre><table><tr><th>Tijdstip</th><th>Gebeurtenis</th><th>Gegevens</th></tr>");
  var labels=new Dictionary<string,string>{{"monitor_started","Bewaking gestart"},{"monitor_stopped","Bewaking gestopt"},{"already_running","Programma was al actief"},{"process_started","Programma gestart"},{"process_exited","Programma afgesloten"},{"windows_event","Windows-foutmelding"}};
  // Local time is shown when a row has one, otherwise UTC; unknown kinds appear under their raw
  // name.
  foreach(var row in rows) { string kind=Convert.ToString(row["kind"]); string label=labels.ContainsKey(kind)?labels[kind]:kind; string time=Convert.ToString(row.ContainsKey("local")?row["local"]:row["utc"]);
   // Only these keys, in this order, appear in the report details; other fields stay available in
   // Gebeurtenissen.jsonl.
   var detail=new StringBuilder(); foreach(var pair in new[]{new[]{"app","Programma"},new[]{"pid","Procesnummer"},new[]{"version","Versie"},new[]{"channel","Kanaal"},new[]{"package","Pakket"},new[]{"startedUtc","Gestart (UTC)"},new[]{"exitCode","Afsluitcode"},new[]{"exitCodeHex","Afsluitcode (hex)"},new[]{"eventId","Windows-gebeurtenis"},new[]{"provider","Bron"},new[]{"recordId","Windows-recordnummer"},new[]{"AppVersion","Programmaversie"},new[]{"ModuleName","Module"},new[]{"ModuleVersion","Moduleversie"},new[]{"ExceptionCode","Uitzonderingscode"},new[]{"ProcessId","Windows-procesnummer"},new[]{"ReportId","Windows-rapport"},new[]{"previousHeartbeatUtc","Vorige status (UTC)"},new[]{"scope","Bereik"},new[]{"finding","Bevinding"}}) if(row.ContainsKey(pair[0]))detail.AppendLine(pair[1]+": "+row[pair[0]]);
   s.AppendLine(time+" | "+label); s.AppendLine(detail.ToString());
   html.Append("<tr><td>"+WebUtility.HtmlEncode(time)+"</td><td>"+WebUtility.HtmlEncode(label)+"</td><td><pre>"+WebUtility.HtmlEncode(detail.ToString())+"</pre></td></tr>");
  }
  html.Append("</table></html>");
  using(var stream=new FileStream(destination,FileMode.CreateNew,FileAccess.Write))
  using(var z=new ZipArchive(stream,ZipArchiveMode.Create)) {
   // Entries are written as UTF-8 without a byte-order mark.
   Action<string,string> add=(name,content)=>{ using(var w=new StreamWriter(z.CreateEntry(name,CompressionLevel.Optimal).Open(),new UTF8Encoding(false))) w.Write(content); };
   add("Rapport.html",html.ToString()); add("Rapport.txt",s.ToString()); add("Gebeurtenissen.jsonl", string.Join(Environment.NewLine, rows.Select(x=>Json.Serialize(x))));
  }
  return destination;
 }
 /// <summary>
 /// Any state not listed here, including an empty one, gets the generic "waiting for a new attempt"
 /// text.
 /// </summary>
 static string MailStatusText(string state) { switch(state) {
  case "observing": return "Wacht kort op bijpassende Windows-foutmeldingen.";
  case "local_only": return "Lokaal bewaard; geen bewijs van onverwachte uitval, geen automatische mail.";
  case "accepted_outlook": return "Door Outlook aangenomen; aflevering nog niet bevestigd. Outlook verzorgt verdere verzending.";
  case "sent_outlook": return "Outlook meldt verzonden; dit is geen ontvangstbevestiging.";
  case "permission": return "Outlook vraagt toestemming of heeft geweigerd. Bevestig zelf en kies daarna opnieuw proberen.";
  case "draft_changed": return "Het eigen Outlook-concept is gewijzigd; niet automatisch verzonden.";
  case "submitting": return "Aanbieden aan Outlook loopt; mogelijk wacht een toestemmingsvenster. Nog niet bevestigd.";
  case "uncertain": return "Uitkomst bij Outlook onzeker; lokaal rapport behouden. Geen blinde herverzending om dubbele mail te vermijden.";
  default: return "Wacht lokaal op Outlook of verbinding; later volgt een nieuwe poging.";
 } }
 static void MailWorker() {
  // allowed is checked again while pumping, so the worker stops sending when mail is switched off
  // or a new period starts.
  var period = LogPeriod.Ensure(Root); Func<bool> allowed=() => CrashMailSettings.Enabled && LogPeriod.IsCurrent(Root,period.Id);
  new CrashMailbox(period.DataRoot).Pump(new OutlookCrashTransport(allowed), DateTime.UtcNow, allowed);
 }
 /// <summary>
 /// STAThread is needed for the Windows Forms dialogs; exit code 0 means done, 2 an unknown switch
 /// or a wrong argument count for /export, 1 an exception.
 /// </summary>
 [STAThread] public static int Main(string[] args) { try {
  // Without arguments the log window opens, and only then are exceptions shown in a message box.
  string mode=args.Length==0?"/window":args[0].ToLowerInvariant();
  if(mode=="/monitor") Monitor();
  else if(mode=="/ensure") Install(false);
  else if(mode=="/install") Install(true);
  else if(mode=="/fresh") Install(true, true);
  else if(mode=="/stop") Stop();
  else if(mode=="/mail-enable") { MonitorPreferences.Migrate(false); CrashMailSettings.Set(true); Install(true); }
  else if(mode=="/mail-worker") MailWorker();
  else if(mode=="/incident-window") IncidentWindow();
  else if(mode=="/export" && args.Length==2) Export(args[1]);
  else if(mode=="/window") Window();
  else return 2;
  return 0;
 } catch(Exception x){ if(args.Length==0) MessageBox.Show(x.Message,"Logboek"); return 1; } }

 /// <summary>
 /// Separate session mutex, so at most one incident window is open; it returns without showing
 /// anything when no notice is pending.
 /// </summary>
 public static void IncidentWindow() {
  bool created;
  using(var mutex=new Mutex(true,"Local\\RenbeTo.ExquiseIas.UitvalVenster."+Id,out created)) {
   if(!created) return;
   var period = LogPeriod.Ensure(Root);
   var store = new NoticeStore(period);
   store.ReviewPending();
   if(store.Pending(Session).Count==0) { mutex.ReleaseMutex(); return; }
   // Collects every notice id displayed, so closing the window marks them dismissed.
   var shown=new HashSet<string>();
   bool saving=false; bool saved=false;
   Application.EnableVisualStyles();
   using(var form=new Form()) {
    form.Text="Exquise / IAS: uitvalrapport opslaan"; form.ClientSize=new Size(690,400);
    form.StartPosition=FormStartPosition.CenterScreen; form.Font=new Font("Segoe UI",10); form.MaximizeBox=false;
    var title=new Label{Left=20,Top=20,Width=650,Height=56,Text="Windows meldt een crash bij het afgesloten Exquise- of IAS-proces.\r\nBewaar de logboeken om de oorzaak te onderzoeken."};
    form.Controls.Add(title);
    var details=new TextBox{Left=20,Top=88,Width=650,Height=180,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical}; form.Controls.Add(details);
    var save=new Button{Left=20,Top=280,Width=310,Height=42,Text="ZIP-bestanden opslaan"}; form.Controls.Add(save);
    var close=new Button{Left=350,Top=280,Width=320,Height=42,Text="Later / sluiten"}; close.Click+=(s,e)=>form.Close(); form.Controls.Add(close);
    var note=new Label{Left=20,Top=335,Width=650,Height=55,Text="De bewaking blijft actief. Opslaan maakt twee ZIP-bestanden van de huidige meetperiode. Bronlogs blijven behouden."}; form.Controls.Add(note);
    // Runs every 2 seconds; a new period closes the window unless a save is running, and during or
    // after a save the text is left alone.
    Action refresh=()=>{
     var current=LogPeriod.Read(Root);
     if(current==null || current.Id!=period.Id) { if(!saving) form.Close(); return; }
     if(saving || saved) return;
     var pending=store.Pending(Session);
     foreach(var item in pending) shown.Add(item.Id);
     // When a notice has no Windows evidence text, the exit code is shown instead.
     details.Text=pending.Count==0?"Geen nieuwe uitvalmelding beschikbaar.":string.Join("\r\n\r\n",pending.Select(n=>n.App+" | "+CrashPolicy.Time(n.ExitedUtc).GetValueOrDefault(DateTime.UtcNow).ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss")+"\r\n"+(n.Evidence!=""?n.Evidence:"Afwijkende afsluitcode: "+n.ExitCode+". Oorzaak nog onbekend.")));
     save.Enabled=pending.Count>0;
    };
    save.Click+=(s,e)=>{
     if(saving) return;
     using(var folder=new FolderBrowserDialog{Description="Kies waar de twee ZIP-bestanden van deze meetperiode worden opgeslagen"}) {
      if(folder.ShowDialog(form)!=DialogResult.OK) return;
      // The ids are captured before saving, so notices that arrive during the save stay pending.
      var destination=folder.SelectedPath; var ids=store.Pending(Session).Select(n=>n.Id).ToArray();
      saving=true; save.Enabled=false; close.Enabled=false; note.Text="Logboeken worden opgeslagen. De achtergrondbewaking loopt door.";
      // The export runs on a background thread; BeginInvoke returns updates to the form's UI
      // thread.
      new Thread(()=>{
       try {
        var current=LogPeriod.Read(Root);
        // The period is checked again on the worker thread because it may have changed since the
        // dialog opened.
        if(current==null || current.Id!=period.Id) throw new InvalidOperationException("Er is inmiddels een nieuwe meetperiode gestart. Open het actuele logboek.");
        var result=PeriodArchive.ExportVendor(Root,destination); var paths=string.Join("\r\n",result.Select(x=>x.Path)); store.Finish(ids,"saved",paths);
        form.BeginInvoke(new Action(()=>{ saving=false; saved=true; details.Text="Opgeslagen:\r\n"+paths; note.Text=result.Any(x=>x.Skipped>0)?"Sommige app-logs waren bezet of niet leesbaar. Bekijk PC-Samenvatting.txt in de ZIPs. De technische uitvalgegevens zijn opgenomen.":"Twee ZIP-bestanden opgeslagen. Controleer op persoonsgegevens voordat u ze deelt."; close.Enabled=true; close.Text="Sluiten"; }));
       } catch(Exception x) {
        var error=x.Message; form.BeginInvoke(new Action(()=>{ saving=false; note.Text="Opslaan niet voltooid: "+error; close.Enabled=true; save.Enabled=true; }));
       }
      }){IsBackground=true}.Start();
     }
    };
    // Closing is refused while saving; otherwise all notices shown are finished as dismissed.
    form.FormClosing+=(s,e)=>{ if(saving) { e.Cancel=true; return; } store.Finish(shown,"dismissed",""); };
    // Refresh once right away so the window is filled before the first timer tick.
    var timer=new System.Windows.Forms.Timer{Interval=2000}; timer.Tick+=(s,e)=>refresh(); refresh(); timer.Start();
    Application.Run(form); timer.Dispose();
   }
   mutex.ReleaseMutex();
  }
 }

 public static Form CreateLogWindow() { return new ResponsiveLogWindow(ReadWindowState, WindowAction); }

 /// <summary>
 /// The monitor counts as running only when its status is fresh and belongs to the current period.
 /// </summary>
 static LogWindowState ReadWindowState() {
  var period = LogPeriod.Read(Root); var status=Read(StatusPath);
  bool running = period!=null && CrashPolicy.Get(status,"periodId")==period.Id && Fresh(status);
  var state = new LogWindowState { Mail = CrashMailSettings.Enabled };
  state.Status=(running?"Bewaking actief op deze werkplek.":"Bewaking is niet actief of nog niet bevestigd.")+"\r\n"+(period==null?"Nog geen meetperiode. Kies Bewaking inschakelen.":"Meetperiode vanaf: "+period.Start.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss"))+"\r\nOude metingen blijven apart. Normaal sluiten geeft geen uitvalvenster.\r\nBij passend Windows-crashbewijs: venster om twee ZIP-bestanden op te slaan.\r\n"+ (status.ContainsKey("windowsLog") ? "Windows-foutlog: "+status["windowsLog"] : "");
  // Mail counts from the heartbeat are shown only while the monitor is confirmed running.
  var d=running && status.ContainsKey("mail")?status["mail"] as Dictionary<string,object>:null; state.Delivery=d==null?"Nog geen actuele verzendstatus. Kies Verzendstatus bekijken voor details.":"Wacht lokaal: "+CrashPolicy.Get(d,"queued")+" | Door Outlook aangenomen: "+CrashPolicy.Get(d,"accepted")+" | Outlook meldt verzonden: "+CrashPolicy.Get(d,"sent")+"\r\nAandacht nodig: "+CrashPolicy.Get(d,"attention")+". Open de verzendstatus voor details.";
  state.Delivery += "\r\nOutlook moet geopend zijn. Bevestig eventuele Outlook-toestemming zelf.\r\nAangenomen of verzonden betekent geen bevestigde ontvangst.";
  return state;
 }
 /// <summary>
 /// Returns text to show for export and the status list; returns null for actions that need no
 /// message.
 /// </summary>
 static string WindowAction(string action, string arg) {
  if(action=="enable"||action=="fresh") { Install(true,action=="fresh"); return null; }
  // Turns off mail, sets the flag that stops /ensure, removes the Run entry and signals the
  // running monitor to stop.
  if(action=="disable") { CrashMailSettings.Set(false); using(var key=Registry.CurrentUser.CreateSubKey(Reg)) key.SetValue("Disabled","1"); using(var run=Registry.CurrentUser.CreateSubKey(Run)) run.DeleteValue("RenbeToExquiseIasLogboek",false); Stop(); return null; }
  if(action=="mail") { CrashMailSettings.Set(arg=="1"); if(arg=="1") Install(true); return null; }
  var period = LogPeriod.Read(Root); if(period==null) throw new InvalidOperationException("Start eerst een meetperiode met Bewaking inschakelen.");
  // Rejects an existing file up front, since Export opens its destination with CreateNew.
  if(action=="export") { if(File.Exists(arg)) throw new IOException("Kies een nieuwe bestandsnaam; bestaande rapporten blijven bewaard."); Export(arg); return "Rapport opgeslagen: "+arg+"\r\nControleer het voordat u het deelt."; }
  var mail=new CrashMailbox(period.DataRoot);
  // After resetting permission entries, a mail worker is started right away when mail is enabled.
  if(action=="retry") { mail.RetryPermission(); if(CrashMailSettings.Enabled) using(Start(Self,"/mail-worker")) {} return null; }
  // Lists the 100 most recent entries by exit time, newest first.
  var sb=new StringBuilder(); foreach(var v in mail.LoadAll().OrderByDescending(v=>v.exitedUtc).Take(100)) sb.AppendLine(v.exitedUtc+" | "+v.id+"\r\n"+MailStatusText(v.state)+"\r\n"); return sb.Length==0?"Nog geen automatische Exquise-meldingen.":sb.ToString();
 }

 static void Window() {
  Application.EnableVisualStyles();
  using(var form = CreateLogWindow()) Application.Run(form);
 }
}
