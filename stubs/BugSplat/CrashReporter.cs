// Stand-in for BugSplat's .NET CrashReporter: the members TalvoRa calls. A crash raises
// exceptionHandled, then delivers a report into the outbox (Outbox.cs) with the exception's
// full text in exception.txt next to report.ini.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BugSplat
{
    public static class CrashReporter
    {
        public delegate void Callback(Exception e);

        public static event Callback exceptionHandled;

        public static bool QuietMode { get; set; }
        public static string Email { get; set; }
        public static string User { get; set; }
        public static string UserDescription { get; set; }
        public static List<string> AdditionalFiles { get; set; } = new List<string>();

        private static string database;
        private static string application;
        private static string version;

        public static void Init(string database, string application, string version)
        {
            CrashReporter.database = database;
            CrashReporter.application = application;
            CrashReporter.version = version;
        }

        public static void AppDomainUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            report(args.ExceptionObject);
        }

        public static void ApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            report(e.Exception);
        }

        public static void TaskSchedulerUnobservedTaskExceptionHandler(object sender, UnobservedTaskExceptionEventArgs e)
        {
            report(e.Exception);
        }

        private static void report(object exception)
        {
            exceptionHandled?.Invoke(exception as Exception);
            var fields = new Dictionary<string, string>
            {
                { "Vendor", database },
                { "Application", application },
                { "Version", version },
                { "User", User },
                { "Email", Email },
                { "UserDescription", UserDescription },
                { "QuietMode", QuietMode.ToString() },
                { "Exception", exception.ToString().Split('\n')[0] },
            };
            var files = AdditionalFiles.Select((file, i) => new KeyValuePair<string, string>("AdditionalFile" + i, file));
            string folder = Outbox.deliver(fields, files);
            File.WriteAllText(Path.Combine(folder, "exception.txt"), exception.ToString());
        }
    }
}
