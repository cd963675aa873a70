/*
 * Records possible crashes of monitored apps as JSON notices in a per-period folder, and marks a
 * notice pending once a matching Windows crash event is found. Observe takes event rows in either
 * order: a verified process exit creates a notice, and a crash event is kept in memory and
 * attached to any open notice it matches. ReviewPending, Pending, Finish and Trim then move
 * notices through the states observing, pending, saved and dismissed, or delete them. Writers
 * serialize on an exclusive lock file, and NoticeLauncher starts a process with /incident-window
 * at most once a minute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class CrashNotice
{
    public string Id, App, StartedUtc, ExitedUtc;
    public int Pid, Session; public int? ExitCode;
    /// <summary>
    /// Recomputed from Proof on each read, so adding evidence or demoting a notice changes it
    /// without any stored flag.
    /// </summary>
    public bool Confirmed { get { return Proof != null && Proof.Any(e => CrashPolicy.Correlates(Pid, StartedUtc, ExitedUtc, e)); } }
    public string State = "observing", Evidence = "", SavedPaths = "";
    public List<CrashEvidence> Proof = new List<CrashEvidence>();
}

public sealed class NoticeStore
{
    readonly LogPeriod period; readonly string dir; readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly List<Dictionary<string,object>> evidence = new List<Dictionary<string,object>>();
    public NoticeStore(LogPeriod p) { period = p; dir = Path.Combine(p.DataRoot, "Uitvalmeldingen"); Directory.CreateDirectory(dir); }

    /// <summary>
    /// Opening the lock file with FileShare.None acts as a cross-process lock, and disposing the
    /// stream releases it. A held file throws IOException, which is retried every 10 ms for 32
    /// attempts in all before the last exception propagates.
    /// </summary>
    FileStream Gate() { for(int i=0;;i++) try { return new FileStream(Path.Combine(dir,"notices.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); } catch(IOException) { if(i>30) throw; Thread.Sleep(10); } }
    /// <summary>
    /// Only ids of exactly 32 lowercase hex characters are accepted, so an id read from a row or
    /// file cannot become a different path.
    /// </summary>
    string FileFor(string id) { if(!System.Text.RegularExpressions.Regex.IsMatch(id??"","^[0-9a-f]{32}$")) throw new InvalidDataException(); return Path.Combine(dir,id+".json"); }
    void Save(CrashNotice n) { LogPeriod.Atomic(FileFor(n.Id), json.Serialize(n)); }

    public List<CrashNotice> All()
    {
        var result = new List<CrashNotice>();
        foreach (var p in Directory.GetFiles(dir,"*.json"))
        try { var n=json.Deserialize<CrashNotice>(File.ReadAllText(p)); if(n!=null && Path.GetFileName(p)==n.Id+".json" && period.Includes(n.ExitedUtc)) result.Add(n); } catch { }
        return result;
    }
    /// <summary>
    /// A crash event matches only when all of these hold: the app is equal ignoring case, and its
    /// ProcessId equals the notice pid (CrashProcessId is used when ProcessId is not positive). Its
    /// time must also be within 120 s of the exit and no more than 1 s before the start. Example:
    /// with an exit at 10:00:00, an event at 10:01:30 is 90 s away and matches, while one at
    /// 10:02:01 is 121 s away and does not.
    /// </summary>
    static bool Match(CrashNotice n, Dictionary<string,object> row)
    {
        int pid=CrashPolicy.ProcessId(CrashPolicy.Get(row,"ProcessId"));
        if(pid<=0) pid=CrashPolicy.ProcessId(CrashPolicy.Get(row,"CrashProcessId"));
        DateTime? utc=CrashPolicy.Time(CrashPolicy.Get(row,"utc")), exited=CrashPolicy.Time(n.ExitedUtc), started=CrashPolicy.Time(n.StartedUtc);
        return n.App.Equals(CrashPolicy.Get(row,"app"),StringComparison.OrdinalIgnoreCase) && n.Pid==pid && utc.HasValue && exited.HasValue && Math.Abs((utc.Value-exited.Value).TotalSeconds)<=120 && (!started.HasValue||utc.Value>=started.Value.AddSeconds(-1));
    }
    /// <summary>
    /// Only event 1000 from Application Error and event 1026 from .NET Runtime count as crash
    /// evidence.
    /// </summary>
    static bool CrashEvent(Dictionary<string,object> row)
    {
        string id=CrashPolicy.Get(row,"eventId"), provider=CrashPolicy.Get(row,"provider");
        return CrashPolicy.Get(row,"kind")=="windows_event" && ((id=="1000"&&provider=="Application Error")||(id=="1026"&&provider==".NET Runtime"));
    }
    public void Observe(Dictionary<string,object> row)
    {
        if(!period.Includes(CrashPolicy.Get(row,"utc"))) return;
        string app=CrashPolicy.Get(row,"app"); if(!SafeEvent.Target(app)) return;
        using (Gate()) {
        // An exit starts a notice only when the row says its owner was verified.
        if(CrashPolicy.Get(row,"kind")=="process_exited" && CrashPolicy.Get(row,"ownerVerified").Equals("True",StringComparison.OrdinalIgnoreCase))
        {
            var n=new CrashNotice{App=app,Pid=CrashPolicy.Number(CrashPolicy.Get(row,"pid")),Session=CrashPolicy.Number(CrashPolicy.Get(row,"session")),
                StartedUtc=CrashPolicy.Get(row,"startedUtc"),ExitedUtc=CrashPolicy.Get(row,"utc")};
            // Returning inside the using block still disposes the lock stream.
            if(n.Pid<=0) return;
            // The id hashes the period, app, session, pid and both times, so a repeated exit row
            // maps to the same file and the next check ignores it.
            n.Id=CrashPolicy.Hash(period.Id+"|"+app+"|"+n.Session+"|"+n.Pid+"|"+n.StartedUtc+"|"+n.ExitedUtc);
            if(File.Exists(FileFor(n.Id))) return;
            int code; if(int.TryParse(CrashPolicy.Get(row,"exitCode"),out code)) n.ExitCode=code;
            // Crash events that arrived before the exit are matched here from the in-memory
            // buffer.
            n.Proof=evidence.Where(e=>Match(n,e)).Select(e=>CrashPolicy.Evidence(e,n.App)).Where(e=>e!=null).ToList();
            if(n.Confirmed) { n.State="pending"; n.Evidence="Bijpassende Windows-crashmelding."; }
            Save(n);
        }
        else if(CrashEvent(row))
        {
            DateTime? at=CrashPolicy.Time(CrashPolicy.Get(row,"utc"));
            // Keeps only buffered events within 5 minutes of this event's time. Rows with
            // unparseable times are dropped, and all rows are dropped when this event's own time
            // is unparseable. The buffer lives only in this instance.
            evidence.RemoveAll(e=>{DateTime? u=CrashPolicy.Time(CrashPolicy.Get(e,"utc"));return !u.HasValue||!at.HasValue||Math.Abs((u.Value-at.Value).TotalMinutes)>5;});
            evidence.Add(row);
            foreach(var n in All().Where(x=>x.State=="observing"||x.State=="pending"))
                if(Match(n,row)) {
                    var proof=CrashPolicy.Evidence(row,n.App);
                    if(proof!=null) {
                    if(n.Proof==null) n.Proof=new List<CrashEvidence>();
                    // A duplicate is recognized by record id, event id and time, so a resent event
                    // is not added twice.
                    if(!n.Proof.Any(e=>e.recordId==proof.recordId && e.eventId==proof.eventId && e.utc==proof.utc)) n.Proof.Add(proof);
                    if(n.Confirmed) { n.State="pending"; n.Evidence="Bijpassende Windows-crashmelding."; }
                    Save(n); }
                }
        }
        }
    }
    public void ReviewPending()
    {
        // Pending notices that no longer confirm go back to observing instead of being offered.
        using (Gate()) foreach(var n in All().Where(n=>n.State=="pending"&&!n.Confirmed)) { n.State="observing"; n.Evidence="Geen bevestigd crashbewijs; alleen lokaal bewaard."; Save(n); }
    }
    /// <summary>
    /// Offers only confirmed pending notices of one session, ordered by the exit time string.
    /// </summary>
    public List<CrashNotice> Pending(int session) { return All().Where(n=>n.State=="pending"&&n.Session==session&&n.Confirmed).OrderBy(n=>n.ExitedUtc).ToList(); }
    public void Finish(IEnumerable<string> ids,string state,string paths)
    {
        // Only the two final states are accepted; any other value throws before the lock is taken.
        if(state!="saved" && state!="dismissed") throw new ArgumentException();
        // Only notices still pending are changed, so repeating a call with the same ids does
        // nothing.
        using (Gate()) { foreach(var n in All().Where(n=>ids.Contains(n.Id)&&n.State=="pending")) { n.State=state; n.SavedPaths=paths; Save(n); } }
    }
    public void Trim(DateTime now)
    {
        // Pending notices are kept however old. A notice whose exit time cannot be parsed gives a
        // null comparison, which is false, so it is kept too.
        using (Gate()) foreach(var n in All().Where(n=>n.State!="pending"&&CrashPolicy.Time(n.ExitedUtc)<now.AddDays(-30))) File.Delete(FileFor(n.Id));
    }
}

public sealed class NoticeLauncher
{
    /// <summary>
    /// gate guards child, nextAllowed and starting between calling threads and the start thread.
    /// </summary>
    readonly object gate=new object(); Process child; DateTime nextAllowed=DateTime.MinValue; bool starting;
    public volatile string Health="OK";
    public void Ensure(string executable)
    {
        // nextAllowed is set before the start, so a failed start is also not retried for one
        // minute; starting blocks overlapping launches.
        lock(gate) { if(starting||(child!=null && !child.HasExited)||DateTime.UtcNow<nextAllowed) return; starting=true; nextAllowed=DateTime.UtcNow.AddMinutes(1); }
        new Thread(()=>{
            // The previous Process handle is disposed when it is replaced. Health is volatile, so
            // other threads read the latest text.
            try { var process=Process.Start(new ProcessStartInfo(executable,"/incident-window"){UseShellExecute=false,WindowStyle=ProcessWindowStyle.Normal}); lock(gate){ if(child!=null)child.Dispose(); child=process; } Health="OK"; }
            catch { Health="Opslagvenster kon niet worden geopend; melding blijft lokaal bewaard."; }
            finally { lock(gate)starting=false; }
        }){IsBackground=true}.Start();
    }
}
