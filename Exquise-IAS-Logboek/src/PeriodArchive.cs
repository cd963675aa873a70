/*
 * Packs the log content written since a recorded measurement period began into ZIP archives,
 * together with the period's parsed event rows and a text summary. ExportVendor and
 * ExportInstaller read the period from baseRoot and call Write. Write walks the catalogued log
 * files of one kind, copies only the bytes added after each file's checkpoint, and records each
 * file's outcome in an inventory. The archive is built in a temporary file beside the destination
 * and moved into place only once it is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

public static class PeriodArchive
{
    /// <summary>
    /// MaxFile caps the new bytes taken from one log and the length of the newline search (64 MiB).
    /// MaxArchive caps the copied log bytes across the whole archive (256 MiB), not counting the
    /// added text entries.
    /// </summary>
    const long MaxFile = 64L*1024*1024, MaxArchive = 256L*1024*1024;

    public static PeriodArchiveResult[] ExportVendor(string baseRoot, string destination)
    {
        var p = LogPeriod.Read(baseRoot);
        if (p == null) throw new InvalidOperationException("Er is nog geen nieuwe meetperiode gestart. Open eerst het herstelmenu en controleer of de bewaking actief is.");
        if (!Directory.Exists(destination) || !LogPeriod.SafeDirectory(destination)) throw new IOException("Kies een bestaande gewone opslagmap.");
        // Both archives share one suffix made of the local time plus 8 hex characters of a new
        // GUID, so the two files pair up.
        string id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8);
        return new[]{
            Write(p, "ClickOnce", Path.Combine(destination, "Briritia-ClickOnce-Logs-" + id + ".zip")),
            Write(p, "MSIX", Path.Combine(destination, "Briritia-MSIX-Logs-" + id + ".zip"))
        };
    }

    public static PeriodArchiveResult ExportInstaller(string baseRoot, string destination)
    {
        var p = LogPeriod.Read(baseRoot);
        if (p == null) throw new InvalidOperationException("Beginpunt van de meting ontbreekt.");
        return Write(p, "Installer", destination);
    }

    /// <summary>
    /// Entries are written as UTF-8 without a byte order mark, and disposing the writer closes the
    /// entry stream.
    /// </summary>
    static void Text(ZipArchive zip, string name, string content)
    {
        using (var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false))) w.Write(content);
    }

    public static List<Dictionary<string,object>> TechnicalRows(LogPeriod p)
    {
        var result = new List<Dictionary<string,object>>();
        string dir = Path.Combine(p.DataRoot, "Logs");
        if (!Directory.Exists(dir)) return result;
        var ser = new JavaScriptSerializer();
        // Files are opened with ReadWrite and Delete sharing so that logs still being written or
        // rotated can be read.
        foreach (var path in Directory.GetFiles(dir, "events-*.jsonl"))
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(fs))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                try
                {
                    var row = ser.Deserialize<Dictionary<string,object>>(line);
                    // Malformed lines are dropped, and so are rows without utc or with a time
                    // outside the period.
                    if (row != null && row.ContainsKey("utc") && p.Includes(Convert.ToString(row["utc"]))) result.Add(row);
                }
                catch { }
            }
        }
        // Ordering is by the utc string, which matches time order only while all stamps share one
        // fixed-width format.
        return result.OrderBy(x => Convert.ToString(x["utc"])).ToList();
    }

    public static string TechnicalText(LogPeriod p, IEnumerable<Dictionary<string,object>> rows)
    {
        var sb = new StringBuilder("A.DECOMPRESS - BRIRITIA / DRALAVIA\r\n");
        sb.AppendLine("Meetperiode: " + p.Id); sb.AppendLine("Vanaf (UTC): " + p.StartedUtc); sb.AppendLine("Computer: " + Environment.MachineName);
        sb.AppendLine("Alleen deze meetperiode. Start/stop of een afwijkende afsluitcode alleen bewijst niet de grondoorzaak.\r\n");
        // Each row becomes one line holding the listed keys it has, in this fixed order, for
        // example "utc: … | kind: … | app: …".
        foreach (var row in rows) sb.AppendLine(string.Join(" | ", new[]{"utc","kind","app","pid","version","exitCode","eventId","finding"}.Where(row.ContainsKey).Select(k => k + ": " + row[k])));
        return sb.ToString();
    }

    public static PeriodArchiveResult Write(LogPeriod p, string kind, string destination)
    {
        // An existing report is never overwritten, and the File.Move below also throws if a file
        // appears at the destination in the meantime.
        destination = Path.GetFullPath(destination); if (File.Exists(destination)) throw new IOException("Kies een nieuwe bestandsnaam; bestaande rapporten blijven behouden.");
        if (!LogPeriod.SafeDirectory(Path.GetDirectoryName(destination))) throw new IOException("Ongeldige uitvoermap.");
        var result = new PeriodArchiveResult{ Path = destination };
        var inventory = new List<string>{"A.Decompress - "+kind,"Meetperiode: "+p.Id,"Beginpunt (UTC): "+p.StartedUtc,"Computer: "+Environment.MachineName,
            "Alleen nieuwe loginhoud sinds het vastgelegde beginpunt. Eerdere bytes blijven buiten deze ZIP.",
            "Nieuwe bestanden worden beoordeeld op aanmaak- en wijzigingstijd. Door de leverancier opnieuw geschreven historische tekst is niet altijd als zodanig herkenbaar.",
            "Handmatige export: kan persoonsgegevens bevatten. Controleer voor delen. Geen automatische verzending. Bronbestanden blijven behouden."};
        // The temp file sits in the destination folder, so the final File.Move is a rename within
        // one volume. skippedOld counts files that have no new content. result.Skipped counts
        // failures that make the export incomplete.
        string temp = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp"); int skippedOld = 0;
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                foreach (var s in LogCatalog.Sources(p.Roots).Where(s => s.Kind == kind)) try
                {
                    foreach (var file in LogCatalog.Files(s))
                    {
                        // Strips the source root and one separator, then switches to forward
                        // slashes. For example, C:\Logs\a\b.log under root C:\Logs becomes
                        // a/b.log, and the entry becomes Label/a/b.log.
                        string rel = file.FullName.Substring(Path.GetFullPath(s.Root).TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\','/');
                        string entry = s.Label + "/" + rel;
                        try
                        {
                            using (var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                long start = 0; bool partial = false; int unit = 1;
                                LogCheckpoint c;
                                // A checkpoint means the file existed when the period started. A
                                // null checkpoint could not be read at that time, so no boundary
                                // between old and new content is known.
                                if (p.Files.TryGetValue(LogPeriod.Key(file.FullName), out c))
                                {
                                    if (c == null) { result.Skipped++; inventory.Add("OVERGESLAGEN: beginpunt van een bestaand log was niet leesbaar."); continue; }
                                    // An unchanged creation time means it is the same file.
                                    // Otherwise the path was recreated, and the file counts as new
                                    // only if it was both created and last written after the
                                    // start.
                                    bool same = File.GetCreationTimeUtc(file.FullName).ToString("o") == c.CreatedUtc;
                                    if (!same && (File.GetCreationTimeUtc(file.FullName) < p.Start || File.GetLastWriteTimeUtc(file.FullName) < p.Start)) { skippedOld++; continue; }
                                    // The same file must not have shrunk, and its first
                                    // PrefixLength bytes must still hash as recorded; otherwise it
                                    // was replaced or truncated in place.
                                    if (same && (input.Length < c.Length || input.Length < c.PrefixLength || LogPeriod.Hash(LogPeriod.ReadPrefix(input, c.PrefixLength)) != c.PrefixHash))
                                    {
                                        result.Skipped++; inventory.Add("OVERGESLAGEN: bestaand log is vervangen of ingekort; oude en nieuwe inhoud niet betrouwbaar te scheiden."); continue;
                                    }
                                    // A recreated file is copied from 0 and the same file from its
                                    // recorded length. partial is set when that recorded length
                                    // ended mid-line.
                                    start = same ? c.Length : 0; partial = same && !c.EndsWithNewline; unit = c.Unit;
                                }
                                else if (!p.SnapshotComplete || File.GetCreationTimeUtc(file.FullName) < p.Start || File.GetLastWriteTimeUtc(file.FullName) < p.Start) { skippedOld++; continue; }
                                input.Position = start;
                                // The tail of the old line belongs to before the period, so chunks
                                // of unit bytes are read until one holds byte 10, and copying
                                // starts after that chunk. Example with unit 1: a checkpoint at
                                // 100 and a newline at 119 mean the copy starts at 120. If no
                                // newline appears within MaxFile bytes, nothing from the file is
                                // exported.
                                if (partial)
                                {
                                    int read = 0; bool found = false;
                                    while (input.Position < input.Length && read < MaxFile)
                                    {
                                        var bytes = LogPeriod.ReadPrefix(input, (int)Math.Min(unit, input.Length - input.Position));
                                        read += bytes.Length; if (bytes.Contains((byte)10)) { found = true; break; }
                                    }
                                    if (!found) { skippedOld++; continue; }
                                }
                                long len = input.Length - input.Position;
                                if (len == 0) { skippedOld++; continue; }
                                // A file that is too large, or that would push the total past
                                // MaxArchive, is left out and marks the export incomplete.
                                if (len > MaxFile || result.Bytes + len > MaxArchive) { result.Skipped++; inventory.Add("OVERGESLAGEN (grootte): "+entry); continue; }
                                using (var output = zip.CreateEntry(entry, CompressionLevel.Optimal).Open()) input.CopyTo(output);
                                result.Bytes += len; result.Files++; inventory.Add("NIEUWE INHOUD: "+entry+" ("+len+" bytes)");
                            }
                        }
                        catch { result.Skipped++; inventory.Add("NIET VOLLEDIG GEKOPIEERD: "+entry+" (bestand bezet of niet leesbaar)"); }
                    }
                }
                catch { result.Skipped++; inventory.Add("Bron niet volledig leesbaar: "+s.Label); }
                // The event rows and the report come from the period's own JSONL logs and are
                // added even when no source files were copied.
                var rows = TechnicalRows(p); var ser = new JavaScriptSerializer();
                Text(zip,"ADecompress-Gebeurtenissen.jsonl",string.Join(Environment.NewLine,rows.Select(row=>ser.Serialize(row))));
                Text(zip,"ADecompress-Uitvalrapport.txt",TechnicalText(p,rows));
                inventory.Add("Bestanden met nieuwe inhoud: " + result.Files + "; zonder nieuwe of betrouwbaar af te bakenen inhoud: " + skippedOld + "; bezet/overgeslagen: " + result.Skipped);
                if (result.Skipped > 0) inventory.Add("De export is onvolledig. Sluit betrokken apps na het opslaan van uw werk en verzamel desgewenst nogmaals.");
                // The inventory is written last so that it includes the final counts.
                Text(zip,"PC-Samenvatting.txt",string.Join(Environment.NewLine,inventory));
            }
            // If any step throws, the catch deletes the temp file and rethrows, so no partial ZIP
            // is left under either name.
            File.Move(temp,destination);
            return result;
        }
        catch { try { if (File.Exists(temp)) File.Delete(temp); } catch { } throw; }
    }
}
