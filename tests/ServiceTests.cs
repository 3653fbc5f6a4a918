// The background service: ArgvToCommandLine over the Shell32 stand-in, and
// WindowsService.exe under mono-service fed status-window commands on its standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using WindowsService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random temp tree.
    /// Dispose kills the service processes recorded in started that are still running, then deletes
    /// the tree recursively.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Resolved two levels above the test assembly's folder; every started service runs from
        /// here, or from a partial copy of it.
        /// </summary>
        static readonly string install = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../install"));
        readonly string temp = Path.Combine(Path.GetTempPath(), "ServiceTests_" + Path.GetRandomFileName());
        readonly List<Process> started = new List<Process>();
        readonly string data;

        public ServiceTests()
        {
            // The service's data folder under the XDG_DATA_HOME that start sets: its logs, the
            // login file and the update file all live here.
            data = Path.Combine(temp, "xdg", "ZaldeVio");
            Directory.CreateDirectory(data);
            // Becomes the service's TMPDIR; the update test looks here for the folder
            // UpdateHelper.exe was extracted to.
            Directory.CreateDirectory(Path.Combine(temp, "tmp"));
        }

        public void Dispose()
        {
            // Only live processes are killed, because Process.Kill throws on one that has exited,
            // which would skip the deletion below.
            foreach (Process process in started.Where(p => !p.HasExited))
                process.Kill();
            Directory.Delete(temp, true);
        }

        string serviceLog
        {
            get
            {
                // Returns an empty string until the log exists, so polling conditions can call
                // Contains without checking for the file first.
                string path = Path.Combine(data, "logs", "service.log");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        /// <summary>
        /// Polls up to 200 times at 100 ms, about 20 seconds, stopping early once condition holds.
        /// The last call re-evaluates it, so false means the time ran out.
        /// </summary>
        static bool waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        // Starts the service from dir in the foreground (--debug keeps its standard input), with every
        // setting pointed into this test's temp folder; waits for the status window when asked.
        Process start(string dir, bool window = true)
        {
            // -l: puts mono-service's lock file inside temp; the crash test checks that it is gone
            // after shutdown.
            var info = new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(temp, "lock") + " WindowsService.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
            // HOME, XDG_DATA_HOME and TMPDIR keep every file the service writes inside temp.
            // MONO_EVENTLOG_TYPE makes Mono's event log write entries as local files under evlog,
            // which the last test reads.
            info.EnvironmentVariables["HOME"] = temp;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(temp, "xdg");
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(temp, "tmp");
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(temp, "evlog");
            info.EnvironmentVariables["BUGSPLAT_OUTBOX"] = Path.Combine(temp, "outbox");
            info.EnvironmentVariables["ZALDEVIO_BUGSPLAT_VENDOR"] = "vendor";
            info.EnvironmentVariables["ZALDEVIO_MSI_DIR"] = Path.Combine(temp, "msi");
            Process service = Process.Start(info);
            started.Add(service);
            // With window true, this fails unless the log records the status window's console
            // process within waitFor's timeout; with false it passes at once.
            Assert.True(!window || waitFor(() => serviceLog.Contains("started: service ./zaldevioconsole.exe")));
            return service;
        }

        // mono-service stops a service only on SIGTERM/SIGINT; it then exits with 0 whatever ExitCode is.
        static void terminate(Process service)
        {
            // Sends SIGTERM through the kill command, then requires the service to exit within 10
            // seconds.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(10000));
        }

        [Fact]
        public void ArgvToCommandLineQuotesEveryArgumentSoItComesBack()
        {
            // Every argument is quoted, the empty one included. A quote becomes backslash-quote.
            // Backslashes before a quote are doubled, plus one more to escape it (f\"g gives
            // f\\\"g). A trailing backslash is doubled before the closing quote (e\ gives e\\). A
            // lone backslash elsewhere stays as is (h\i).
            Assert.Equal(@"""-aoa"" ""a b"" """" ""c\""d"" ""e\\"" ""f\\\""g"" ""h\i""",
                Service.ArgvToCommandLine(new[] { "-aoa", "a b", "", "c\"d", "e\\", "f\\\"g", "h\\i" }));
        }

        [Fact]
        public void ArgvToCommandLineThrowsWhenCommandLineToArgvWGivesSomethingElse()
        {
            // An empty command line gives back the program's own path.
            Assert.Throws<ArgumentException>(() => Service.ArgvToCommandLine(new string[0]));
            // A NUL ends the UTF-16 string.
            Assert.Throws<ArgumentException>(() => Service.ArgvToCommandLine(new[] { "a", "b\0c" }));
            // The program name ends at the next quote; backslashes do not escape there.
            Assert.Throws<ArgumentException>(() => Service.ArgvToCommandLine(new[] { "a\\\"b", "c" }));
        }

        [Fact]
        public void CrashThenExitCommandsReachTheService()
        {
            // The client value in the login file must reach the report as User=acme.
            File.WriteAllText(Path.Combine(data, "login"), "host=h\nuser=alice\nclient=acme\nsso=0\n");
            string dumpFile = Path.Combine(temp, "crash.dmp");
            // 600 bytes; the byte cast wraps, so 256 becomes 0 again, and the copy in the report
            // is compared byte for byte.
            byte[] dump = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(dumpFile, dump);

            Process service = start(install);
            // An unknown line is ignored; the crash message is the rest of the line.
            service.StandardInput.Write("bogus 1\ncrash 3 " + dumpFile + " two  words\nexit 5\n");
            // Redirected standard input is buffered; without Flush the commands may never reach
            // the service.
            service.StandardInput.Flush();
            // stdin stays open: deleting the window must end the reader without end of input.
            Assert.True(waitFor(() => serviceLog.Contains("status window deleted")));

            // Single requires exactly one report folder in the outbox.
            string report = Directory.GetDirectories(Path.Combine(temp, "outbox")).Single();
            Assert.Equal(dump, File.ReadAllBytes(Directory.GetFiles(report, "*.dmp").Single()));
            string[] ini = File.ReadAllLines(Path.Combine(report, "report.ini"));
            Assert.Contains("UserDescription=two  words", ini);
            Assert.Contains("User=acme", ini);
            // The console output is stored gzip-compressed; the crash command must appear in it
            // with the dump path.
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(Path.Combine(report, "ConsoleOutput.txt.gz")), CompressionMode.Decompress)))
                Assert.Contains("command: crash 3 " + dumpFile, reader.ReadToEnd());

            terminate(service);
            Assert.Equal(0, service.ExitCode);
            // The lock file's absence shows that the service shut down through mono-service's
            // normal path.
            Assert.False(File.Exists(Path.Combine(temp, "lock")));
        }

        [Fact]
        public void UpdateCommandExtractsThePackageAndStartsUpdateHelper()
        {
            // The space in the folder name means the package path must keep working on its way to
            // extraction.
            string package = Path.Combine(temp, "pkg dir");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "ZaldeVio.msi"), "ProductVersion=9.9.9\n");
            // -bd turns off the archiver's progress indicator; standard output is redirected so it
            // stays out of the test output.
            var zip = new ProcessStartInfo("7z", "a -bd update.7z ZaldeVio.msi") { WorkingDirectory = package, UseShellExecute = false, RedirectStandardOutput = true };
            Process.Start(zip).WaitForExit();

            Process service = start(install);
            service.StandardInput.Write("update 1234 " + Path.Combine(package, "update.7z") + "\n");
            service.StandardInput.Flush();
            // The update handler ends the service process.
            Assert.True(service.WaitForExit(20000));
            Assert.Equal(0, service.ExitCode);

            // The number given with the update command ends up in the data folder's update file.
            Assert.Equal("1234", File.ReadAllText(Path.Combine(data, "update")).Trim());
            // Single requires exactly one folder under tmp that holds the extracted helper.
            string helper = Directory.GetDirectories(Path.Combine(temp, "tmp")).Single(d => File.Exists(Path.Combine(d, "UpdateHelper.exe")));
            Assert.True(File.Exists(Path.Combine(helper, "UpdateHelper.exe.config")));
            Assert.Equal("ProductVersion=9.9.9\n", File.ReadAllText(Path.Combine(helper, "ZaldeVio.msi")));
            // Started with /log-file, UpdateHelper writes its log (here: no installation found).
            string updaterLogs = Path.Combine(data, "logs", "Updater");
            Assert.True(waitFor(() => Directory.Exists(updaterLogs) && Directory.GetFiles(updaterLogs).Any(f => new FileInfo(f).Length > 0)));
            Thread.Sleep(500); // lets UpdateHelper end before Dispose deletes its folder
        }

        [Fact]
        public void WithoutTheRuntimeLoaderTheEventLogGetsTheOldITunesError()
        {
            // Only three of the installed files are copied, so the runtime loader is absent from
            // this folder.
            string dir = Path.Combine(temp, "install");
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { "WindowsService.exe", "SharedCS.dll", "libZaldeVioUISupportShim.so" })
                File.Copy(Path.Combine(install, file), Path.Combine(dir, file));

            // window is false because no status window is expected, and waiting for one would fail
            // the test.
            Process service = start(dir, false);
            string log = Path.Combine(temp, "evlog", "Application");
            // Each event log entry is a file under evlog/Application; this waits until one of them
            // holds the expected message.
            Assert.True(waitFor(() => Directory.Exists(log) && Directory.GetFiles(log).Any(f => File.ReadAllText(f).Contains("iTunes"))));
            terminate(service);

            // Single also requires that exactly one entry was written.
            string entry = File.ReadAllText(Directory.GetFiles(log).Single());
            Assert.Contains("Source: ZaldeVio Launchpad Background Service", entry);
            Assert.Contains("EntryType: 1", entry);
            Assert.Contains("Category: 1", entry);
            Assert.Contains("The program failed to load.  This is usually due to an old iTunes installation.", entry);
            // The service stops there: no status window is opened against the missing libraries.
            Assert.DoesNotContain("started: service", serviceLog);
        }
    }
}
