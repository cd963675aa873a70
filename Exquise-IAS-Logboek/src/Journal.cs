/*
 * Appends event rows as JSON lines to per-session daily files under Dir and prunes those files.
 * Write stamps each row, drops rows whose "utc" is unreadable or earlier than the optional start
 * time, and moves to the next numbered file once the current one reaches 2 MiB. Write and Trim
 * both lock Gate, so a row is never appended while files are being deleted. Observer receives a
 * copy of each stored row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

public sealed class Journal
{
    public readonly string Dir;
    readonly string prefix;
    readonly DateTime minimumUtc;
    public readonly object Gate = new object();
    public Action<Dictionary<string, object>> Observer;
    public Journal(string dir, string session, DateTime? since = null)
    { Dir = dir; prefix = "events-" + session + "-"; minimumUtc = since ?? DateTime.MinValue; Directory.CreateDirectory(dir); }
    public void Write(Dictionary<string, object> row)
    { lock (Gate)
        {
            if (!row.ContainsKey("utc")) row["utc"] = DateTime.UtcNow.ToString("o");
            // A row whose "utc" cannot be parsed, or falls before minimumUtc, is dropped silently
            // and the observer is not called.
            DateTime observed; if (!DateTime.TryParse(Convert.ToString(row["utc"]), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out observed) ||
                observed.ToUniversalTime() < minimumUtc) return;
            row["local"] = observed.ToLocalTime().ToString("o");
            row["computer"] = Environment.MachineName;
            row["monitorVersion"] = MonitorApp.Version;
            string file; int n = 0;
            // The date comes from the current UTC clock, not from the row. The index starts at 000
            // and rises while the file exists and is at least 2 MiB. For example, if -000 is full
            // and -001 is missing, the row goes to -001.
            do { file = Path.Combine(Dir, prefix + DateTime.UtcNow.ToString("yyyyMMdd") + "-" + n++.ToString("D3") + ".jsonl"); }
            while (File.Exists(file) && new FileInfo(file).Length >= 2_097_152);
            File.AppendAllText(file, new JavaScriptSerializer().Serialize(row) + Environment.NewLine, new UTF8Encoding(false));
            if (Observer != null) Observer(new Dictionary<string, object>(row));
        }
    }
    public void Trim()
    { lock (Gate)
        {
            var files = new DirectoryInfo(Dir).GetFiles("events-*.jsonl").OrderBy(x => x.LastWriteTimeUtc).ToList();
            long total = files.Sum(x => x.Length);
            // Files are taken oldest first. Any file older than 30 days is deleted, and older
            // files are also removed while the total size stays above 50 MiB. The pattern matches
            // every session's files, not just this prefix.
            foreach (var f in files) if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30) || total > 52428800) { total -= f.Length; f.Delete(); }
        }
    }
}
