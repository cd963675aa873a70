/*
 * Turns process-exit and Windows event-log rows into locally stored crash reports and mails only
 * those backed by a matching crash event. CrashPolicy validates each row into a CrashLetter (one
 * process exit) or a CrashEvidence (one event). It pairs them when the process id matches and the
 * times fall within two minutes. CrashMailbox keeps each letter as one JSON file, serialised under
 * a shared lock file, and moves letters through string states. Pump sends at most one new letter
 * per call through an ICrashTransport, with hourly limits and back-off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

public static class ProcessOwner {
    [DllImport("kernel32.dll", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("advapi32.dll", SetLastError=true)] static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Returns true only when the process's token user equals the calling user. Failing to open the
    /// process or its token, or any exception, yields false. The finally block closes whichever
    /// handles were opened.
    /// </summary>
    public static bool IsCurrent(int pid) {
        var process = IntPtr.Zero; var token = IntPtr.Zero;
        try {
            process = OpenProcess(0x1000, false, pid);
            if (process == IntPtr.Zero || !OpenProcessToken(process, 8, out token)) return false;
            using (var owner = new WindowsIdentity(token))
            using (var current = WindowsIdentity.GetCurrent()) return owner.User == current.User;
        } catch { return false; } finally {
            if (token != IntPtr.Zero) CloseHandle(token);
            if (process != IntPtr.Zero) CloseHandle(process);
        }
    }
}

public sealed class CrashEvidence {
 public int eventId, pid; public string utc, recordId, module, moduleVersion, exceptionCode, appVersion;
}

public sealed class CrashLetter {
 /// <summary>
 /// Public fields are what the JSON serializer reads and writes, so renaming one breaks existing
 /// queue files. A new letter starts in "observing".
 /// </summary>
 public string id, computer, startedUtc, exitedUtc, version, channel, state="observing";
 public int pid, session; public int? exitCode; public string nextAttemptUtc, submittedUtc, acceptedUtc, sentUtc, entryId, storeId, errorCode;
 public int attempts;
 public List<CrashEvidence> evidence = new List<CrashEvidence>();
}

public static class CrashMailSettings {
 const string Key=@"Software\RenbeTo\ExquiseIasLogboek";
 /// <summary>
 /// Only the exact string "1" counts as enabled; a missing key or value reads as disabled.
 /// </summary>
 public static bool Enabled { get { using (var k=Registry.CurrentUser.OpenSubKey(Key)) return k!=null && Convert.ToString(k.GetValue("AutoMailEnabledV2","0"))=="1"; } }
 /// <summary>
 /// A missing or unparseable value gives DateTime.MaxValue, so no exit time can be later than it.
 /// </summary>
 public static DateTime Since { get { using (var k=Registry.CurrentUser.OpenSubKey(Key)) return CrashPolicy.Time(k==null?null:Convert.ToString(k.GetValue("AutoMailSinceV2",""))) ?? DateTime.MaxValue; } }
 public static void Set(bool value) {
  using (var k=Registry.CurrentUser.CreateSubKey(Key)) {
   // The start time is written only the first time sending is enabled. Disabling does not clear
   // it, so re-enabling keeps the original moment.
   if (value && k.GetValue("AutoMailSinceV2")==null) k.SetValue("AutoMailSinceV2",DateTime.UtcNow.ToString("o"));
   // The value without the suffix is forced to "0" on every call, whichever way the setting goes.
   k.SetValue("AutoMailEnabledV2",value?"1":"0"); k.SetValue("AutoMailEnabled","0");
  }
 }
}

public static class CrashPolicy {
 public const string Recipient="info@crashreports.example";
 public static DateTime? Time(string s) { DateTime d;
  // Parsed values are converted to UTC. Text that fails to parse gives null, and callers treat
  // null as unknown.
  return DateTime.TryParse(s,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out d)?d.ToUniversalTime():(DateTime?)null; }
 public static string Get(Dictionary<string,object> r,string k) { return r.ContainsKey(k)?Convert.ToString(r[k],CultureInfo.InvariantCulture):""; }
 /// <summary>
 /// A value that does not match comes back as the placeholder "onbekend", so only pattern-checked
 /// text reaches reports. Null is tested as empty text.
 /// </summary>
 public static string Match(string value,string pattern) { return Regex.IsMatch(value??"",pattern)?value:"onbekend"; }
 /// <summary>
 /// Accepts two to five dot-separated groups of one to six digits: "1.2.3" passes, "1" does not.
 /// </summary>
 public static string Version(string v) { return Match(v,@"^\d{1,6}(\.\d{1,6}){1,4}$"); }
 public static int Number(string s) { int n; return int.TryParse(s,NumberStyles.Integer,CultureInfo.InvariantCulture,out n)?n:0; }
 public static int ProcessId(string s) {
  // A "0x" prefix is read as hex, so "0x1A" gives 26. Anything unparseable gives 0, which callers
  // reject as a pid.
  if(s!=null && s.StartsWith("0x",StringComparison.OrdinalIgnoreCase)) { int n; return int.TryParse(s.Substring(2),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out n)?n:0; }
  return Number(s);
 }
 /// <summary>
 /// Keeps the first 32 lowercase hex characters of the SHA-256 digest, which is exactly the form
 /// PathFor and LoadAll accept as an id.
 /// </summary>
 public static string Hash(string text) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant().Substring(0,32); }
 /// <summary>
 /// A row becomes a letter only if it is a process exit of the monitored executable and its owner
 /// has been verified. It also needs a parseable exit time and a positive pid.
 /// </summary>
 public static CrashLetter Exit(Dictionary<string,object> r) { if(Get(r,"kind")!="process_exited" || !Get(r,"app").Equals("Exquise.exe",StringComparison.OrdinalIgnoreCase) || !Get(r,"ownerVerified").Equals("True",StringComparison.OrdinalIgnoreCase)) return null;
  var at=Time(Get(r,"utc")); var start=Time(Get(r,"startedUtc")); int pid=Number(Get(r,"pid")); if(at==null||pid<=0) return null;
  // The letter starts as "local_only" and first becomes due two minutes after the exit.
  var x=new CrashLetter{state="local_only",computer=Match(Environment.MachineName,@"^[a-zA-Z0-9_-]{1,63}$"),pid=pid,session=Number(Get(r,"session")),startedUtc=start==null?"onbekend":start.Value.ToString("o"),exitedUtc=at.Value.ToString("o"),version=Version(Get(r,"version")),channel="onbekend",nextAttemptUtc=at.Value.AddMinutes(2).ToString("o")};
  // Any channel outside this fixed list stays "onbekend".
  var k=Get(r,"channel"); if(new[]{"Gewone Exquise MSIX","Main.Test","ClickOnce / oude installatie"}.Contains(k)) x.channel=k;
  int code;
  if(int.TryParse(Get(r,"exitCode"),NumberStyles.Integer,CultureInfo.InvariantCulture,out code)) x.exitCode=code;
  // The id comes from fields of the exit itself, so the same exit row reported twice maps to the
  // same file.
  x.id=Hash(x.computer+"|"+x.session+"|"+x.pid+"|"+x.startedUtc+"|"+x.exitedUtc);
  return x;
 }
 public static CrashEvidence Evidence(Dictionary<string,object> r,string target="Exquise.exe") {
  if(!SafeEvent.Target(target) || Get(r,"kind")!="windows_event" || !Get(r,"app").Equals(target,StringComparison.OrdinalIgnoreCase)) return null;
  int id=Number(Get(r,"eventId")); string provider=Get(r,"provider");
  // Only event 1000 from "Application Error" or 1026 from ".NET Runtime" counts as evidence.
  if(!((id==1000 && provider=="Application Error") || (id==1026 && provider==".NET Runtime"))) return null;
  // Falls back to CrashProcessId when ProcessId is missing or not positive; both may be hex.
  int pid=ProcessId(Get(r,"ProcessId")); if(pid<=0) pid=ProcessId(Get(r,"CrashProcessId")); var at=Time(Get(r,"utc"));
  if(pid<=0||at==null) return null;
  return new CrashEvidence{eventId=id,pid=pid,utc=at.Value.ToString("o"),
   recordId=Match(Get(r,"recordId"),@"^\d{1,20}$"),module=Match(Get(r,"ModuleName"),@"^[a-zA-Z0-9_.-]{1,100}\.(dll|exe)$"),
   moduleVersion=Version(Get(r,"ModuleVersion")),appVersion=Version(Get(r,"AppVersion")),exceptionCode=Match(Get(r,"ExceptionCode"),@"^(0x)?[0-9a-fA-F]{6,16}$")};
 }
 public static bool Correlates(int pid, string startedUtc, string exitedUtc, CrashEvidence e) {
  if(e==null || (e.eventId!=1000 && e.eventId!=1026)) return false; if(pid<=0) return false;
  var exitTime=Time(exitedUtc); var start=Time(startedUtc); var crash=Time(e.utc);
  // Example: exit at 10:00:00 matches a crash at 09:58:30 (90 s) but not one at 09:57:59 (121 s).
  // When the start time is known, a crash more than one second before it is rejected.
  return pid==e.pid && exitTime!=null && crash!=null && Math.Abs((exitTime.Value-crash.Value).TotalSeconds)<=120 && (start==null || crash.Value>=start.Value.AddSeconds(-1));
 }
 public static bool Correlates(CrashLetter x, CrashEvidence e) { return Correlates(x.pid,x.startedUtc,x.exitedUtc,e); }
 public static bool Suspicious(CrashLetter x) { return x.evidence!=null && x.evidence.Any(e=>Correlates(x,e)); }
 /// <summary>
 /// Letters in these states may already be with the mail client, so Pump keeps processing them
 /// regardless of evidence or the hourly limit.
 /// </summary>
 public static bool ReconciliationOnly(CrashLetter x) { return new[]{"submitting","accepted_outlook","uncertain"}.Contains(x.state); }
 public static string Subject(CrashLetter x) { return "Exquise-uitval [ADExq:"+x.id+"]"; }
 public static string Body(CrashLetter x) {
  var b=new StringBuilder("RENBETO - AUTOMATISCH TECHNISCH EXQUISE-RAPPORT\r\n\r\n");
  b.AppendLine("Rapportnummer: "+x.id); b.AppendLine("Werkstation: "+x.computer); b.AppendLine("Programma: Exquise.exe");
  b.AppendLine("Versie: "+x.version); b.AppendLine("Kanaal: "+x.channel); b.AppendLine("Procesnummer: "+x.pid);
  b.AppendLine("Windows-sessie: "+x.session); b.AppendLine("Gestart (UTC): "+x.startedUtc);
  // A code of -1 is shown as "-1 / 0xFFFFFFFF", because the cast reinterprets the bits as
  // unsigned.
  b.AppendLine("Afgesloten (UTC): "+x.exitedUtc); b.AppendLine("Afsluitcode: "+(x.exitCode.HasValue?x.exitCode.Value+" / 0x"+((uint)x.exitCode.Value).ToString("X8"):"onbekend"));
  b.AppendLine(Suspicious(x)?"Bevinding: bijpassende Windows-crashmelding voor hetzelfde proces, rond het afsluitmoment.":"Bevinding: geen bijpassende Windows-crashmelding; afsluitcode alleen geeft geen bewijs van uitval. Dit is geen nieuwe automatische uitvalmelding.");
  // At most eight events are listed, whatever the letter holds.
  foreach(var e in x.evidence.Take(8)){ b.AppendLine();
   b.AppendLine("Windows-gebeurtenis: "+e.eventId+"; record "+e.recordId+"; UTC "+e.utc);
   b.AppendLine("Module: "+e.module+"; versie "+e.moduleVersion);
   b.AppendLine("Uitzonderingscode: "+e.exceptionCode);
  }
  b.AppendLine(); b.AppendLine("Een afwijkende afsluitcode of foutmodule bewijst niet de grondoorzaak. Gewoon afsluiten zonder foutbewijs leidt niet tot automatische mail.");
  b.AppendLine("Dit rapport bevat alleen geselecteerde technische gegevens. Geen patiëntinhoud, venstertitels, bestandslocaties, schermbeelden, geheugendumps of volledige foutteksten.");
  b.AppendLine("Automatisch opgesteld door het bestaande Exquise/IAS-logboek "+MonitorApp.Version+". IAS-meldingen worden uitsluitend lokaal geregistreerd.");
  return b.ToString();
 }
}

public sealed class MailOutcome { public string state, error; public MailOutcome(string state,string error=null) { this.state=state; this.error=error; } }

public interface ICrashTransport { MailOutcome Attempt(CrashLetter letter,Action checkpoint); }

public sealed class CrashMailbox {
 public readonly string Dir; public int UnreadableCount;
 readonly System.Web.Script.Serialization.JavaScriptSerializer json=new System.Web.Script.Serialization.JavaScriptSerializer();
 readonly List<CrashEvidence> recent=new List<CrashEvidence>();
 public CrashMailbox(string root) { Dir=Path.Combine(root,"Mailwachtrij"); Directory.CreateDirectory(Dir); }
 /// <summary>
 /// Up to 21 attempts about 10 ms apart; after that the IOException propagates to the caller.
 /// </summary>
 FileStream Lock() { int tries=0; while(true) { try { return new FileStream(Path.Combine(Dir,"queue.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
  catch(IOException) { if(tries++>=20) throw; System.Threading.Thread.Sleep(10); } }
 }
 /// <summary>
 /// The strict id pattern keeps file names inside Dir.
 /// </summary>
 string PathFor(string id) { if(!Regex.IsMatch(id??"",@"^[0-9a-f]{32}$")) throw new InvalidDataException("Invalid report id"); return Path.Combine(Dir,id+".json"); }
 public List<CrashLetter> LoadAll() { var r=new List<CrashLetter>(); UnreadableCount=0; foreach(var p in Directory.GetFiles(Dir,"*.json")){
  // A file is rejected when it lacks evidence or a valid exit time, or when its name differs from
  // its id. Each rejection is counted rather than thrown.
  try { var x=json.Deserialize<CrashLetter>(File.ReadAllText(p)); if(x==null||x.evidence==null||Path.GetFileName(p)!=x.id+".json"||!Regex.IsMatch(x.id??"",@"^[0-9a-f]{32}$")||CrashPolicy.Time(x.exitedUtc)==null) throw new InvalidDataException(); r.Add(x);} catch { UnreadableCount++; }
 } return r; }
 public void Save(CrashLetter x) {
  var target=PathFor(x.id);
  // Writing to a uniquely named temp file and then swapping it in means a reader never sees a
  // half-written letter.
  var staged=target+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(staged,json.Serialize(x),new UTF8Encoding(false));
  if(File.Exists(target)) File.Replace(staged,target,null); else File.Move(staged,target);
 }
 public void Observe(Dictionary<string,object> row) {
  // A row cannot be both kinds, since each parser requires a different "kind" value.
  var x=CrashPolicy.Exit(row); var e=CrashPolicy.Evidence(row); if(x==null && e==null) return;
  using(Lock()){
   // An exit already on disk is ignored. A new one picks up matching events seen earlier by this
   // instance and becomes "pending" when any of them correlates.
   if(x!=null){ if(File.Exists(PathFor(x.id))) return; x.evidence=recent.Where(v=>CrashPolicy.Correlates(x,v)).ToList(); if(CrashPolicy.Suspicious(x)) x.state="pending"; Save(x); }
   // Events more than five minutes from the new one, in either direction, are dropped from the
   // in-memory window.
   if(e!=null){ recent.RemoveAll(v=>Math.Abs((CrashPolicy.Time(v.utc).Value-CrashPolicy.Time(e.utc).Value).TotalMinutes)>5); recent.Add(e);
    // The same event is added to a letter at most once, keyed by record and event id. Adding it
    // promotes a "local_only" letter to "pending".
    foreach(var y in LoadAll().Where(v=>new[]{"observing","pending","retry","local_only"}.Contains(v.state))) if(CrashPolicy.Correlates(y,e) && !y.evidence.Any(v=>v.recordId==e.recordId&&v.eventId==e.eventId)) { y.evidence.Add(e); if(y.state=="local_only") y.state="pending"; Save(y); }
   }
  }
 }
 /// <summary>
 /// Letters that lack matching evidence and are neither sent nor being reconciled are parked as
 /// "local_only" with a reason code.
 /// </summary>
 public void ReviewUnsent() { using(Lock()) foreach(var x in LoadAll()) if(!CrashPolicy.Suspicious(x) && !CrashPolicy.ReconciliationOnly(x) && x.state!="sent_outlook" && x.state!="local_only") { x.state="local_only"; x.errorCode="no_matching_crash_evidence"; Save(x); } }
 public void Pump(ICrashTransport transport,DateTime now,Func<bool> enabled) {
  // The worker lock is tried once; if another worker holds it, this call simply returns.
  FileStream owner; try { owner=new FileStream(Path.Combine(Dir,"worker.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); } catch(IOException) { return; }
  using(owner){ if(!enabled()) return; ReviewUnsent(); List<CrashLetter> queue; using(Lock()) queue=LoadAll();
   // Letters submitted or accepted within the last hour count toward the limit of six per hour.
   int sent=queue.Count(v=>(CrashPolicy.Time(v.submittedUtc) ?? CrashPolicy.Time(v.acceptedUtc) ?? DateTime.MinValue)>now.AddHours(-1));
   // Exit times in round-trip UTC text sort chronologically, so the oldest exit goes first.
   foreach(var x in queue.OrderBy(v=>v.exitedUtc)) { if(!enabled()) return;
    // A null next-attempt time makes the comparison false, so such a letter counts as due.
    if(new[]{"sent_outlook","local_only","permission","draft_changed"}.Contains(x.state) || (CrashPolicy.Time(x.nextAttemptUtc)>now)) continue;
    bool recon=CrashPolicy.ReconciliationOnly(x);
    if(!recon && !CrashPolicy.Suspicious(x)) { using(Lock()) { x.state="local_only"; Save(x); } continue; }
    if(!recon && sent>=6) continue;
    // Attempts and the next time are saved before sending. A crash during the attempt then still
    // leaves the letter deferred by five minutes.
    using(Lock()) { x.attempts++; x.nextAttemptUtc=now.AddMinutes(5).ToString("o"); Save(x); }
    MailOutcome r;
    // The checkpoint lets the transport save the letter under the lock partway through an attempt.
    try { r=transport.Attempt(x,delegate { using(Lock()) Save(x); }); }
    catch { r=new MailOutcome(x.state=="submitting"?"uncertain":"retry","transport_error"); }
    // Back-off is five minutes per attempt, capped at 60: 1 attempt waits 5, 3 wait 15, 12 or more
    // wait 60.
    using(Lock()) { x.state=r.state; x.errorCode=r.error; if(new[]{"accepted_outlook","sent_outlook"}.Contains(x.state) && x.acceptedUtc==null) { x.acceptedUtc=now.ToString("o"); sent++; } if(x.state=="sent_outlook") x.sentUtc=now.ToString("o"); x.nextAttemptUtc=now.AddMinutes(Math.Min(60,5*Math.Max(1,x.attempts))).ToString("o"); Save(x);
      File.WriteAllText(Path.Combine(Dir,x.id+".txt"),CrashPolicy.Body(x),new UTF8Encoding(false)); }
    // Only one new letter is tried per call; reconciliation letters do not end the loop.
    if(!recon) break;
   }
  }
 }
 /// <summary>
 /// Files that failed to load count toward the attention total.
 /// </summary>
 public object Summary() { using(Lock()) { var q=LoadAll(); return new {enabled=CrashMailSettings.Enabled,recipient=CrashPolicy.Recipient,queued=q.Count(x=>new[]{"observing","pending","retry"}.Contains(x.state)),accepted=q.Count(x=>x.state=="accepted_outlook"),sent=q.Count(x=>x.state=="sent_outlook"),attention=UnreadableCount+q.Count(x=>new[]{"permission","uncertain","submitting","draft_changed"}.Contains(x.state))}; } }
 /// <summary>
 /// Letters blocked on permission become due at once.
 /// </summary>
 public void RetryPermission() { using(Lock()) foreach(var x in LoadAll().Where(v=>v.state=="permission")) { x.state="retry"; x.nextAttemptUtc=DateTime.UtcNow.ToString("o"); Save(x); } }
 /// <summary>
 /// Sent or local-only letters whose exit is over 30 days old are deleted along with their text
 /// report.
 /// </summary>
 public void TrimCompleted(DateTime now) { using(Lock()) foreach(var x in LoadAll().Where(v=>new[]{"sent_outlook","local_only"}.Contains(v.state) && (CrashPolicy.Time(v.exitedUtc) ?? DateTime.MaxValue)<now.AddDays(-30))) { File.Delete(PathFor(x.id)); var t=Path.Combine(Dir,x.id+".txt"); if(File.Exists(t)) File.Delete(t); } }
}
