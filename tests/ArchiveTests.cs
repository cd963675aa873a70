/*
 * Checks the period archive exports against a throwaway home with separate local, roaming and
 * shared roots. Each test writes logs, begins a period, changes files afterward, then opens the
 * ZIPs and checks which text landed in which entry. Log backdates every write, so what is new has
 * to be told apart by the period and the content rather than by a fresh timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// PeriodArchive: the crash-notice window's two ZIPs (ExportVendor) and the installer-log archive (ExportInstaller).
public class ArchiveTests : IDisposable {
 readonly string dir=Logbook.NewHome(); readonly LogRoots roots; readonly string root;
 /// <summary>
 /// Two days back, well before the periods here, which begin one second before now.
 /// </summary>
 static readonly DateTime Old=DateTime.UtcNow.AddDays(-2);
 public ArchiveTests() {
  roots=new LogRoots{Local=Path.Combine(dir,"local"),Roaming=Path.Combine(dir,"roaming"),Shared=Path.Combine(dir,"shared")}; root=Path.Combine(dir,"root");
 }
 public void Dispose() { Directory.Delete(dir,true); }
 // Mono reports the earlier of a file's change and write times as its creation time; a write time kept in the past
 // keeps that creation time as Windows keeps it.
 static string Log(string path, string text, bool append=false) {
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  if(append) File.AppendAllText(path,text); else File.WriteAllText(path,text);
  // Also runs after an append, so a grown file's write time alone cannot show its growth.
  File.SetLastWriteTimeUtc(path,Old); return path;
 }
 static Dictionary<string,string> Entries(string zip) {
  // Maps each entry's full name to its whole text.
  using(var archive=ZipFile.OpenRead(zip)) return archive.Entries.ToDictionary(e=>e.FullName,e=>{ using(var r=new StreamReader(e.Open())) return r.ReadToEnd(); });
 }

 [Fact] public void Vendor_export_holds_only_what_the_logs_gained_since_the_period_began() {
  var apps=Path.Combine(roots.Local,"Apps","2.0","a");
  var grown=Log(Path.Combine(apps,"FEExquise_1.log"),"old line\n"); var partial=Log(Path.Combine(apps,"FEExquise_2.log"),"half a li");
  var replaced=Log(Path.Combine(apps,"FEExquise_3.log"),"original content\n"); Log(Path.Combine(apps,"FEExquise_4.log"),"untouched\n");
  var period=LogPeriod.Begin(root,roots,DateTime.UtcNow.AddSeconds(-1));
  // partial held 'half a li'. After 'ne\nnext line\n' is appended, only 'next line\n' is expected,
  // because the finished line began before the period. replaced is overwritten and must be
  // skipped, not exported.
  Log(grown,"new line\n",true); Log(partial,"ne\nnext line\n",true); Log(replaced,"other\n");
  var fresh=Path.Combine(roots.Local,"Packages","Vertimart.Exquise_8wekyb3d8bbwe","LocalCache","Local","Vertimart","Exquise","logs","app.log");
  Directory.CreateDirectory(Path.GetDirectoryName(fresh)); File.WriteAllText(fresh,"msix line\n");
  // The observer hands each journal row to the store, so pid 77's crash and exit should leave one
  // pending notice.
  var store=new NoticeStore(period); var journal=new Journal(Path.Combine(period.DataRoot,"Logs"),"0",period.Start){Observer=store.Observe};
  journal.Write(Rows.Crash(77,DateTime.UtcNow)); journal.Write(Rows.Exit(77,DateTime.UtcNow.AddSeconds(-1),DateTime.UtcNow));
  // results[0] is the first archive and results[1] the packaged app's.
  var results=PeriodArchive.ExportVendor(root,dir);
  var clickOnce=Entries(results[0].Path); var msix=Entries(results[1].Path);
  Assert.Equal("new line\n",clickOnce["app-logs/a/FEExquise_1.log"]); Assert.Equal("next line\n",clickOnce["app-logs/a/FEExquise_2.log"]);
  Assert.False(clickOnce.ContainsKey("app-logs/a/FEExquise_3.log")); Assert.False(clickOnce.ContainsKey("app-logs/a/FEExquise_4.log"));
  Assert.Equal(1,results[0].Skipped); Assert.Contains("OVERGESLAGEN: bestaand log is vervangen",clickOnce["PC-Samenvatting.txt"]);
  Assert.Equal("msix line\n",msix["Vertimart.Exquise_8wekyb3d8bbwe/app-logs/app.log"]);
  Assert.Contains("process_exited",msix["ADecompress-Gebeurtenissen.jsonl"]);
  var shown=store.Pending(0).Select(n=>n.Id).ToList(); Assert.Single(shown);
  // Finishing as saved with the first ZIP's path clears the pending list.
  store.Finish(shown,"saved",results[0].Path); Assert.Empty(store.Pending(0)); Assert.Equal("saved",store.All().Single().State);
 }

 [Fact] public void Installer_export_takes_the_installer_logs_written_since_the_period_began() {
  var logs=Path.Combine(roots.Local,"A.Decompress","Logs"); Log(Path.Combine(logs,"Setup-old.log"),"before\n");
  LogPeriod.Begin(root,roots,DateTime.UtcNow.AddSeconds(-1));
  File.WriteAllText(Path.Combine(logs,"Setup-new.log"),"msiexec ran\n");
  var zip=Path.Combine(dir,"installer.zip"); var result=PeriodArchive.ExportInstaller(root,zip);
  var entries=Entries(zip); Assert.Equal(1,result.Files);
  Assert.Equal("msiexec ran\n",entries["Installatielogs/Setup-new.log"]); Assert.False(entries.ContainsKey("Installatielogs/Setup-old.log"));
  // A second export to an existing path throws IOException, and a root with no period throws
  // InvalidOperationException.
  Assert.Throws<IOException>(()=>PeriodArchive.ExportInstaller(root,zip));
  Assert.Throws<InvalidOperationException>(()=>PeriodArchive.ExportInstaller(Path.Combine(dir,"none"),Path.Combine(dir,"x.zip")));
 }
}
