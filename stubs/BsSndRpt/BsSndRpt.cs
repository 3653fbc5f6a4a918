// Stand-in for the BugSplat sender (BsSndRpt64.exe / BsSndRpt.exe): `/i "<ini>" [/q]` reads the
// UTF-16 INI that SharedCS.BugSplat.sendCrashReport writes and delivers its fields, its MiniDump
// and each AdditionalFileN into the outbox (Outbox.cs: env BUGSPLAT_OUTBOX).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BugSplat
{
    public static class BsSndRpt
    {
        public static void Main(string[] args)
        {
            var fields = new List<KeyValuePair<string, string>>();
            var files = new List<KeyValuePair<string, string>>();
            string ini = args[Array.IndexOf(args, "/i") + 1];
            foreach (string line in File.ReadAllLines(ini, Encoding.Unicode))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                string key = line.Substring(0, eq);
                var entry = new KeyValuePair<string, string>(key, line.Substring(eq + 1));
                if (key == "MiniDump" || key.StartsWith("AdditionalFile"))
                    files.Add(entry);
                else
                    fields.Add(entry);
            }
            fields.Add(new KeyValuePair<string, string>("QuietMode", (Array.IndexOf(args, "/q") >= 0).ToString()));
            Outbox.deliver(fields, files);
        }
    }
}
