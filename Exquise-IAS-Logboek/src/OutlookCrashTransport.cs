/*
 * Records a measurement period over a fixed set of log locations, and separately delivers crash
 * letters through a running Outlook instance using late-bound COM calls. LogPeriod.Get works under
 * a lock file. It creates a period with a new id and start time, and snapshots every file that
 * LogCatalog yields into a LogCheckpoint. It then writes the same JSON into the period folder and
 * into the current marker, which Read validates later. OutlookCrashTransport.Attempt searches
 * existing mail items by subject so a letter is not sent twice. It persists the letter as
 * "submitting" through the caller's checkpoint callback before calling Send. MonitorPreferences
 * migrates a registry flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
public sealed class OutlookCrashTransport : ICrashTransport
{
    /// <summary>
    /// Called once per Attempt; the object it returns is released in Attempt's finally block.
    /// </summary>
    readonly Func<object> application;
    readonly Func<bool> enabled;
    /// <summary>
    /// GetActiveObject runs inside Attempt's try block, so when no instance is running its
    /// exception is mapped there to an outcome rather than escaping.
    /// </summary>
    public OutlookCrashTransport() : this(() => Marshal.GetActiveObject("Outlook.Application"), () => CrashMailSettings.Enabled) { }
    public OutlookCrashTransport(Func<bool> enabled) : this(() => Marshal.GetActiveObject("Outlook.Application"), enabled) { }
    public OutlookCrashTransport(Func<object> application, Func<bool> enabled) { this.application = application; this.enabled = enabled; }
    /// <summary>
    /// InvokeMember wraps exceptions thrown by the target in TargetInvocationException, which is
    /// why Attempt's catch unwraps them before reading HResult.
    /// </summary>
    static object Get(object o, string name, params object[] args) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, args); }
    static void Set(object o, string name, object value) { o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new[] { value }); }
    static object Call(object o, string name, params object[] args) { return o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args); }
    /// <summary>
    /// Only COM objects are released; plain objects passed in through the three-argument
    /// constructor are ignored.
    /// </summary>
    static void Release(object o) { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
    static bool Bool(object o, string n) { return Convert.ToBoolean(Get(o, n)); }
    /// <summary>
    /// Returns the first item in the given default folder whose subject matches exactly, or null.
    /// Single quotes are doubled for the filter, so "it's" becomes [Subject] = 'it''s'. The folder
    /// and items collection are released here, but the caller owns the returned item.
    /// </summary>
    static object Find(object ns, int folderKind, string subject)
    {
        object folder = null, items = null;
        try {
            folder = Call(ns, "GetDefaultFolder", folderKind);
            items = Get(folder, "Items");
            return Call(items, "Find", "[Subject] = '" + subject.Replace("'", "''") + "'");
        } finally { Release(items); Release(folder); }
    }
    static bool AlreadySubmitted(object mail) { return Bool(mail, "Sent") || Bool(mail, "Submitted"); }
    /// <summary>
    /// Searches for an existing copy before creating or sending anything. Once the letter is
    /// checkpointed as "submitting", any later failure is reported as uncertain rather than
    /// retried.
    /// </summary>
    public MailOutcome Attempt(CrashLetter x, Action checkpoint)
    {
        // Letters that match neither policy leave without touching Outlook at all.
        if (!CrashPolicy.Suspicious(x) && !CrashPolicy.ReconciliationOnly(x)) return new MailOutcome("local_only", "no_matching_crash_evidence");
        object app = null, ns = null, mail = null, sent = null;
        try {
            app = application(); ns = Call(app, "GetNamespace", "MAPI");
            var subject = CrashPolicy.Subject(x); var body = CrashPolicy.Body(x);
            mail = Find(ns, 5, subject);
            // A match in folder 5 counts only when its Sent flag is true. Otherwise it is released
            // and the search goes on, so a half-finished item never ends the attempt.
            if (mail != null) { if (Bool(mail, "Sent")) return new MailOutcome("sent_outlook", null); Release(mail); mail = null; }
            mail = Find(ns, 4, subject);
            if (mail != null) { if (AlreadySubmitted(mail)) return new MailOutcome("accepted_outlook", null); Release(mail); mail = null; }
            mail = Find(ns, 16, subject);
            // Falls back to the item id saved by an earlier attempt. Lookup errors are swallowed,
            // so a vanished item just leads to a new one being created.
            if (mail == null && x.entryId != null) try { mail = Call(ns, "GetItemFromID", x.entryId, x.storeId); } catch { }
            if (mail != null && AlreadySubmitted(mail)) return new MailOutcome(Bool(mail, "Sent") ? "sent_outlook" : "accepted_outlook", null);
            // An earlier attempt reached "submitting" but no copy was found, so this returns
            // uncertain instead of sending a possible duplicate.
            if (new[] { "submitting", "accepted_outlook", "uncertain" }.Contains(x.state)) return new MailOutcome("uncertain", "acceptance_not_found");
            // Reconciliation-only letters stop here: they are checked for an existing copy but
            // never sent.
            if (!CrashPolicy.Suspicious(x)) return new MailOutcome("local_only", "no_matching_crash_evidence");
            if (!enabled()) return new MailOutcome("retry", "disabled");
            // A failure to read the Offline property is ignored and the send goes ahead.
            try { if (Bool(ns, "Offline")) return new MailOutcome("retry", "outlook_offline"); } catch { }
            if (mail == null) mail = Call(app, "CreateItem", 0);
            else {
                object attachments = null;
                // An existing draft is reused only if it has no attachments and its subject and
                // normalized body still match. Any user edit returns draft_changed and leaves the
                // draft alone.
                try { attachments = Get(mail, "Attachments");
                    if (Convert.ToInt32(Get(attachments, "Count")) != 0 || Convert.ToString(Get(mail, "Subject")) != subject || Normalize(Convert.ToString(Get(mail, "Body"))) != Normalize(body)) return new MailOutcome("draft_changed", "own_draft_was_edited");
                } finally { Release(attachments); }
            }
            // Every addressing and content field is overwritten, so a reused draft gets exactly
            // the policy values.
            Set(mail, "To", CrashPolicy.Recipient); Set(mail, "CC", ""); Set(mail, "BCC", ""); Set(mail, "Subject", subject); Set(mail, "BodyFormat", 1); Set(mail, "Body", body);
            Set(mail, "DeleteAfterSubmit", false);
            // Kept in sent rather than a local so the finally block releases it.
            sent = Call(ns, "GetDefaultFolder", 5); Set(mail, "SaveSentMessageFolder", sent);
            Call(mail, "Save");
            // The entry and store ids are stored on the letter so a later attempt can find this
            // item through GetItemFromID.
            x.entryId = Convert.ToString(Get(mail, "EntryID"));
            var parent = Get(mail, "Parent");
            try { x.storeId = Convert.ToString(Get(parent, "StoreID")); } finally { Release(parent); }
            // The checkpoint runs before Send. If the process dies during Send, the saved state is
            // "submitting", and the next attempt answers uncertain instead of sending again.
            x.state = "submitting"; x.submittedUtc = DateTime.UtcNow.ToString("o"); checkpoint();
            // The setting is checked a second time after saving. The state goes back to "retry"
            // and is checkpointed again, so no stale "submitting" blocks later attempts.
            if (!enabled()) { x.state = "retry"; checkpoint(); return new MailOutcome("retry", "disabled"); }
            Call(mail, "Send");
            object check = null;
            // Sending is confirmed by searching the folders again, because Send returning gives no
            // proof of acceptance.
            try { check = Find(ns, 5, subject); if (check != null && Bool(check, "Sent")) return new MailOutcome("sent_outlook", null); } finally { Release(check); }
            check = null;
            try { check = Find(ns, 4, subject); if (check != null && AlreadySubmitted(check)) return new MailOutcome("accepted_outlook", null); } finally { Release(check); }
            // Reading the sent item may fail after Send; that error is ignored and the result
            // falls through to uncertain.
            try { if (AlreadySubmitted(mail)) return new MailOutcome(Bool(mail, "Sent") ? "sent_outlook" : "accepted_outlook", null); } catch { }
            return new MailOutcome("uncertain", "outlook_acceptance_not_confirmed");
        } catch (Exception ex) {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Only the innermost exception's HResult is used to pick the outcome code.
            var code = ex.HResult;
            if (code == unchecked((int)0x80040102) || code == unchecked((int)0x80070005)) return new MailOutcome("permission", "outlook_permission_required");
            return new MailOutcome(x.state == "submitting" ? "uncertain" : "retry", code == unchecked((int)0x800401E3) ? "outlook_not_running" : "outlook_unavailable");
        } finally { Release(sent); Release(mail); Release(ns); Release(app); }
    }
    /// <summary>
    /// Null becomes empty, CRLF becomes LF and trailing whitespace is trimmed, so "a\r\nb\r\n" and
    /// "a\nb" compare equal.
    /// </summary>
    static string Normalize(string s) { return (s ?? "").Replace("\r\n", "\n").TrimEnd(); }
}
public sealed class LogRoots
{
    public string Local, Roaming, Shared;
    public static LogRoots Current()
    {
        // Stored inside each period, so later scans of that period use the same three base folders
        // even if the environment changes.
        return new LogRoots { Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) };
    }
}
public sealed class LogSource { public string Kind, Label, Root, Filter; public bool Recurse; }
/// <summary>
/// A snapshot of one log file, taken when a period begins.
/// </summary>
public sealed class LogCheckpoint
{
    public long Length;
    /// <summary>
    /// At most 4096. PrefixHash is the uppercase hex SHA-256 of those leading bytes.
    /// </summary>
    public int PrefixLength;
    public string PrefixHash;
    public string CreatedUtc;
    public bool EndsWithNewline;
    /// <summary>
    /// 2 when the file starts with the bytes FF FE or FE FF, otherwise 1. It sets how many trailing
    /// bytes are inspected for EndsWithNewline.
    /// </summary>
    public int Unit = 1;
}
public sealed class LogPeriod
{
    public string Id, StartedUtc;
    /// <summary>
    /// Cleared when any file could not be read, the 10000-entry cap was hit, or enumeration threw.
    /// </summary>
    public bool SnapshotComplete = true;
    public LogRoots Roots;
    public string BaseRoot, DataRoot;
    /// <summary>
    /// Keyed by Key(path). A null value marks a file that was listed but could not be checkpointed.
    /// </summary>
    public Dictionary<string, LogCheckpoint> Files = new Dictionary<string, LogCheckpoint>();
    /// <summary>
    /// Parses on every access. Read rejects markers whose StartedUtc does not parse, so loaded
    /// periods do not throw here.
    /// </summary>
    public DateTime Start {
        get { return DateTime.Parse(StartedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(); }
    }
    public static string DefaultRoot
    {
        get
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenbeTo", "Exquise-IAS-Logboek");
        }
    }
    static System.Web.Script.Serialization.JavaScriptSerializer Serializer()
    {
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }
    /// <summary>
    /// Full path in invariant upper case, so differently cased spellings of one file share an
    /// entry.
    /// </summary>
    public static string Key(string path) { return System.IO.Path.GetFullPath(path).ToUpperInvariant(); }
    /// <summary>
    /// Walks from the path up to the drive root and fails if any existing ancestor is a reparse
    /// point. Components that do not exist yet are skipped, so a folder still to be created passes.
    /// </summary>
    public static bool SafeDirectory(string path)
    {
        for (var d = new System.IO.DirectoryInfo(System.IO.Path.GetFullPath(path)); d != null; d = d.Parent)
            if (d.Exists && (d.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }
    /// <summary>
    /// The temporary file sits in the target's own directory so Replace or Move stays on one
    /// volume. It is written as UTF-8 without a BOM. If any step throws, the leftover temporary
    /// file is deleted.
    /// </summary>
    public static void Atomic(string path, string text)
    {
        var temporary = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
        try { System.IO.File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
            if (System.IO.File.Exists(path)) System.IO.File.Replace(temporary, path, null); else System.IO.File.Move(temporary, path);
        } finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }
    /// <summary>
    /// Returns null when no marker exists. It throws if the folder or marker is redirected, or if
    /// the id is not 32 lowercase hex digits, the start time does not parse, or Files or Roots is
    /// missing.
    /// </summary>
    public static LogPeriod Read(string root)
    {
        var marker = System.IO.Path.Combine(root, "current-measurement.json");
        if (!System.IO.File.Exists(marker)) return null;
        if (!SafeDirectory(root) || (System.IO.File.GetAttributes(marker) & System.IO.FileAttributes.ReparsePoint) != 0)
            throw new System.IO.IOException("De meetmap verwijst naar een andere locatie.");
        var loaded = Serializer().Deserialize<LogPeriod>(System.IO.File.ReadAllText(marker));
        DateTime parsed;
        if (loaded == null || !System.Text.RegularExpressions.Regex.IsMatch(loaded.Id ?? "", "^[0-9a-f]{32}$") || !DateTime.TryParse(loaded.StartedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsed) || loaded.Files == null || loaded.Roots == null)
            throw new System.IO.InvalidDataException("Het beginpunt van de meting is niet leesbaar. Start via het logboekvenster bewust een nieuwe meetperiode.");
        // BaseRoot and DataRoot are rebuilt from the given root, so any serialized values for them
        // are discarded.
        loaded.BaseRoot = System.IO.Path.GetFullPath(root); loaded.DataRoot = System.IO.Path.Combine(loaded.BaseRoot, "Metingen", loaded.Id);
        if (!SafeDirectory(loaded.DataRoot)) throw new System.IO.IOException("Ongeldige meetmap.");
        return loaded;
    }
    /// <summary>
    /// Reuses the current period if one exists; Begin always starts a new one.
    /// </summary>
    public static LogPeriod Ensure(string root)
    {
        return Get(root, false, LogRoots.Current(), DateTime.UtcNow);
    }
    public static bool IsCurrent(string root, string id)
    {
        var current = Read(root); return current != null && current.Id == id;
    }
    public static LogPeriod Begin(string root, LogRoots roots, DateTime now)
    {
        return Get(root, true, roots, now);
    }
    /// <summary>
    /// The lock file is opened with FileShare.None so only one caller at a time reads or creates a
    /// period. Each failed open sleeps 100 ms. After 51 tries, about five seconds, the IOException
    /// is rethrown.
    /// </summary>
    static LogPeriod Get(string root, bool fresh, LogRoots roots, DateTime now)
    {
        root = System.IO.Path.GetFullPath(root); if (!SafeDirectory(root)) throw new System.IO.IOException("Ongeldige logboekmap.");
        System.IO.Directory.CreateDirectory(root);
        System.IO.FileStream guard = null; var attempt = 0;
        while (guard == null) { try { guard = new System.IO.FileStream(System.IO.Path.Combine(root, "measurement.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None); }
            catch (System.IO.IOException) { if (attempt >= 50) throw; System.Threading.Thread.Sleep(100); } attempt++; }
        using (guard) {
            // The current period is re-read under the lock, so two concurrent Ensure calls return
            // the same period instead of creating two.
            if (!fresh) { var current = Read(root); if (current != null) return current; }
            var created = new LogPeriod { Id = Guid.NewGuid().ToString("N"), StartedUtc = now.ToUniversalTime().ToString("o"), Roots = roots, BaseRoot = root };
            created.DataRoot = System.IO.Path.Combine(root, "Metingen", created.Id);
            System.IO.Directory.CreateDirectory(created.DataRoot);
            // A file listed by more than one source keeps its first entry. After 10000 entries,
            // break only leaves the inner loop, but each later source breaks again on its first
            // file. Any enumeration exception, such as the 50000-file limit, just marks the
            // snapshot incomplete.
            try { foreach (var source in LogCatalog.Sources(roots)) foreach (var file in LogCatalog.Files(source)) { var key = Key(file.FullName); if (created.Files.ContainsKey(key)) continue; if (created.Files.Count >= 10000) { created.SnapshotComplete = false; break; } try { created.Files[key] = Checkpoint(file.FullName); } catch { created.Files[key] = null; created.SnapshotComplete = false; } } }
            catch { created.SnapshotComplete = false; }
            var text = Serializer().Serialize(created);
            // The period's own copy is written before the marker that makes it current, and both
            // get identical text.
            Atomic(System.IO.Path.Combine(created.DataRoot, "beginpunt.json"), text);
            Atomic(System.IO.Path.Combine(root, "current-measurement.json"), text);
            return created;
        }
    }
    public static string Hash(byte[] bytes)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }
    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked. It throws EndOfStreamException
    /// if the stream ends first, and a count of 0 returns an empty array.
    /// </summary>
    public static byte[] ReadPrefix(System.IO.Stream stream, int count)
    {
        var buffer = new byte[count]; var total = 0;
        while (total < count) { var read = stream.Read(buffer, total, count - total); if (read == 0) throw new System.IO.EndOfStreamException(); total += read; }
        return buffer;
    }
    public static LogCheckpoint Checkpoint(string path)
    {
        if (!SafeDirectory(System.IO.Path.GetDirectoryName(path)) || (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException();
        // Shared read, write and delete access lets the snapshot open log files that other
        // processes are still writing.
        using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete)) {
            var length = stream.Length; var prefixLength = (int)Math.Min(4096L, length); var prefix = ReadPrefix(stream, prefixLength);
            var unit = prefix.Length >= 2 && ((prefix[0] == 0xff && prefix[1] == 0xfe) || (prefix[0] == 0xfe && prefix[1] == 0xff)) ? 2 : 1;
            // Reads the last unit bytes. For length 10 and unit 2 it reads bytes 8 and 9, and the
            // file counts as ending with a newline if either is 10 or 13. An empty file counts as
            // ending with one.
            var ending = length == 0L; if (length > 0) { stream.Position = Math.Max(0L, length - unit); var tail = ReadPrefix(stream, (int)Math.Min(length, unit)); ending = tail.Contains((byte)10) || tail.Contains((byte)13); }
            return new LogCheckpoint { Length = length, PrefixLength = prefixLength, PrefixHash = Hash(prefix), CreatedUtc = System.IO.File.GetCreationTimeUtc(path).ToString("o"), EndsWithNewline = ending, Unit = unit };
        }
    }
    /// <summary>
    /// False when the timestamp does not parse; otherwise true for times at or after Start,
    /// compared in UTC.
    /// </summary>
    public bool Includes(string utc)
    {
        DateTime time; return DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out time) && time.ToUniversalTime() >= Start;
    }
}
public static class LogCatalog
{
    /// <summary>
    /// The roaming repair-tool folder is listed twice under two kinds, so its files are enumerated
    /// twice and Get keeps only the first key.
    /// </summary>
    public static List<LogSource> Sources(LogRoots roots)
    {
        var result = new List<LogSource>();
        result.Add(new LogSource { Kind = "ClickOnce", Label = "app-logs", Root = System.IO.Path.Combine(roots.Local, "Apps", "2.0"), Filter = "FEExquise*.log", Recurse = true });
        result.Add(new LogSource { Kind = "ClickOnce", Label = "ias", Root = System.IO.Path.Combine(roots.Local, "Apps", "2.0"), Filter = "ias.log", Recurse = true });
        foreach (var kind in new[] { "ClickOnce", "MSIX" }) result.Add(new LogSource { Kind = kind, Label = "RepairTool-Roaming", Root = System.IO.Path.Combine(roots.Roaming, "Exquise", "Exquise RepairTool", "Logs"), Filter = "*", Recurse = true });
        var packages = System.IO.Path.Combine(roots.Local, "Packages");
        if (System.IO.Directory.Exists(packages) && LogPeriod.SafeDirectory(packages))
            foreach (var package in System.IO.Directory.GetDirectories(packages)) { var name = System.IO.Path.GetFileName(package);
                // Only package directories whose name matches this pattern and is not redirected
                // add their two log folders.
                if (System.Text.RegularExpressions.Regex.IsMatch(name, "^Vertimart\\.Exquise(?:\\.Main\\.Test)?_[A-Za-z0-9]+$") && LogPeriod.SafeDirectory(package)) { result.Add(new LogSource { Kind = "MSIX", Label = name + "/app-logs", Root = System.IO.Path.Combine(package, "LocalCache", "Local", "Vertimart", "Exquise", "logs"), Filter = "*", Recurse = true });
                    result.Add(new LogSource { Kind = "MSIX", Label = name + "/repairtool", Root = System.IO.Path.Combine(package, "LocalCache", "Roaming", "Exquise", "Exquise RepairTool", "Logs"), Filter = "*", Recurse = true }); } }
        result.Add(new LogSource { Kind = "MSIX", Label = "ias", Root = System.IO.Path.Combine(roots.Shared, "Vertimart", "IAS"), Filter = "ias.log" });
        result.Add(new LogSource { Kind = "Installer", Label = "Installatielogs", Root = System.IO.Path.Combine(roots.Local, "A.Decompress", "Logs"), Filter = "*.log" });
        return result;
    }
    /// <summary>
    /// Walks breadth-first and lazily, so its exceptions surface in the caller's loop. Matching
    /// files that are reparse points are skipped, and subfolders are queued only when SafeDirectory
    /// accepts them.
    /// </summary>
    public static IEnumerable<System.IO.FileInfo> Files(LogSource source)
    {
        if (!System.IO.Directory.Exists(source.Root) || !LogPeriod.SafeDirectory(source.Root)) yield break;
        var folders = new Queue<string>(); folders.Enqueue(source.Root); var scanned = 0;
        while (folders.Count > 0) { var folder = folders.Dequeue();
            // The count covers matching files across the whole source. The 50001st throws, which
            // makes Get mark the snapshot incomplete.
            foreach (var file in System.IO.Directory.GetFiles(folder, source.Filter)) { if (++scanned > 50000) throw new System.IO.IOException("Te veel logbestanden om het beginpunt volledig vast te leggen."); var info = new System.IO.FileInfo(file); if ((info.Attributes & System.IO.FileAttributes.ReparsePoint) == 0) yield return info; }
            if (source.Recurse) foreach (var child in System.IO.Directory.GetDirectories(folder)) if (LogPeriod.SafeDirectory(child)) folders.Enqueue(child);
        }
    }
}
public static class MonitorPreferences
{
    public const string Key = "Software\\RenbeTo\\ExquiseIasLogboek";
    /// <summary>
    /// The old flag is copied into the V2 value only once, when V2 is missing, together with a UTC
    /// timestamp. Only the string "1" counts as enabled, and a missing value defaults to "0". The
    /// old flag is then forced to "0" on every call.
    /// </summary>
    public static void Migrate(bool fresh)
    {
        using (var s = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key)) { var old = Convert.ToString(s.GetValue("AutoMailEnabled", "0")) == "1";
            if (s.GetValue("AutoMailEnabledV2") == null) { s.SetValue("AutoMailEnabledV2", old ? "1" : "0"); s.SetValue("AutoMailSinceV2", DateTime.UtcNow.ToString("o")); }
            s.SetValue("AutoMailEnabled", "0"); if (fresh) s.SetValue("Disabled", "0"); }
    }
}
public sealed class PeriodArchiveResult { public string Path; public int Files, Skipped; public long Bytes; }
