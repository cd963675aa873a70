/*
 * Runs the built program end to end in its command-line modes, each test with a fresh home, and
 * checks the exit code, status file, registry and journal it leaves. Tests that start the monitor
 * stop it in a finally block, so no monitor is left running when Dispose deletes the home. The
 * monitor test copies a system binary under the watched program's name to get a real process to
 * track. Before /install starts the monitor, it also seeds the file-based event log and a replayed
 * journal file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

// Each mode as the program is started: mono Exquise-IAS-Logboek.exe MODE, with a home of its own.
public class ModeTests : IDisposable {
 readonly string home=Logbook.NewHome();
 public void Dispose() { Directory.Delete(home,true); }

 [Fact] public void Install_confirms_a_running_monitor_and_stop_ends_it() {
  try {
   Assert.Equal(0,Logbook.Run(home,"/install"));
   var status=Logbook.Status(home);
   // Once /install returns 0, the status must already show a running monitor with an OK event log
   // check and the stored period's id.
   Assert.True((bool)status["running"]); Assert.Equal("OK",status["windowsLog"]); Assert.Equal(Logbook.Period(home).Id,status["periodId"]);
   // The program copies itself into Bin, under a folder named by version and by the build read
   // from the status file.
   Assert.True(File.Exists(Path.Combine(Logbook.Root(home),"Bin",MonitorApp.Version+"-"+status["build"],"Exquise-IAS-Logboek.exe")));
   Assert.Contains("RenbeToExquiseIasLogboek",Logbook.Registry(home,@"Software\Microsoft\Windows\CurrentVersion\Run"));
  } finally { Logbook.Stop(home); }
  // Checked after the finally block has stopped the monitor: a clean stop journals
  // monitor_stopped.
  Assert.True(Logbook.Has(home,"monitor_stopped"));
 }

 [Fact] public void Fresh_replaces_the_period_and_its_monitor() {
  try {
   Logbook.Run(home,"/install"); var old=Logbook.Period(home).Id; var oldPid=Logbook.Status(home)["pid"];
   Assert.Equal(0,Logbook.Run(home,"/fresh"));
   var current=Logbook.Period(home).Id; var status=Logbook.Status(home);
   // /fresh must start a new period and a new monitor process, and the status file must follow the
   // new period.
   Assert.NotEqual(old,current); Assert.Equal(current,status["periodId"]); Assert.NotEqual(oldPid,status["pid"]);
   Assert.True(File.Exists(Path.Combine(Logbook.Period(home).DataRoot,"beginpunt.json")));
   // The old monitor must end on its own. GetProcessById throwing ArgumentException means the pid
   // is gone.
   Logbook.Until(()=>{ try { using(Process.GetProcessById((int)oldPid)) return false; } catch(ArgumentException) { return true; } },"the old monitor to end");
  } finally { Logbook.Stop(home); }
 }

 [Fact] public void Export_writes_the_period_report_and_refuses_an_existing_file() {
  var zip=Path.Combine(home,"rapport.zip");
  // Export works without an earlier install and writes exactly three entries.
  Assert.Equal(0,Logbook.Run(home,"/export",zip));
  using(var archive=ZipFile.OpenRead(zip)) {
   Assert.Equal(new[]{"Gebeurtenissen.jsonl","Rapport.html","Rapport.txt"},archive.Entries.Select(e=>e.FullName).OrderBy(n=>n));
   using(var r=new StreamReader(archive.GetEntry("Rapport.txt").Open())) { var text=r.ReadToEnd(); Assert.Contains("Meetperiode: "+Logbook.Period(home).Id,text); Assert.Contains("mail kan naar "+CrashPolicy.Recipient+" zijn",text); }
  }
  var length=new FileInfo(zip).Length;
  // A second export to the same path exits 1, and the existing file keeps its length.
  Assert.Equal(1,Logbook.Run(home,"/export",zip)); Assert.Equal(length,new FileInfo(zip).Length);
 }

 [Fact] public void Mail_enable_stores_the_setting_and_starts_the_monitor() {
  try {
   Assert.Equal(0,Logbook.Run(home,"/mail-enable"));
   var values=Logbook.Registry(home,@"Software\RenbeTo\ExquiseIasLogboek");
   // The setting is stored as the string 1, and AutoMailSinceV2 must also be present.
   Assert.Matches("name=\"AutoMailEnabledV2\"\\s+type=\"string\">1<",values); Assert.Contains("AutoMailSinceV2",values);
   Assert.True(Logbook.Running(home));
  } finally { Logbook.Stop(home); }
 }

 [Fact] public void Monitor_records_processes_and_feeds_windows_crash_evidence_to_mail_and_notices() {
  // A copy of /bin/sleep under the watched program's name gives the monitor a real process to
  // track.
  var exquise=Path.Combine(home,"Exquise"); File.Copy("/bin/sleep",exquise); Process watched=null;
  try {
   // mail-enable starts a monitor. Stopping it at once lets the seeded files be in place before
   // the next start.
   Logbook.Run(home,"/mail-enable"); Logbook.Stop(home);
   watched=Process.Start(exquise,"60");
   var exited=DateTime.UtcNow; var period=Logbook.Period(home);
   // A replayed exit row for pid 6699, twenty seconds long, written straight into the journal
   // folder.
   File.WriteAllText(Path.Combine(period.DataRoot,"Logs","events-0-replay.jsonl"),new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Rows.Exit(6699,exited.AddSeconds(-20),exited))+"\n");
   var log=Path.Combine(Logbook.Data(home),"EventLog","Application"); Directory.CreateDirectory(log);
   // ProcessId 0x1a2b is 6699, so this event and the replayed exit share a pid and an exit time.
   File.WriteAllText(Path.Combine(log,"1.xml"),Rows.EventXml(1000,"Application Error",exited,"<Data Name='AppName'>Exquise.exe</Data><Data Name='ProcessId'>0x1a2b</Data><Data Name='ModuleName'>clr.dll</Data>"));
   Assert.Equal(0,Logbook.Run(home,"/install"));
   Logbook.Until(()=>Logbook.Has(home,"windows_event"),"the Windows event row");
   // The mailbox reads the period's files directly, and the monitor must have turned the match
   // into one pending report.
   var box=new CrashMailbox(period.DataRoot); Logbook.Until(()=>box.LoadAll().Any(x=>x.state=="pending"),"a pending crash report");
   Assert.Equal(6699,box.LoadAll().Single().evidence.Single().pid);
   Assert.Single(new NoticeStore(period).Pending(0));
   // The sleeper began before the monitor started, so it must be journalled as already_running.
   Logbook.Until(()=>Logbook.Rows(home).Any(r=>(string)r["kind"]=="already_running" && (int)r["pid"]==watched.Id),"the running Exquise process");
   watched.Kill(); Logbook.Until(()=>Logbook.Rows(home).Any(r=>(string)r["kind"]=="process_exited" && (int)r["pid"]==watched.Id),"its exit");
  } finally { Logbook.Stop(home); if(watched!=null && !watched.HasExited) watched.Kill(); }
 }

 [Fact] public void Mail_worker_sends_a_report_with_crash_evidence_through_Outlook() {
  // Leaves a period and the mail setting on, with no monitor running.
  Logbook.Run(home,"/mail-enable"); Logbook.Stop(home);
  var box=new CrashMailbox(Logbook.Period(home).DataRoot); var exited=DateTime.UtcNow.AddMinutes(-3);
  // An exit three minutes ago and a crash at the same instant make the report pending before the
  // worker runs.
  box.Observe(Rows.Exit(6699,exited.AddMinutes(-1),exited)); box.Observe(Rows.Crash(6699,exited));
  Assert.Equal(0,Logbook.Run(home,"/mail-worker"));
  var letter=box.LoadAll().Single(); Assert.Equal("sent_outlook",letter.state);
  // Sent items are JSON files in folder 5 under the data home, and the file name must equal the
  // entryId kept on the letter.
  var sent=Directory.GetFiles(Path.Combine(Logbook.Data(home),"Outlook","5")).Single(); var item=File.ReadAllText(sent);
  Assert.Contains(CrashPolicy.Subject(letter),item); Assert.Contains("\"To\":\""+CrashPolicy.Recipient+"\"",item); Assert.Equal(Path.GetFileNameWithoutExtension(sent),letter.entryId);
 }
}
