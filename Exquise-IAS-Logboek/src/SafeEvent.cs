/*
 * Turns one Windows event-log XML record into a row for the journal. It returns null unless the
 * event names one of the two target executables and its ID and provider form one of four known
 * pairs. Event-data fields are copied only after passing a character whitelist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

public static class SafeEvent
{
    public static bool Target(string s)
    { return String.Equals(s, "Exquise.exe", StringComparison.OrdinalIgnoreCase)
        || String.Equals(s, "ImageAcquisitionService.exe", StringComparison.OrdinalIgnoreCase); }
    public static string Base(string s)
    { return Path.GetFileName((s ?? "").Replace('/', '\\')); }
    /// <summary>
    /// Keeps only values of 1 to 120 characters from a restricted set; anything else becomes empty
    /// and is then left out of the row.
    /// </summary>
    static string Clean(string s)
    { return Regex.IsMatch(s ?? "", @"^[a-zA-Z0-9_. ()+\-]{1,120}$") ? s : ""; }

    public static Dictionary<string, object> Parse(string xml)
    {
        var doc = new XmlDocument();
        // Disables external resolution, so DTDs and entities in the record cannot pull in outside
        // content.
        doc.XmlResolver = null;
        doc.LoadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("e", "http://schemas.microsoft.com/win/2004/08/events/event");
        var nodes = doc.SelectNodes("//e:EventData/e:Data", ns);
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (XmlNode n in nodes)
            if (n.Attributes["Name"] != null) d[n.Attributes["Name"].Value] = n.InnerText;
        Func<string, string> get = k => d.ContainsKey(k) ? d[k] : "";
        // A missing EventID node or non-numeric text throws, and the exception reaches the caller.
        int id = Int32.Parse(doc.SelectSingleNode("//e:System/e:EventID", ns).InnerText, CultureInfo.InvariantCulture);
        string provider = doc.SelectSingleNode("//e:System/e:Provider", ns).Attributes["Name"].Value;
        string app = Base(get("AppName"));
        if (app == "") app = Base(get("ApplicationName"));
        // For Windows Error Reporting 1001 events, P1 replaces any AppName found above.
        if (id == 1001 && provider == "Windows Error Reporting") app = Base(get("P1"));
        if (id == 1026 && provider == ".NET Runtime")
            foreach (XmlNode n in nodes)
            {
                // .NET Runtime 1026 events carry the executable only in the message text, on a
                // line starting with "Application:" or "Toepassing:".
                var m = Regex.Match(n.InnerText, @"(?im)^(?:Application|Toepassing):\s*(Exquise\.exe|ImageAcquisitionService\.exe)\s*$");
                if (m.Success) { app = m.Groups[1].Value; break; }
            }
        if (!Target(app)) return null;
        bool known = (id == 1000 && provider == "Application Error")
            || (id == 1001 && provider == "Windows Error Reporting")
            || (id == 1002 && provider == "Application Hang")
            || (id == 1026 && provider == ".NET Runtime");
        if (!known) return null;
        var row = new Dictionary<string, object>();
        row["kind"] = "windows_event"; row["app"] = app; row["eventId"] = id; row["provider"] = provider;
        row["utc"] = doc.SelectSingleNode("//e:System/e:TimeCreated", ns).Attributes["SystemTime"].Value;
        row["recordId"] = doc.SelectSingleNode("//e:System/e:EventRecordID", ns).InnerText;
        if (id == 1026)
        {
            var execution = doc.SelectSingleNode("//e:System/e:Execution", ns);
            int pid;
            // The process ID is recorded only when it parses as a positive number.
            if (execution != null && execution.Attributes["ProcessID"] != null
                && Int32.TryParse(execution.Attributes["ProcessID"].Value, out pid) && pid > 0)
                row["CrashProcessId"] = pid;
        }
        row["scope"] = "Windows Application-log van deze computer; sessie kan afwijken";
        string[] keys = {"AppVersion","ModuleName","ModuleVersion","ExceptionCode","FaultingOffset","ProcessId","AppStartTime","ReportId","AppSessionGuid","PackageFullName"};
        foreach (string key in keys)
        {
            // ModuleName is cut to its file name before cleaning, so a full path can still pass
            // the whitelist.
            string v = get(key); if (key == "ModuleName") v = Base(v);
            v = Clean(v); if (v != "") row[key] = v;
        }
        if (id == 1001)
        {
            // For 1001 events, a clean P2 overrides AppVersion.
            string x = Clean(get("P2")); if (x != "") row["AppVersion"] = x;
            x = Clean(get("EventName")); if (x != "") row["EventName"] = x;
        }
        // Event ID 1001 falls through to the last text.
        row["finding"] = id == 1026 ? "Windows registreert een .NET Runtime-fout voor deze toepassing." :
                          id == 1002 ? "Windows meldt dat de toepassing niet reageerde." :
                          id == 1000 ? "Windows meldt een toepassingscrash; dit bewijst nog niet de grondoorzaak." :
                          "Windows Error Reporting-melding; bekijk samen met overige gebeurtenissen.";
        return row;
    }
}
