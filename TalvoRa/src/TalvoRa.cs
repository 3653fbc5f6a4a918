/*
 * Sets up BugSplat crash reporting for the process and exposes setters for its report fields.
 * loadBugSplat routes the three process-wide exception events through BugSplatWrapper instead of
 * straight to the reporter, and subscribes onCrash so each report picks up this run's log files.
 */
using BugSplat;
using SharedCS;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalvoRa {
    public class TalvoRa {
        public static void loadBugSplat(string database, string application, string version, bool QuietMode) {
            BugSplat.CrashReporter.Init(database, application, version);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(BugSplatWrapper.AppDomainUnhandledExceptionHandler);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(BugSplatWrapper.ApplicationThreadException);
            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(BugSplatWrapper.TaskSchedulerUnobservedTaskExceptionHandler);
            // onCrash runs on the reporter's exceptionHandled callback, so the file list is
            // rebuilt for each report.
            BugSplat.CrashReporter.exceptionHandled += new BugSplat.CrashReporter.Callback(onCrash);
            BugSplat.CrashReporter.QuietMode = QuietMode;
        }
        public static void onCrash(Exception e) {
            string newlogspath = Path.Combine(SharedCS.Environment.dataStoragePath, "logs");
            var GCLogs = new DirectoryInfo(newlogspath);
            var start_time = Process.GetCurrentProcess().StartTime;
            // Only logs written since this process started are kept; for example, a log last
            // modified before the start time is left out. This replaces any list given to
            // setAdditionalFiles.
            BugSplat.CrashReporter.AdditionalFiles = GCLogs.GetFiles().Where(log => log.LastWriteTime >= start_time).Select(log => log.FullName).ToList();
        }
        public static void setEmail(string email) {
            BugSplat.CrashReporter.Email = email;
        }
        public static void setUser(string user) {
            BugSplat.CrashReporter.User = user;
        }
        public static void setUserDescription(string userDescription) {
            BugSplat.CrashReporter.UserDescription = userDescription;
        }
        public static void setAdditionalFiles(List<string> additionalFiles) {
            BugSplat.CrashReporter.AdditionalFiles = additionalFiles;
        }
        /// <summary>
        /// Has the same effect as passing true for QuietMode to loadBugSplat.
        /// </summary>
        public static void makeQuiet() {
            BugSplat.CrashReporter.QuietMode = true;
        }
    }
}
