// Stand-in for the BugSplat server's upload: a report is delivered into a local outbox folder
// instead. The folder is a setting: environment variable BUGSPLAT_OUTBOX; unset, it is
// LocalApplicationData/BugSplat/outbox ($XDG_DATA_HOME or $HOME/.local/share on Mono).
// Each report gets a new folder holding report.ini (Key=Value lines) and copies of its files.
// Compiled into both BugSplat.dll and the sender (BsSndRpt64.exe).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BugSplat
{
    internal static class Outbox
    {
        public static string folder
        {
            get
            {
                return System.Environment.GetEnvironmentVariable("BUGSPLAT_OUTBOX")
                    ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BugSplat", "outbox");
            }
        }

        /// <summary>
        /// Writes the fields and copies each file in, naming the copy under the file's key;
        /// returns the report's folder.
        /// </summary>
        public static string deliver(IEnumerable<KeyValuePair<string, string>> fields, IEnumerable<KeyValuePair<string, string>> files)
        {
            string report = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_" + Path.GetRandomFileName());
            Directory.CreateDirectory(report);
            var ini = new StringBuilder("[BugSplat]\n");
            foreach (var field in fields)
            {
                ini.Append(field.Key + "=" + (field.Value ?? "").Replace("\r", " ").Replace("\n", " ") + "\n");
            }
            foreach (var file in files)
            {
                string name = Path.GetFileName(file.Value);
                File.Copy(file.Value, Path.Combine(report, name));
                ini.Append(file.Key + "=" + name + "\n");
            }
            File.WriteAllText(Path.Combine(report, "report.ini"), ini.ToString());
            return report;
        }
    }
}
