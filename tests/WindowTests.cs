/*
 * Calls the window's private state reader and button handler in the test process through
 * Logbook.Private, while the monitor runs as a child process with the same HOME. The constructor
 * and Dispose both wipe the program root and its registry key, so each test starts and ends with
 * no period, settings or letters. Letters builds reports in the current period's mailbox and then
 * forces each one into a given state, found by its pid.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The log window's reads and buttons (MonitorApp.ReadWindowState and WindowAction) in this process, whose home
// tests.runsettings sets; the monitor runs beside it as its own process with the same home.
public class WindowTests : IDisposable {
 /// <summary>
 /// Run hands this same HOME to the child, so the window and the monitor share one root.
 /// </summary>
 readonly string home=Environment.GetEnvironmentVariable("HOME");
 /// <summary>
 /// Cleaning here also clears whatever an earlier run left behind.
 /// </summary>
 public WindowTests() { Dispose(); }
 public void Dispose() {
  if(Directory.Exists(MonitorApp.Root)) Directory.Delete(MonitorApp.Root,true);
  // Passing false means no error is raised when the key is already gone.
  Registry.CurrentUser.DeleteSubKeyTree(@"Software\RenbeTo",false);
 }
 static string Action(string action, string arg=null) { return (string)Logbook.Private("WindowAction",action,arg); }

 [Fact] public void Window_shows_the_running_monitor_and_its_period() {
  try {
   Assert.StartsWith("Bewaking is niet actief",((LogWindowState)Logbook.Private("ReadWindowState")).Status);
   // A plain AutoMailEnabled value of 1 must show as mail on.
   using(var key=Registry.CurrentUser.CreateSubKey(@"Software\RenbeTo\ExquiseIasLogboek")) key.SetValue("AutoMailEnabled","1");
   Logbook.Run(home,"/install");
   var state=(LogWindowState)Logbook.Private("ReadWindowState"); Assert.True(state.Mail);
   Assert.StartsWith("Bewaking actief op deze werkplek.",state.Status); Assert.Contains("Windows-foutlog: OK",state.Status);
   // The period start is shown in local time as day-month-year.
   Assert.Contains("Meetperiode vanaf: "+LogPeriod.Read(MonitorApp.Root).Start.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss"),state.Status);
   Assert.StartsWith("Wacht lokaal: 0 | Door Outlook aangenomen: 0 | Outlook meldt verzonden: 0",state.Delivery);
  } finally { Logbook.Stop(home); }
 }

 [Fact] public void Disable_stops_the_monitor_and_ensure_then_leaves_it_off() {
  try {
   Logbook.Run(home,"/install"); CrashMailSettings.Set(true);
   // disable returns null, and it must stop the monitor, turn mail off and remove the Run entry.
   Assert.Null(Action("disable"));
   Logbook.Until(()=>!Logbook.Running(home),"running=false"); Assert.True(Logbook.Has(home,"monitor_stopped"));
   Assert.False(CrashMailSettings.Enabled);
   using(var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) Assert.Null(run.GetValue("RenbeToExquiseIasLogboek"));
   // /ensure exits 0 and does not restart a disabled monitor.
   Assert.Equal(0,Logbook.Run(home,"/ensure"));
   Assert.False(Logbook.Running(home));
  } finally { Logbook.Stop(home); }
 }

 static CrashMailbox Letters(params string[] states) {
  var box=new CrashMailbox(LogPeriod.Ensure(MonitorApp.Root).DataRoot); var exited=DateTime.UtcNow.AddMinutes(-30);
  // Report i gets pid 100+i and exits i minutes after the base time, so pid minus 100 indexes
  // states.
  for(int i=0;i<states.Length;i++) { box.Observe(Rows.Exit(100+i,exited.AddMinutes(i-1),exited.AddMinutes(i))); }
  foreach(var x in box.LoadAll()) { x.state=states[x.pid-100]; box.Save(x); }
  return box;
 }

 [Fact] public void Retry_sends_reports_waiting_for_permission_back_to_retry() {
  var box=Letters("permission","draft_changed");
  Assert.Null(Action("retry"));
  Assert.Equal(new[]{"retry","draft_changed"},box.LoadAll().OrderBy(x=>x.pid).Select(x=>x.state));
 }

 [Fact] public void Delivery_status_lists_reports_newest_first_in_words() {
  // Without a period, details throws. With an empty period, it returns the no-reports sentence.
  Assert.Throws<InvalidOperationException>(()=>Action("details"));
  LogPeriod.Ensure(MonitorApp.Root); Assert.Equal("Nog geen automatische Exquise-meldingen.",Action("details"));
  var box=Letters("sent_outlook","permission"); var text=Action("details"); var letters=box.LoadAll().OrderBy(x=>x.pid).ToList();
  // Pid 101 exited a minute later, so its id must come first.
  Assert.True(text.IndexOf(letters[1].id)<text.IndexOf(letters[0].id));
  // Each entry is its id, then CRLF, then a sentence for its state.
  Assert.Contains(letters[0].id+"\r\nOutlook meldt verzonden; dit is geen ontvangstbevestiging.",text);
  Assert.Contains(letters[1].id+"\r\nOutlook vraagt toestemming",text);
 }
}
