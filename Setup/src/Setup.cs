/*
 * Installs a packaged release for the current Windows user and records a baseline of existing log
 * files first, so that later log reading can tell old content from new. Main unpacks an embedded
 * MSI into a unique folder under local app data and checks its SHA-256 against ReleaseHashes. It
 * then resets the mail preferences in MonitorPreferences and calls LogPeriod.Begin. LogPeriod
 * walks every LogCatalog source under a lock file and writes a JSON start point of per-file
 * checkpoints. After msiexec succeeds, Main checks the hashes of the placed menu script and
 * launcher, starts the launcher and always removes the extracted MSI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

/// <summary>
/// Expected SHA-256 values as uppercase hex without separators, the exact form Setup.Hash returns;
/// the comparison is an ordinal string match, so a lowercase or dashed value would never match.
/// </summary>
internal static class ReleaseHashes
{
    public const string Msi = "92A52D36521C0C88E59EF9FE77FC0C0C751FA4D15E8B13B33DFDF6452B45CA50";
    public const string Menu = "2D939254D00C41DC3AF07892B0049BACCBBC558B48DF6C497E2C92064148B846";
    public const string Launcher = "DD637CDA43907FE0D6A70A42E36761FA09A8FE22EAF898388E6250A28F399213";
}

public sealed class LogRoots
{
    public string Local;
    public string Roaming;
    public string Shared;

    /// <summary>
    /// Resolves the three user and machine data folders for the current account; the result is
    /// stored in each period so later reads rebuild the same source list.
    /// </summary>
    public static LogRoots Current()
    {
        return new LogRoots
        {
            Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        };
    }
}

/// <summary>
/// One place to look for logs: Root is searched with the file-name pattern Filter, and Recurse
/// decides whether subfolders are also walked.
/// </summary>
public sealed class LogSource
{
    public string Kind;
    public string Label;
    public string Root;
    public string Filter;
    public bool Recurse;
}

/// <summary>
/// Snapshot of one log file at the period start: its length, the SHA-256 of up to its first 4096
/// bytes, its creation time and whether it ended on a line break.
/// </summary>
public sealed class LogCheckpoint
{
    public long Length;
    public int PrefixLength;
    public string PrefixHash;
    public string CreatedUtc;
    public bool EndsWithNewline;
    /// <summary>
    /// Bytes per character, which is 2 when the file starts with a UTF-16 byte-order mark; stays 1
    /// unless Checkpoint sets it.
    /// </summary>
    public int Unit = 1;
}

/// <summary>
/// A measurement period: a random 32-hex-digit Id, its UTC start time, the roots it scanned and a
/// checkpoint for every log file that existed at that moment.
/// </summary>
public sealed class LogPeriod
{
    public string Id;
    public string StartedUtc;
    public LogRoots Roots;
    /// <summary>
    /// Set to false when any file could not be checkpointed, the 10000-file cap was reached or the
    /// scan threw, so readers know the baseline has gaps.
    /// </summary>
    public bool SnapshotComplete = true;
    /// <summary>
    /// Keyed by Key(path); a null value marks a file that was found but could not be read.
    /// </summary>
    public Dictionary<string, LogCheckpoint> Files = new Dictionary<string, LogCheckpoint>();
    /// <summary>
    /// Recomputed from the folder in Read and Get rather than taken from the JSON, so a moved or
    /// edited file cannot redirect DataRoot.
    /// </summary>
    public string BaseRoot;
    public string DataRoot;
    /// <summary>
    /// Throws on an unparseable StartedUtc; Read rejects such files first, so a period from Read or
    /// Get always parses.
    /// </summary>
    public DateTime Start
    {
        get
        {
            return DateTime.Parse(
                StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind
            ).ToUniversalTime();
        }
    }

    public static string DefaultRoot
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ), "RenbeTo", "Exquise-IAS-Logboek"
            );
        }
    }

    private static JavaScriptSerializer Serializer()
    {
        // Raises the serializer's default length limit to 16 MiB so a start point with up to 10000
        // checkpoints still round-trips.
        return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    }

    /// <summary>
    /// Normalises to an absolute, upper-cased path so the same file reached through two sources, or
    /// in a different letter case, maps to one dictionary key.
    /// </summary>
    public static string Key(string path)
    {
        return Path.GetFullPath(path).ToUpperInvariant();
    }

    /// <summary>
    /// Walks from the path up to the drive root and rejects it if any existing ancestor is a
    /// reparse point (junction or symbolic link); folders that do not exist yet are skipped, so a
    /// path still to be created can pass.
    /// </summary>
    public static bool SafeDirectory(string path)
    {
        for (
            DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(path));
            directory != null;
            directory = directory.Parent
        )
            if (
                directory.Exists &&
                (directory.Attributes & FileAttributes.ReparsePoint) != 0
            ) return false;
        return true;
    }

    /// <summary>
    /// Writes to a temporary file in the same folder and then swaps it in, so readers see either
    /// the old or the new full content, never a partial write.
    /// </summary>
    public static void Atomic(string path, string text)
    {
        string temp = Path.Combine(
            Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp"
        );
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            // File.Replace needs an existing target, so a first write falls back to a move.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // Only left over when the write or swap failed; after success the temp name is gone.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Returns null when no period has been started; throws when the pointer file or its folder is
    /// redirected, or when the JSON lacks a valid Id, start time, Files or Roots.
    /// </summary>
    public static LogPeriod Read(string root)
    {
        string path = Path.Combine(root, "current-measurement.json");
        if (!File.Exists(path)) return null;
        if (
            !SafeDirectory(root) || (
                File.GetAttributes(path) & FileAttributes.ReparsePoint
            ) != 0
        )
            throw new IOException("De meetmap verwijst naar een andere locatie.");
        LogPeriod value = Serializer().Deserialize<LogPeriod>(File.ReadAllText(path));
        DateTime parsed;
        // The Id must be 32 lowercase hex digits, the Guid "N" format Get produces, because it
        // becomes a folder name under Metingen.
        if (
            value == null || !Regex.IsMatch(value.Id ?? "", "^[0-9a-f]{32}$") ||
            !DateTime.TryParse(
                value.StartedUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out parsed
            ) || value.Files == null || value.Roots == null
        )
            throw new InvalidDataException(
                "Het beginpunt van de meting is niet leesbaar. Start via " +
                "het logboekvenster bewust een nieuwe meetperiode."
            );
        value.BaseRoot = Path.GetFullPath(root);
        value.DataRoot = Path.Combine(value.BaseRoot, "Metingen", value.Id);
        if (!SafeDirectory(value.DataRoot))
            throw new IOException("Ongeldige meetmap.");
        return value;
    }

    /// <summary>
    /// Reuses the current period if one exists and only starts a new one when none has been
    /// recorded.
    /// </summary>
    public static LogPeriod Ensure(string root)
    {
        return Get(root, false, LogRoots.Current(), DateTime.UtcNow);
    }

    public static bool IsCurrent(string root, string id)
    {
        LogPeriod value = Read(root);
        return value != null && value.Id == id;
    }

    /// <summary>
    /// Always starts a new period, replacing the current pointer even if an earlier period exists.
    /// </summary>
    public static LogPeriod Begin(string root, LogRoots roots, DateTime now)
    {
        return Get(root, true, roots, now);
    }

    /// <summary>
    /// Serialises starts through an exclusive lock file, checkpoints every catalogued log and
    /// publishes the period through two atomic writes.
    /// </summary>
    private static LogPeriod Get(
        string root, bool fresh, LogRoots roots, DateTime now
    )
    {
        root = Path.GetFullPath(root);
        if (!SafeDirectory(root)) throw new IOException("Ongeldige logboekmap.");
        Directory.CreateDirectory(root);
        FileStream guard = null;
        int attempts = 0;
        // Retries while another process holds the lock: 50 failures with a 100 ms sleep after
        // each, about five seconds, and the 51st failure rethrows.
        while (guard == null)
        {
            try
            {
                guard = new FileStream(
                    Path.Combine(root, "measurement.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None
                );
            }
            catch (IOException)
            {
                if (attempts >= 50) throw;
                Thread.Sleep(100);
            }
            attempts++;
        }
        using (guard)
        {
            // The existing check runs inside the lock, so two concurrent Ensure calls cannot both
            // create a period.
            if (!fresh)
            {
                LogPeriod existing = Read(root);
                if (existing != null) return existing;
            }
            LogPeriod value = new LogPeriod
            {
                Id = Guid.NewGuid().ToString("N"),
                StartedUtc = now.ToUniversalTime().ToString("o"),
                Roots = roots,
                BaseRoot = root
            };
            value.DataRoot = Path.Combine(root, "Metingen", value.Id);
            Directory.CreateDirectory(value.DataRoot);
            // Files enumerates lazily, so folder errors and its 50000-file IOException surface
            // here; the outer catch then ends the whole scan and marks it incomplete.
            try
            {
                foreach (LogSource source in LogCatalog.Sources(roots))
                    foreach (FileInfo file in LogCatalog.Files(source))
                    {
                        string key = Key(file.FullName);
                        // Sources overlap, for example RepairTool-Roaming is added twice with the
                        // same root, so a file already keyed is skipped rather than checkpointed
                        // twice.
                        if (value.Files.ContainsKey(key)) continue;
                        // The break only leaves the current source; each later source stops again
                        // at its first new file, so the map never exceeds 10000 entries.
                        if (value.Files.Count >= 10000)
                        {
                            value.SnapshotComplete = false;
                            break;
                        }
                        try { value.Files[key] = Checkpoint(file.FullName); }
                        catch
                        {
                            value.Files[key] = null;
                            value.SnapshotComplete = false;
                        }
                    }
            }
            catch { value.SnapshotComplete = false; }
            // The copy inside the period folder is written first and the pointer last, so an
            // interrupted run leaves the previous pointer in place.
            string text = Serializer().Serialize(value);
            Atomic(
                Path.Combine(value.DataRoot, "beginpunt.json"), text
            );
            Atomic(Path.Combine(root, "current-measurement.json"), text);
            return value;
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string Hash(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive and
    /// throws if the stream ends early, for example when the file shrinks mid-read.
    /// </summary>
    public static byte[] ReadPrefix(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        int offset = 0;
        while (offset < count)
        {
            int read = stream.Read(buffer, offset, count - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return buffer;
    }

    /// <summary>
    /// Opened with ReadWrite and Delete sharing so logs another process is still writing to can be
    /// read.
    /// </summary>
    public static LogCheckpoint Checkpoint(string path)
    {
        if (
            !SafeDirectory(Path.GetDirectoryName(path)) ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
        ) throw new IOException();
        using (
            FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete
            )
        )
        {
            long length = stream.Length;
            int prefixLength = (int)Math.Min(4096, length);
            byte[] prefix = ReadPrefix(stream, prefixLength);
            // Bytes FF FE or FE FF mark UTF-16, where a line break spans two bytes, so the tail
            // check reads the last two bytes instead of one.
            int unit = prefix.Length >= 2 &&
                ((prefix[0] == 255 && prefix[1] == 254) ||
                (prefix[0] == 254 && prefix[1] == 255)) ? 2 : 1;
            // An empty file counts as ending on a line break. A UTF-16LE file ending in "\n" ends
            // with 0A 00, so tail contains 10 and ending is true.
            bool ending = length == 0;
            if (length > 0)
            {
                stream.Position = Math.Max(0, length - unit);
                byte[] tail = ReadPrefix(stream, (int)Math.Min(length, unit));
                ending = tail.Contains((byte)10) || tail.Contains((byte)13);
            }
            return new LogCheckpoint
            {
                Length = length,
                PrefixLength = prefixLength,
                PrefixHash = Hash(prefix),
                CreatedUtc = File.GetCreationTimeUtc(path).ToString("o"),
                EndsWithNewline = ending,
                Unit = unit
            };
        }
    }

    /// <summary>
    /// True when the timestamp is at or after the period start; a string without a zone is treated
    /// as local time by ToUniversalTime, and unparseable input returns false.
    /// </summary>
    public bool Includes(string utc)
    {
        DateTime result;
        return DateTime.TryParse(
            utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result
        ) && result.ToUniversalTime() >= Start;
    }
}

public static class LogCatalog
{
    /// <summary>
    /// The order is fixed: app installation folders first, then package folders matched by name,
    /// then the shared log and installer logs.
    /// </summary>
    public static List<LogSource> Sources(LogRoots roots)
    {
        List<LogSource> result = new List<LogSource>();
        result.Add(new LogSource
        {
            Kind = "ClickOnce", Label = "app-logs",
            Root = Path.Combine(roots.Local, "Apps", "2.0"), Filter = "FEExquise*.log",
            Recurse = true
        });
        result.Add(new LogSource
        {
            Kind = "ClickOnce", Label = "ias",
            Root = Path.Combine(roots.Local, "Apps", "2.0"), Filter = "ias.log",
            Recurse = true
        });
        foreach (string kind in new[] { "ClickOnce", "MSIX" })
            result.Add(new LogSource
            {
                Kind = kind, Label = "RepairTool-Roaming",
                Root = Path.Combine(
                    roots.Roaming, "Exquise", "Exquise RepairTool", "Logs"
                ), Filter = "*", Recurse = true
            });
        string packages = Path.Combine(roots.Local, "Packages");
        if (Directory.Exists(packages) && LogPeriod.SafeDirectory(packages))
            foreach (string folder in Directory.GetDirectories(packages))
            {
                string name = Path.GetFileName(folder);
                // Only package folders whose names match the pattern, with an alphanumeric suffix
                // after the underscore, and which are not behind a reparse point, add sources.
                if (!Regex.IsMatch(
                    name, "^Vertimart\\.Exquise(?:\\.Main\\.Test)?_[A-Za-z0-9]+$"
                    ) || !LogPeriod.SafeDirectory(folder)) continue;
                result.Add(new LogSource
                {
                    Kind = "MSIX", Label = name + "/app-logs",
                    Root = Path.Combine(
                        folder, "LocalCache", "Local", "Vertimart", "Exquise", "logs"
                    ), Filter = "*", Recurse = true
                });
                result.Add(new LogSource
                {
                    Kind = "MSIX", Label = name + "/repairtool",
                    Root = Path.Combine(
                        folder, "LocalCache", "Roaming", "Exquise",
                        "Exquise RepairTool", "Logs"
                    ), Filter = "*", Recurse = true
                });
            }
        // These last two sources leave Recurse false, so only files directly in the root are
        // listed.
        result.Add(new LogSource
        {
            Kind = "MSIX", Label = "ias",
            Root = Path.Combine(roots.Shared, "Vertimart", "IAS"), Filter = "ias.log"
        });
        result.Add(new LogSource
        {
            Kind = "Installer", Label = "Installatielogs",
            Root = Path.Combine(
                roots.Local, "A.Decompress", "Logs"
            ), Filter = "*.log"
        });
        return result;
    }

    /// <summary>
    /// Breadth-first walk using a queue; yields files one at a time and skips reparse-point files
    /// and redirected subfolders.
    /// </summary>
    public static IEnumerable<FileInfo> Files(LogSource source)
    {
        if (!Directory.Exists(source.Root) || !LogPeriod.SafeDirectory(source.Root))
            yield break;
        Queue<string> directories = new Queue<string>();
        directories.Enqueue(source.Root);
        int seen = 0;
        while (directories.Count > 0)
        {
            string current = directories.Dequeue();
            foreach (string path in Directory.GetFiles(current, source.Filter))
            {
                // The counter spans the whole source, not one folder, and throwing stops Get's
                // scan instead of silently truncating it.
                if (++seen > 50000)
                    throw new IOException("Te veel logbestanden om het beginpunt volledig vast te leggen.");
                FileInfo file = new FileInfo(path);
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                yield return file;
            }
            if (source.Recurse)
                foreach (string folder in Directory.GetDirectories(current))
                    if (LogPeriod.SafeDirectory(folder)) directories.Enqueue(folder);
        }
    }
}

public static class MonitorPreferences
{
    public const string Key = @"Software\RenbeTo\ExquiseIasLogboek";

    /// <summary>
    /// Copies the old auto-mail flag into the V2 value once, stamping when that happened, and
    /// always clears the old flag; a second call leaves V2 untouched.
    /// </summary>
    public static void Migrate(bool fresh)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
        {
            bool wasEnabled = Convert.ToString(
                key.GetValue("AutoMailEnabled", "0")
            ) == "1";
            // Only a missing V2 value triggers the copy, so a later user choice stored there is
            // kept.
            if (key.GetValue("AutoMailEnabledV2") == null)
            {
                key.SetValue("AutoMailEnabledV2", wasEnabled ? "1" : "0");
                key.SetValue("AutoMailSinceV2", DateTime.UtcNow.ToString("o"));
            }
            key.SetValue("AutoMailEnabled", "0");
            // A fresh install also re-enables monitoring by setting Disabled to "0".
            if (fresh) key.SetValue("Disabled", "0");
        }
    }
}

internal static class Setup
{
    /// <summary>
    /// Streams the file through SHA-256 and returns uppercase hex without dashes, matching the
    /// ReleaseHashes form.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(
                sha.ComputeHash(stream)
            ).Replace("-", "");
    }

    /// <summary>
    /// Returns 0 after starting the launcher, 1602 when msiexec reports that the user cancelled,
    /// and 1 after any error, which is shown in a message box.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        string msi = null;
        try
        {
            // Elevated runs are refused because user-level settings and logs are written for the
            // account that runs this process.
            if (new WindowsPrincipal(
                WindowsIdentity.GetCurrent()
            ).IsInRole(WindowsBuiltInRole.Administrator))
                throw new Exception(
                    "Open dit installatiebestand met een gewone dubbelklik, " +
                    "zonder 'Als administrator uitvoeren'. Exquise en IAS " +
                    "worden voor uw eigen Windows-account ingesteld. " +
                    "Windows vraagt zelf om beheerdersrechten voor het herstelmenu."
                );
            // A new Guid folder per run keeps parallel or repeated runs apart, and CreateNew below
            // fails rather than overwriting an existing file.
            string extractionRoot = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "A.Decompress", "Setup", Guid.NewGuid().ToString("N")
            );
            Directory.CreateDirectory(extractionRoot);
            msi = Path.Combine(
                extractionRoot, "RenbeTo-Exquise-IAS-17.15.16-x64.msi"
            );
            using (Stream embedded = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Setup.msi"))
            using (FileStream output = new FileStream(
                msi, FileMode.CreateNew, FileAccess.Write, FileShare.None
            ))
                embedded.CopyTo(output);
            // Checked before anything else is changed, so a corrupt extraction stops setup before
            // preferences or the log period are touched.
            if (Hash(msi) != ReleaseHashes.Msi)
                throw new Exception("Het installatiepakket is niet correct uitgepakt.");
            MonitorPreferences.Migrate(true);
            // The baseline is taken before msiexec writes its log, so this run's installer log is
            // not part of the start point.
            LogPeriod.Begin(
                LogPeriod.DefaultRoot, LogRoots.Current(), DateTime.UtcNow
            );
            string logs = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "A.Decompress", "Logs"
            );
            Directory.CreateDirectory(logs);
            // Local time to the second in the name keeps logs from separate runs apart.
            string log = Path.Combine(logs, "Setup-17.15.16-" + DateTime.Now.ToString(
                "yyyyMMdd-HHmmss") + ".log");
            string msiexec = Path.Combine(
                Environment.SystemDirectory, "msiexec.exe"
            );
            // Runs msiexec with verbose logging; UseShellExecute lets Windows Installer raise its
            // own elevation prompt.
            ProcessStartInfo info = new ProcessStartInfo(
                msiexec, "/i \"" + msi + "\" /L*v \"" + log + "\""
            ) { UseShellExecute = true };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                // 1602 returns without a message box but still passes through finally, so the MSI
                // is removed.
                if (process.ExitCode == 1602) return 1602;
                if (process.ExitCode == 1601 || process.ExitCode == 1719)
                    throw new Exception(
                        "Windows Installer is op deze werkplek niet bereikbaar " +
                        "(1601/1719). Het menu en Exquise/IAS zijn niet gestart. Open de " +
                        "uitpakversie (Portable ZIP) van herstelhulp.example en kies " +
                        "Vertimart-installers / app-logs / installatiefout onderzoeken. " +
                        "Logboek: " + log
                    );
                // 3010 means success with a restart required and is treated like 0.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                    throw new Exception(
                        "Het herstelmenu is niet geinstalleerd (code " +
                        process.ExitCode +
                        "). Exquise en IAS zijn niet gestart. Logboek: " + log
                    );
            }
            string root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "A.Decompress",
                "Exquise-Herstel", "Exquise Herstelbestanden"
            );
            string menu = Path.Combine(root, "Exquise-Keuzemenu.ps1");
            // The placed files are hashed after install so a stale or mismatched earlier copy is
            // not started.
            if (!File.Exists(menu) || Hash(menu) != ReleaseHashes.Menu)
                throw new Exception(
                    "Het geplaatste herstelmenu komt niet overeen met versie 17.15.16. " +
                    "Open het logboek: " + log
                );
            string launcher = Path.Combine(root, "Exquise-Start.exe");
            if (!File.Exists(launcher) || Hash(launcher) != ReleaseHashes.Launcher)
                throw new Exception(
                    "De geplaatste starter is niet de verwachte versie. Open het " +
                    "logboek: " + log
                );
            // The launcher is not waited on; setup returns 0 as soon as it starts.
            ProcessStartInfo run = new ProcessStartInfo(launcher, "--complete")
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Normal,
                WorkingDirectory = root
            };
            Process.Start(run);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message, "A.Decompress installatie",
                MessageBoxButtons.OK, MessageBoxIcon.Warning
            );
            return 1;
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the exit code or message already
            // chosen; only the MSI and its per-run folder are deleted.
            if (msi != null)
            {
                try
                {
                    File.Delete(msi);
                    Directory.Delete(Path.GetDirectoryName(msi));
                }
                catch { }
            }
        }
    }
}
