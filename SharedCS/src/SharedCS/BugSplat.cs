/*
 * Builds a crash report from a minidump, a compressed text summary and selected recent log files
 * in a fresh temp folder. It then writes an INI file listing them and runs an external sender
 * process on that INI. Two lambdas share state across the steps: addFileSize keeps a running size
 * estimate capped at 10 MiB, and addFileToIni appends numbered entries to the ini string. The dump
 * is written first and the attachments next; the INI is written last because it must list the
 * attachments that were accepted. The method waits for the sender to exit before deleting the
 * folder.
 */
using System;
using System.Linq;
using System.Text;

using SharedCS.ZaldeVioUIHelper;

using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using System.Reflection;
using System.IO.Compression;

namespace SharedCS
{
    public class BugSplat
    {
        /// <summary>
        /// Keeps only ASCII letters, digits, space, dot, underscore and hyphen, and each other
        /// character becomes one underscore, so "A&amp;B Ltd" gives "A_B Ltd".
        /// </summary>
        public static string RemoveInvalidPathCharacters(string filename)
        {
            string RegexSearch = "[^a-zA-Z0-9 ._-]";
            return Regex.Replace(filename, RegexSearch, "_", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        public static string ReplaceInvalidIniCharacters(string iniValue)
        {
            // NULs are removed and CR/LF become spaces so the value stays on one INI line and
            // cannot begin a new key.
            return iniValue.Replace("\0", "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        public static void sendCrashReport(byte[] minidump, string client, string user, string organisation, string log, string deployments, string devices, DateTime start_time, string minidumpMessage = "")
        {
            // With no dump or no vendor the method returns before creating any files.
            if (minidump == null)
                return;

            var vendor = GCStatusView.bugsplatVendor;
            if (vendor == null)
                return;

            if (string.IsNullOrEmpty(organisation))
            {
                organisation = "Unknown";
            }

            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                organisation = organisation.Replace(c, '_');
            }
            // Trailing newlines are dropped so the closing parenthesis written later follows the
            // text directly.
            deployments = deployments.TrimEnd('\r', '\n');
            devices = devices.TrimEnd('\r', '\n');

            var crashreportname = RemoveInvalidPathCharacters("GC_" + organisation + "_" + DateTime.Now.ToUniversalTime().ToString("yyyyMMdd_HHmmss"));

            // A random subfolder keeps each report's files apart, and the whole folder is removed
            // at the end.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            var dumpFileName = System.IO.Path.Combine(tempPath, crashreportname + ".dmp");
            var consoleOutputFilePath = System.IO.Path.Combine(tempPath, "ConsoleOutput.txt.gz");
            var logFilePath = System.IO.Path.Combine(tempPath, "RecentLogs.txt.gz");
            var iniFile = System.IO.Path.Combine(tempPath, "GC_BsSndRpt.ini");

            System.IO.Directory.CreateDirectory(tempPath);

            var ini = "[BugSplat]\n" +
                    $"Vendor={vendor}\n" +
                    $"Application=zaldevioconsole\n" +
                    $"Version={typeof(BugSplat).Assembly.GetName().Version.ToString()}\n" +
                    $"MiniDump={dumpFileName}\n" +
                    $"MFA=zaldevioconsole!00000000\n" +
                    $"User={organisation}\n" +
                    $"Email={client}\n" +
                    $"UserDescription={ReplaceInvalidIniCharacters(minidumpMessage)}\n";

            // Entries are numbered from 0 only as files are accepted, so a rejected attachment
            // leaves no gap in the AdditionalFile numbering.
            int fileno = 0;

            var addFileToIni = new Action<string>((string filename) =>
            {
                ini += $"AdditionalFile{fileno}={filename}\n";
                fileno += 1;
            });

            System.IO.File.WriteAllBytes(dumpFileName, minidump);

            // The dump counts at half its raw length toward the 10,485,760-byte budget; a 16 MiB
            // dump starts at 8 MiB, which leaves 2 MiB for attachments.
            int size_estimate = minidump.Length / 2;

            var addFileSize = new Func<int, bool>((int additional_size) =>
            {
                // A file that would exceed the budget is rejected without changing the estimate,
                // so a later, smaller file can still fit.
                if (size_estimate + additional_size > 10*1024*1024)
                    return false;

                size_estimate += additional_size;
                return true;
            });

            // If the dump alone uses the whole budget, the console summary is not written at all.
            if (size_estimate < 10 * 1024 * 1024)
            {

                using (var outFile =
                    new FileStream(consoleOutputFilePath, FileMode.Create))
                {
                    // leaveOpen is true so outFile survives disposing the gzip stream, which
                    // flushes the final compressed block; only after that is outFile.Length the
                    // full compressed size.
                    using (var gs = new GZipStream(outFile, CompressionMode.Compress, true))
                    {
                        var writeString = new Action<string>((string s) =>
                        {
                            var b = Encoding.UTF8.GetBytes(s);
                            gs.Write(b, 0, b.Length);
                        });
                        writeString("ActiveDeployments: (");
                        writeString(deployments);
                        writeString(")\nConnectedDevices: (");
                        writeString(devices);
                        writeString(")\nLog:\n...\n");
                        writeString(log);
                    }
                    // A rejected file stays on disk unlisted and is removed with the temp folder.
                    if (addFileSize((int)outFile.Length))
                        addFileToIni(consoleOutputFilePath);
                }
            }
            
            var logDir = new DirectoryInfo(Path.Combine(Environment.dataStoragePath, "logs"));

            // Only logs modified since start_time are taken, sorted by file name.
            var logs = logDir.GetFiles().Where(l => l.LastWriteTime >= start_time.ToLocalTime()).OrderBy(l => l.Name).ToArray();

            if (logs.Length > 0 && size_estimate < 10 * 1024 * 1024)
            {
                using (var outFile =
                    new FileStream(logFilePath, FileMode.Create))
                {
                    byte[] buf;

                    using (var gs = new GZipStream(outFile, CompressionMode.Compress, true))
                    {
                        // One 80 KiB buffer is reused for every log copy.
                        buf = new byte[81920];

                        var appendLog = new Action<int>((int i) =>
                        {
                            string name = "";
                            try
                            {
                                name = logs[i].Name;

                                var b = Encoding.UTF8.GetBytes($"\n=======\nLog {name}:\n=======\n");
                                gs.Write(b, 0, b.Length);
                                // FileShare ReadWrite and Delete let the copy read logs that
                                // another writer still holds open.
                                using (var inputFile = new System.IO.FileStream(logs[i].FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                {
                                    for (; ;)
                                    {
                                        int num = inputFile.Read(buf, 0, buf.Length);
                                        if (num == 0)
                                            break;
                                        gs.Write(buf, 0, num);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed copy writes an error marker into the archive instead of
                                // aborting the report; a failure to write even that marker is
                                // ignored.
                                try
                                {
                                    var b = Encoding.UTF8.GetBytes($"\n+-+-+-+\nError while copying {name}: \n{ex.ToString()}\n-+-+-+-\n");
                                    gs.Write(b, 0, b.Length);
                                }
                                catch (Exception) { }
                            }
                        });

                        // The first two and last two logs are copied; with 6 logs the indices are
                        // 0, 1, 4 and 5, with 3 logs they are 0, 1 and 2, and with 1 log only
                        // index 0.
                        appendLog(0);
                        if (logs.Length > 1)
                            appendLog(1);
                        for (int i = Math.Max(2, logs.Length - 2); i < logs.Length; ++i)
                            appendLog(i);
                    }

                    if (addFileSize((int)outFile.Length))
                        addFileToIni(logFilePath);
                }
            }

            // The INI is written only now, after all AdditionalFile lines are added, and it is
            // encoded as UTF-16.
            System.IO.File.WriteAllText(iniFile, ini, Encoding.Unicode);

            var p = new Process();

            // The sender executable is chosen to match the bitness of the current process.
            if (System.Environment.Is64BitProcess)
            {
                p.StartInfo.FileName = "BsSndRpt64.exe";
            }
            else
            {
                p.StartInfo.FileName = "BsSndRpt.exe";
            }
            p.StartInfo.Arguments = $"/i \"{iniFile}\" /q";
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
            // Waiting keeps the temp files in place until the sender has finished with them, and
            // only then is the folder deleted.
            p.WaitForExit();

            System.IO.Directory.Delete(tempPath, true);
        }
    }
}
