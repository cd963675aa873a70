/*
 * Tests the rules under the jobs in this process, against a throwaway directory: parsing events
 * into rows, matching crash evidence to an exit, the mailbox's states and hourly limit, the
 * transport's duplicate checks, notices, the journal and the period marker. Exited is ten minutes
 * before the class is initialized, and every time here is built from it, so the spans stay fixed.
 * Crashes builds a mailbox in which each given pid has an exit and a matching crash. Transport
 * counts its calls and answers with whatever the test sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The rules that the jobs rest on.
public class RuleTests : IDisposable {
 readonly string dir=Logbook.NewHome();
 static readonly DateTime Exited=DateTime.UtcNow.AddMinutes(-10);
 public void Dispose() { Directory.Delete(dir,true); }

 [Fact] public void Parse_reads_the_crash_events_of_the_watched_programs() {
  // An Application Error 1000 event keeps its app, record id and module, but ExceptionCode is left
  // out.
  var row=SafeEvent.Parse(Rows.EventXml(1000,"Application Error",Exited,"<Data Name='AppName'>Exquise.exe</Data><Data Name='ProcessId'>0x1a2b</Data><Data Name='ModuleName'>clr.dll</Data><Data Name='ExceptionCode'>&lt;c0000005&gt;</Data>"));
  Assert.Equal("Exquise.exe",row["app"]); Assert.Equal("4711",row["recordId"]); Assert.Equal("clr.dll",row["ModuleName"]); Assert.False(row.ContainsKey("ExceptionCode"));
  // The hex pid 0x1a2b becomes evidence pid 6699.
  Assert.Equal(6699,CrashPolicy.Evidence(row).pid);
  // For a Windows Error Reporting 1001 event, P1 becomes app and P2 becomes AppVersion.
  row=SafeEvent.Parse(Rows.EventXml(1001,"Windows Error Reporting",Exited,"<Data Name='P1'>ImageAcquisitionService.exe</Data><Data Name='P2'>3.1.0.7</Data><Data Name='EventName'>APPCRASH</Data>"));
  Assert.Equal("ImageAcquisitionService.exe",row["app"]); Assert.Equal("3.1.0.7",row["AppVersion"]); Assert.Equal("APPCRASH",row["EventName"]);
  // A .NET Runtime 1026 event names the app inside free text after a localized label, and its pid,
  // 4321, comes from the System Execution element.
  row=SafeEvent.Parse(Rows.EventXml(1026,".NET Runtime",Exited,"<Data>Toepassing: Exquise.exe&#10;Framework Version: v4.0.30319</Data>","<Execution ProcessID='4321' ThreadID='1'/>"));
  Assert.Equal("Exquise.exe",row["app"]); Assert.Equal(4321,row["CrashProcessId"]); Assert.Equal(4321,CrashPolicy.Evidence(row).pid);
 }

 [Fact] public void Parse_drops_unknown_events_providers_and_other_programs() {
  var exquise="<Data Name='AppName'>Exquise.exe</Data>";
  // Each of these gives null: an event id outside the read set, a provider that does not fit the
  // id, an unwatched app, and a runtime event for another program.
  Assert.Null(SafeEvent.Parse(Rows.EventXml(1005,"Application Error",Exited,exquise)));
  Assert.Null(SafeEvent.Parse(Rows.EventXml(1000,"Application Hang",Exited,exquise)));
  Assert.Null(SafeEvent.Parse(Rows.EventXml(1000,"Application Error",Exited,"<Data Name='AppName'>notepad.exe</Data>")));
  Assert.Null(SafeEvent.Parse(Rows.EventXml(1026,".NET Runtime",Exited,"<Data>Application: Briritia.exe</Data>")));
 }

 [Fact] public void Correlates_needs_the_same_pid_within_120_seconds_after_the_start() {
  var started=Exited.AddMinutes(-5).ToString("o"); var exited=Exited.ToString("o");
  Func<int,DateTime,CrashEvidence> at=(id,utc)=>new CrashEvidence{eventId=id,pid=42,utc=utc.ToString("o")};
  // Exactly 120 seconds after the exit still matches, and 121 seconds does not.
  Assert.True(CrashPolicy.Correlates(42,started,exited,at(1000,Exited.AddSeconds(120))));
  // An unreadable start time such as onbekend does not block a match, and evidence 120 seconds
  // before the exit counts.
  Assert.True(CrashPolicy.Correlates(42,"onbekend",exited,at(1026,Exited.AddSeconds(-120))));
  Assert.False(CrashPolicy.Correlates(43,started,exited,at(1000,Exited)));
  Assert.False(CrashPolicy.Correlates(42,started,exited,at(1000,Exited.AddSeconds(121))));
  // Evidence before the process started fails: here the start is 10 s after the evidence time.
  Assert.False(CrashPolicy.Correlates(42,Exited.AddSeconds(10).ToString("o"),Exited.AddSeconds(30).ToString("o"),at(1000,Exited)));
  // Event id 1002 never matches, even with the right pid and time.
  Assert.False(CrashPolicy.Correlates(42,started,exited,at(1002,Exited)));
 }

 [Fact] public void Mailbox_makes_a_report_pending_only_with_matching_crash_evidence() {
  var box=new CrashMailbox(dir);
  // An exit alone stays local_only. A crash for pid 11 changes nothing, and a crash for pid 10
  // three seconds later makes the report pending.
  box.Observe(Rows.Exit(10,Exited.AddMinutes(-1),Exited)); Assert.Equal("local_only",box.LoadAll().Single().state);
  box.Observe(Rows.Crash(11,Exited)); Assert.Equal("local_only",box.LoadAll().Single().state);
  box.Observe(Rows.Crash(10,Exited.AddSeconds(3))); Assert.Equal("pending",box.LoadAll().Single().state);
  // The order can be reversed: a crash at +5 s, then an exit at +4 s, still gives pending. Record
  // id 4712 keeps it apart from the first crash.
  box.Observe(Rows.Crash(20,Exited.AddSeconds(5),4712)); box.Observe(Rows.Exit(20,Exited.AddMinutes(-1),Exited.AddSeconds(4)));
  Assert.Equal("pending",box.LoadAll().Single(x=>x.pid==20).state);
  // Once the saved evidence is cleared, review sends the report back to local_only with
  // no_matching_crash_evidence.
  var unproven=box.LoadAll().Single(x=>x.pid==10); unproven.evidence.Clear(); box.Save(unproven);
  box.ReviewUnsent(); var reviewed=box.LoadAll().Single(x=>x.pid==10);
  Assert.Equal("local_only",reviewed.state); Assert.Equal("no_matching_crash_evidence",reviewed.errorCode);
 }

 sealed class Transport : ICrashTransport {
  public Func<CrashLetter,Action,MailOutcome> Answer; public int Calls;
  public MailOutcome Attempt(CrashLetter letter, Action checkpoint) { Calls++; return Answer(letter,checkpoint); }
 }
 CrashMailbox Crashes(params int[] pids) {
  var box=new CrashMailbox(dir);
  // Pid n exits n seconds after Exited, and its crash record id is also n, so no two crashes share
  // a record.
  foreach(var pid in pids) { var exited=Exited.AddSeconds(pid); box.Observe(Rows.Exit(pid,exited.AddMinutes(-1),exited)); box.Observe(Rows.Crash(pid,exited,pid)); }
  return box;
 }

 [Fact] public void Pump_keeps_unproven_reports_local_and_sends_at_most_six_an_hour() {
  // A retry letter without evidence is never offered to the transport, and the pump moves it to
  // local_only.
  var box=Crashes(1); var letter=box.LoadAll().Single(); letter.state="retry"; letter.evidence.Clear(); box.Save(letter);
  var transport=new Transport{Answer=(x,c)=>new MailOutcome("sent_outlook")};
  box.Pump(transport,DateTime.UtcNow,()=>true);
  Assert.Equal(0,transport.Calls); Assert.Equal("local_only",box.LoadAll().Single().state);
  box=Crashes(2,3,4,5,6,7,8);
  // Seven provable reports and eight pumps within the same hour give six calls, and one report
  // stays pending.
  for(int i=0;i<8;i++) box.Pump(transport,DateTime.UtcNow,()=>true);
  Assert.Equal(6,transport.Calls); Assert.Equal(1,box.LoadAll().Count(x=>x.state=="pending"));
  // A sent letter leaves a text copy named by its id in the mailbox folder.
  Assert.True(File.Exists(Path.Combine(box.Dir,box.LoadAll().First(x=>x.state=="sent_outlook").id+".txt")));
  // Sixty-one minutes later the hourly limit has room, so the seventh report goes out.
  box.Pump(transport,DateTime.UtcNow.AddMinutes(61),()=>true); Assert.Equal(7,transport.Calls);
 }

 [Fact] public void Pump_waits_for_permission_and_calls_a_failed_submission_uncertain() {
  var box=Crashes(1); var transport=new Transport{Answer=(x,c)=>new MailOutcome("permission","outlook_permission_required")};
  // A permission answer parks the letter, and a pump two hours later does not call again.
  box.Pump(transport,DateTime.UtcNow,()=>true); box.Pump(transport,DateTime.UtcNow.AddHours(2),()=>true);
  Assert.Equal(1,transport.Calls); Assert.Equal("permission",box.LoadAll().Single().state);
  box.RetryPermission();
  // The transport marks the letter submitting and passes the checkpoint before throwing, and the
  // pump records this as uncertain with transport_error, not as a retry.
  transport.Answer=(x,c)=>{ x.state="submitting"; c(); throw new InvalidOperationException(); };
  box.Pump(transport,DateTime.UtcNow,()=>true);
  var letter=box.LoadAll().Single(); Assert.Equal("uncertain",letter.state); Assert.Equal("transport_error",letter.errorCode);
 }

 /// <summary>
 /// Folder tree the mail transport reads and writes, with one JSON file per item in numbered
 /// subfolders.
 /// </summary>
 static readonly string Outlook=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Outlook");
 static void Item(int folder, string fields) {
  var d=Path.Combine(Outlook,folder.ToString()); Directory.CreateDirectory(d);
  File.WriteAllText(Path.Combine(d,Guid.NewGuid().ToString("N")+".json"),"{"+fields+"}");
 }
 MailOutcome Attempt(Action mailbox) {
  // Each attempt starts from an empty tree, and the test's action seeds items before the transport
  // looks.
  if(Directory.Exists(Outlook)) Directory.Delete(Outlook,true);
  var letter=Crashes(1).LoadAll().Single(); mailbox(); Directory.CreateDirectory(Outlook);
  return new OutlookCrashTransport(()=>true).Attempt(letter,()=>{});
 }
 /// <summary>
 /// The Subject field as JSON text for the single letter, so a seeded item matches the letter under
 /// test.
 /// </summary>
 static string Subject(CrashMailbox box) { return "\"Subject\":\""+CrashPolicy.Subject(box.LoadAll().Single())+"\""; }

 [Fact] public void Outlook_transport_finds_an_earlier_submission_and_sends_nothing_twice() {
  // An item in folder 5 marked Sent gives sent_outlook, and one in folder 4 marked Submitted gives
  // accepted_outlook. Neither attempt may leave a new item in folder 16.
  Assert.Equal("sent_outlook",Attempt(()=>Item(5,Subject(new CrashMailbox(dir))+",\"Sent\":true")).state);
  Assert.Equal("accepted_outlook",Attempt(()=>Item(4,Subject(new CrashMailbox(dir))+",\"Submitted\":true")).state);
  Assert.False(Directory.Exists(Path.Combine(Outlook,"16")) && Directory.GetFiles(Path.Combine(Outlook,"16")).Any());
 }

 [Fact] public void Outlook_transport_leaves_an_edited_draft_and_waits_while_offline() {
  // A draft whose body was edited is left alone and reported as draft_changed.
  var outcome=Attempt(()=>Item(16,Subject(new CrashMailbox(dir))+",\"Body\":\"edited\""));
  Assert.Equal("draft_changed",outcome.state);
  // An empty file named offline makes the transport return retry with outlook_offline.
  outcome=Attempt(()=>File.WriteAllText(Path.Combine(Directory.CreateDirectory(Outlook).FullName,"offline"),""));
  Assert.Equal("retry",outcome.state); Assert.Equal("outlook_offline",outcome.error);
 }

 /// <summary>
 /// The period begins five minutes before Exited, and all three roots point at the test directory.
 /// </summary>
 LogPeriod Period() { return LogPeriod.Begin(Path.Combine(dir,"root"),new LogRoots{Local=dir,Roaming=dir,Shared=dir},Exited.AddMinutes(-5)); }

 [Fact] public void Notices_become_pending_with_evidence_before_or_after_the_exit() {
  var period=Period(); var store=new NoticeStore(period);
  store.Observe(Rows.Crash(1,Exited)); store.Observe(Rows.Exit(1,Exited.AddMinutes(-1),Exited.AddSeconds(1)));
  store.Observe(Rows.Exit(2,Exited.AddMinutes(-1),Exited)); Assert.Single(store.Pending(0));
  // Crash-then-exit for pid 1 and exit-then-crash for pid 2 both become pending, with pid 2 listed
  // first.
  store.Observe(Rows.Crash(2,Exited.AddSeconds(2),4712)); Assert.Equal(new[]{2,1},store.Pending(0).Select(n=>n.Pid));
  var unverified=Rows.Exit(3,Exited.AddMinutes(-1),Exited); unverified["ownerVerified"]=false; store.Observe(unverified);
  // An exit with an unverified owner, and one that ended six minutes before Exited, a minute
  // before the period began, make no notice, so only two remain.
  store.Observe(Rows.Exit(4,Exited.AddMinutes(-9),Exited.AddMinutes(-6)));
  Assert.Equal(2,store.All().Count);
  // A fresh store over the same period has nothing pending for 1, while the rows carry session 0.
  Assert.Empty(new NoticeStore(period).Pending(1));
 }

 [Fact] public void Notices_without_proof_fall_back_and_finish_only_as_saved_or_dismissed() {
  var period=Period(); var store=new NoticeStore(period);
  store.Observe(Rows.Crash(1,Exited)); store.Observe(Rows.Exit(1,Exited.AddMinutes(-1),Exited));
  var file=Directory.GetFiles(Path.Combine(period.DataRoot,"Uitvalmeldingen"),"*.json").Single();
  // Changing the stored pid to 9 breaks the match, and review moves the notice back to observing.
  File.WriteAllText(file,File.ReadAllText(file).Replace("\"pid\":1,","\"pid\":9,"));
  store.ReviewPending(); Assert.Equal("observing",store.All().Single().State); Assert.Empty(store.Pending(0));
  store.Observe(Rows.Crash(2,Exited,4712)); store.Observe(Rows.Exit(2,Exited.AddMinutes(-1),Exited));
  var id=store.Pending(0).Single().Id;
  // Only saved or dismissed finish a notice; deleted throws ArgumentException.
  Assert.Throws<ArgumentException>(()=>store.Finish(new[]{id},"deleted",""));
  store.Finish(new[]{id},"dismissed",""); Assert.Equal("dismissed",store.All().Single(n=>n.Id==id).State);
 }

 [Fact] public void Journal_keeps_only_rows_since_the_period_began() {
  var seen=new List<Dictionary<string,object>>(); var journal=new Journal(dir,"0",Exited){Observer=seen.Add};
  // This exit ended one second before the journal's start, so the file holds only monitor_started,
  // and that is the only row the observer sees.
  journal.Write(Rows.Exit(1,Exited.AddMinutes(-3),Exited.AddSeconds(-1)));
  journal.Write(new Dictionary<string,object>{{"kind","monitor_started"}});
  var line=File.ReadAllLines(Directory.GetFiles(dir,"events-0-*.jsonl").Single()).Single();
  // Each written line is stamped with the monitor version.
  Assert.Contains("\"kind\":\"monitor_started\"",line); Assert.Contains("\"monitorVersion\":\"17.15.16\"",line);
  Assert.Equal("monitor_started",seen.Single()["kind"]);
 }

 [Fact] public void Period_read_refuses_a_broken_marker() {
  // A missing marker reads as null, while a marker with an invalid id makes both Read and Ensure
  // throw InvalidDataException.
  var root=Path.Combine(dir,"root"); Assert.Null(LogPeriod.Read(root));
  Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root,"current-measurement.json"),"{\"Id\":\"not-an-id\",\"StartedUtc\":\"2026-01-01T00:00:00Z\"}");
  Assert.Throws<InvalidDataException>(()=>LogPeriod.Read(root));
  Assert.Throws<InvalidDataException>(()=>LogPeriod.Ensure(root));
 }
}
