// Crash reports: TalvoRa through BugSplat.CrashReporter, SharedCS.BugSplat.sendCrashReport
// through the sender BsSndRpt64.exe. Both deliver into BUGSPLAT_OUTBOX.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test gets its own temp folder holding the outbox and a fake XDG data root. The
    /// constructor points the environment at that folder, and Dispose restores the working folder
    /// and deletes it. Because xUnit builds a new instance for every test, each test starts with an
    /// empty outbox, which report() depends on.
    /// </summary>
    public class CrashReportTests : IDisposable
    {
        /// <summary>
        /// Resolved from the test binary's base folder, two levels up, so it does not depend on the
        /// current working folder.
        /// </summary>
        static readonly string install = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../install"));
        readonly string temp = Path.Combine(Path.GetTempPath(), "CrashReportTests_" + Path.GetRandomFileName());
        readonly string cwd = Directory.GetCurrentDirectory();
        readonly string outbox, logs;

        public CrashReportTests()
        {
            outbox = Path.Combine(temp, "outbox");
            // Log files placed here under XDG_DATA_HOME are the ones the tests expect to come back
            // as attachments.
            logs = Path.Combine(temp, "xdg", "ZaldeVio", "logs");
            Directory.CreateDirectory(logs);
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "xdg"));
            System.Environment.SetEnvironmentVariable("BUGSPLAT_OUTBOX", outbox);
        }

        public void Dispose()
        {
            // Only send() sets the vendor variable, so it is cleared here to keep it from reaching
            // later tests in the same process.
            System.Environment.SetEnvironmentVariable("ZALDEVIO_BUGSPLAT_VENDOR", null);
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(temp, true);
        }

        // The one report in the outbox: its report.ini fields; folder holds its files.
        Dictionary<string, string> report(out string folder)
        {
            // Single throws on zero or on several report folders, so a crash that produced no
            // report, or two, fails the test here.
            folder = Directory.GetDirectories(outbox).Single();
            // Each line is split at its first '=', so values that contain '=' stay whole. The
            // "[BugSplat]" header has no '=' and is skipped. A repeated key would make
            // ToDictionary throw.
            return File.ReadAllLines(Path.Combine(folder, "report.ini")).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        /// <summary>
        /// The assertions expect sendCrashReport's attachments to be gzip-compressed text.
        /// </summary>
        static string gunzip(string path)
        {
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Runs inside a separate AppDomain through DoCallBack, hence static with no captured
        /// state. Application.OnThreadException raises the ThreadException event that the hooked
        /// handlers receive.
        /// </summary>
        static void crashInTalvoRa()
        {
            TalvoRa.TalvoRa.loadBugSplat("db", "app", "1.2.3", true);
            TalvoRa.TalvoRa.setEmail("e@x");
            TalvoRa.TalvoRa.setUser("u");
            TalvoRa.TalvoRa.setUserDescription("d");
            Application.OnThreadException(new InvalidOperationException("boom"));
        }

        [Fact]
        public void TalvoRaCrashIsReportedWithLogsSinceStartAndUser()
        {
            File.WriteAllText(Path.Combine(logs, "old.log"), "older session");
            // Dated one minute before this test process started, so only new.log counts as written
            // during this session.
            File.SetLastWriteTime(Path.Combine(logs, "old.log"), Process.GetCurrentProcess().StartTime.AddMinutes(-1));
            File.WriteAllText(Path.Combine(logs, "new.log"), "this session");
            // Its own AppDomain, so the handlers TalvoRa hooks stay out of the other tests.
            var domain = AppDomain.CreateDomain("TalvoRa", null, AppDomain.CurrentDomain.SetupInformation);
            // Unloading in finally releases the domain even when the crash escapes DoCallBack.
            try { domain.DoCallBack(crashInTalvoRa); } finally { AppDomain.Unload(domain); }

            var r = report(out string folder);
            // The expected values mirror the arguments and setters in crashInTalvoRa. "True" is
            // the quiet flag passed to loadBugSplat.
            Assert.Equal(new[] { "db", "app", "1.2.3", "u", "e@x", "d", "True" },
                new[] { "Vendor", "Application", "Version", "User", "Email", "UserDescription", "QuietMode" }.Select(k => r[k]));
            Assert.Contains("boom", r["Exception"]);
            Assert.Equal("new.log", r["AdditionalFile0"]);
            // No second attachment, so old.log was left out.
            Assert.False(r.ContainsKey("AdditionalFile1"));
            Assert.Equal("this session", File.ReadAllText(Path.Combine(folder, "new.log")));
        }

        static void crashWhileReporterThrowsItsTerminationException()
        {
            int reports = 0;
            // The counter lives in the child domain, and SetData publishes it so the test can read
            // it with GetData. The handler throws after counting, so a second reporter call would
            // show up as 2.
            BugSplat.CrashReporter.exceptionHandled += e => { AppDomain.CurrentDomain.SetData("reports", ++reports); throw new OperationCanceledException("termination"); };
            TalvoRa.TalvoRa.loadBugSplat("db", "app", "1.2.3", true);
            Application.OnThreadException(new InvalidOperationException("boom"));
        }

        [Fact]
        public void TalvoRaCallsTheReporterOnceAndKeepsItsTerminationExceptionIn()
        {
            var domain = AppDomain.CreateDomain("TalvoRa", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(crashWhileReporterThrowsItsTerminationException);
                // Reached only if DoCallBack returned without the termination exception escaping.
                Assert.Equal(1, domain.GetData("reports"));
            }
            finally { AppDomain.Unload(domain); }
        }

        void send(byte[] dump)
        {
            // Supplies the Vendor field that the test expects as "vendor".
            System.Environment.SetEnvironmentVariable("ZALDEVIO_BUGSPLAT_VENDOR", "vendor");
            // sendCrashReport starts BsSndRpt64.exe from the current folder.
            Directory.SetCurrentDirectory(install);
            // Written after the start time passed below, which is one minute ago, so this log is
            // expected as an attachment.
            File.WriteAllText(Path.Combine(logs, "a.log"), "log line");
            // Expected mapping: "client" becomes Email, "Org/A" becomes User "Org_A", and the
            // two-line description becomes one line with a space.
            SharedCS.BugSplat.sendCrashReport(dump, "client", "user", "Org/A", "console line", "deps", "devs", DateTime.Now.AddMinutes(-1), "line1\nline2");
        }

        [Fact]
        public void SentReportArrivesWithIniFieldsAndAttachments()
        {
            send(new byte[] { 1, 2, 3 });

            var r = report(out string folder);
            // Neither "zaldevioconsole" nor "True" is passed by the test; the expected Application
            // and QuietMode values come from sendCrashReport and the sender.
            Assert.Equal(new[] { "vendor", "zaldevioconsole", "Org_A", "client", "line1 line2", "True" },
                new[] { "Vendor", "Application", "User", "Email", "UserDescription", "QuietMode" }.Select(k => r[k]));
            // MiniDump names a file inside the report folder, and its bytes must match the dump
            // exactly.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, r["MiniDump"])));
            Assert.Contains("console line", gunzip(Path.Combine(folder, r["AdditionalFile0"])));
            Assert.Contains("log line", gunzip(Path.Combine(folder, r["AdditionalFile1"])));
        }

        // The dump counts half: 20 MiB skips building the attachments, 2 bytes less leaves no room.
        [Theory]
        [InlineData(20 * 1024 * 1024)]
        [InlineData(20 * 1024 * 1024 - 2)]
        public void DumpUsingUpTheBudgetIsSentWithoutAttachments(int size)
        {
            send(new byte[size]);

            var r = report(out string folder);
            // Even when the attachments are dropped, the dump itself still arrives at its full
            // size.
            Assert.Equal(size, new FileInfo(Path.Combine(folder, r["MiniDump"])).Length);
            Assert.DoesNotContain(r.Keys, k => k.StartsWith("AdditionalFile"));
        }
    }
}
