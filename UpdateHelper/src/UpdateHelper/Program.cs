/*
 * Updater entry point: it parses its command line, finds the existing installation in the registry
 * and installs a newer MSI package over it. For a machine-wide install with
 * /allow-service-install, it starts the "ZaldeVio Update Service" with the package path and polls
 * the products under GCUpgradeGuid until the list shows the update or five minutes pass. Otherwise
 * it opens the package, signals the parent over an anonymous pipe and installs it itself through
 * the UpdateHelper.MSI wrappers. Whether the install succeeds or fails, it then restarts the
 * service or the launcher with --is-normal-restart. With /log-file, errors go to updater_log.txt;
 * install errors are rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using UpdateHelper.MSI;

namespace UpdateHelper
{
    public static class Program
    {
        /// <summary>
        /// MSI upgrade code whose installed products waitForUpdate lists and compares.
        /// </summary>
        public static readonly Guid GCUpgradeGuid = new Guid("{9E8E3092-F3CA-4A22-8134-E1822228D211}");
        /// <summary>
        /// waitForUpdate stops polling after this long and returns without an error.
        /// </summary>
        private static readonly TimeSpan elevationTimeout = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Computed once, when the type is first used, so the folder follows the shared-data
        /// registry setting at that moment.
        /// </summary>
        public static readonly string log_dir = Path.GetFullPath(Path.Combine(SharedCS.InternalEnvironment.dataStoragePath, "logs/Updater/"));
        public static readonly string log_path = Path.GetFullPath(Path.Combine(log_dir, "updater_log.txt"));

        private static void logAppend(string text)
        {
            // Null or empty text is skipped, and each call ends with a newline so that one call
            // adds one record; text is written as UTF-16 (Encoding.Unicode).
            if (string.IsNullOrEmpty(text)) return;
            if (!text.EndsWith("\n"))
                text += "\n";
            File.AppendAllText(log_path, text, System.Text.Encoding.Unicode);
        }

        // getInstallDir checks for previous installation in the user's account or all users
        private static string getInstallDir(out bool machine_install)
        {
            Func<string, string> queryInstallDir = (string reg_path) =>
            {
                return Microsoft.Win32.Registry.GetValue(reg_path + @"\ZaldeVio Solutions\ZaldeVio", "InstallDir", null) as string;
            };
            // Order is 64-bit HKLM, then Wow6432Node, then HKCU, and the first nonempty path wins;
            // both HKLM hits mean a machine install. A missing key gives null, and a value that is
            // not a string becomes null through "as string".
            string install_dir = queryInstallDir(@"HKEY_LOCAL_MACHINE\Software");
            if (!string.IsNullOrEmpty(install_dir))
            {
                machine_install = true;
                return install_dir;
            }
            install_dir = queryInstallDir(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node");
            if (!string.IsNullOrEmpty(install_dir))
            {
                machine_install = true;
                return install_dir;
            }
            install_dir = queryInstallDir(@"HKEY_CURRENT_USER\Software");
            if (!string.IsNullOrEmpty(install_dir))
            {
                machine_install = false;
                return install_dir;
            }
            // No installation found: null, which Main turns into an exception.
            machine_install = false;
            return null;
        }

        /// <summary>
        /// A struct, so run_install and waitForUpdate get copies; changes they make do not reach
        /// Main's opt, although synchronizer, a reference, is shared.
        /// </summary>
        private struct Options
        {
            public string filename;
            public bool start_service;
            public bool start_launchpad;
            public Version current_version;
            public string install_dir;
            public AnonymousPipeClientStream synchronizer;
            public bool log_file;
            public bool call_service;
        };

        private static Options parseCommandLine(string cmdline)
        {
            Options opt = new Options();
            // an option follows a space: on Mono the command line begins with the program's own path, which holds '/'
            int optpos = cmdline.IndexOf(" /") + 1;
            // IndexOf returned -1, so optpos is 0 and no " /" was found.
            if (optpos == 0)
                throw new Exception("Did not find any command-line arguments");
            bool filename_found = false;
            while (!filename_found)
            {
                int sep = cmdline.IndexOf(' ', optpos);
                if (sep == -1)
                    throw new Exception("Missing file parameter");
                string arg = cmdline.Substring(optpos, sep - optpos);
                switch (arg)
                {
                    case "/file":
                        // Everything after "/file " is the filename, quotes included; the loop
                        // ends here.
                        opt.filename = cmdline.Substring(sep + 1);
                        filename_found = true;
                        break;
                    case "/log-file":
                        opt.log_file = true;
                        optpos = sep + 1;
                        break;
                    case "/allow-service-install":
                        opt.call_service = true;
                        optpos = sep + 1;
                        break;
                    case "/start-service":
                        opt.start_service = true;
                        optpos = sep + 1;
                        break;
                    case "/start-launchpad":
                        opt.start_launchpad = true;
                        optpos = sep + 1;
                        break;
                    case "/pipe":
                        int next_space = cmdline.IndexOf(' ', sep + 1);
                        if (next_space == -1)
                            throw new Exception("Missing pipe name");
                        string pipe_name = cmdline.Substring(sep + 1, next_space - sep - 1);
                        // The token is the parent's pipe handle as a string; the client side only
                        // writes.
                        opt.synchronizer = new AnonymousPipeClientStream(PipeDirection.Out, pipe_name);
                        optpos = next_space + 1;
                        break;
                    default:
                        // Any other token throws, including the empty one that two spaces in a row
                        // produce.
                        throw new Exception("Unrecognized option " + arg);
                }
            }
            return opt;
        }

        private static bool run_install(Options opt, Dictionary<string, string> properties)
        {
            // No installer UI is shown. With /log-file, the first install logs to the updater's
            // own log path.
            Global.setUI(InstallUILevel.none);
            if (opt.log_file)
                Global.setLogging(LogMode.verbose | LogMode.extraDebug, log_path, false);
            {
                using (Package pkg = new Package(opt.filename))
                {
                    {
                        Version new_version = pkg.getVersion();
                        if (new_version <= opt.current_version)
                        {
                            throw new Exception("Specified package is not a new version; it will not be installed");
                        }
                    }
                    foreach (KeyValuePair<string, string> kvp in properties)
                    {
                        pkg.setProperty(kvp.Key, kvp.Value);
                    }
                    pkg.install();
                }
            }
            // After a successful install, the package overwrites ZaldeVio.msi in the install
            // folder, and that copy, not the original, is recached with the same properties. A
            // failed copy throws after the install has already finished.
            string cachedMSIPath = Path.Combine(opt.install_dir, "ZaldeVio.msi");
            File.Copy(opt.filename, cachedMSIPath, true);
            if (opt.log_file)
                Global.setLogging(LogMode.verbose | LogMode.extraDebug, log_path, true);
            // recache, otherwise the service might run into issues
            using (Package pkg = new Package(cachedMSIPath))
            {
                foreach (KeyValuePair<string, string> kvp in properties)
                {
                    pkg.setProperty(kvp.Key, kvp.Value);
                }
                pkg.recache();
            }
            // Always true when it returns; failures leave as exceptions.
            return true;
        }

        private static int Main()
        {
            // The current directory becomes the helper's own folder, so the GetFullPath call below
            // resolves a relative /file path against that folder, not against the caller's
            // directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Set before the try so that catch and finally see default flags when parsing throws:
            // no logging and nothing restarted.
            Options opt = new Options();

            try
            {
                try
                {
                    opt = parseCommandLine(Environment.CommandLine);
                    opt.filename = Path.GetFullPath(opt.filename);
                    // The helper's own assembly version stands for the installed version in both
                    // the version check and the uninstall detection.
                    opt.current_version = typeof(Program).Assembly.GetName().Version;
                    if (opt.log_file)
                    {
                        try
                        {
                            Directory.CreateDirectory(log_dir);
                            // Each run truncates the log; when that fails, logging is turned off
                            // instead of aborting.
                            File.WriteAllText(log_path, string.Empty);
                        }
                        catch (Exception)
                        {
                            // can't log, so don't use the log
                            opt.log_file = false;
                        }
                    }
                    bool machine_install;
                    opt.install_dir = getInstallDir(out machine_install);
                    if (string.IsNullOrEmpty(opt.install_dir))
                        throw new Exception("A ZaldeVio installation was not detected.");
                    // The service path is taken only when it is allowed and the install is
                    // machine-wide; per-user installs, or runs without the flag, install in this
                    // process.
                    if (opt.call_service && machine_install)
                    {
                        waitForUpdate(opt);
                    }
                    else
                    {
                        // The package stays open for reading, with FileShare.Read, until
                        // run_install ends, so others can read it but not write or delete it
                        // meanwhile; the pipe is signalled only after this open succeeds.
                        using (FileStream opened = File.Open(opt.filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (opt.synchronizer != null)
                            {
                                // signal
                                try
                                {

                                    // One byte tells the parent to go on; WaitForPipeDrain blocks
                                    // until the parent has read it. A broken pipe is ignored and
                                    // the install still runs.
                                    opt.synchronizer.WriteByte((byte)' ');
                                    opt.synchronizer.WaitForPipeDrain();
                                    opt.synchronizer.Dispose();
                                    opt.synchronizer = null;
                                }
                                catch (IOException)
                                {
                                    // pipe broken, fall through
                                }
                            }
                            // INSTALLDIR keeps the existing folder. ALLUSERS "2" lets
                            // MSIINSTALLPERUSER choose, and an empty MSIINSTALLPERUSER gives a
                            // per-machine install.
                            Dictionary<string, string> properties = new Dictionary<string, string>()
                            {
                                { "INSTALLDIR", opt.install_dir },
                                { "ALLUSERS", "2" },
                                // forces current-user installs if the installation being updated was
                                // per-user,
                                { "MSIINSTALLPERUSER", machine_install ? "" : "1" },
                                { "CLIENTUILEVEL", "3" },
                            };
                            // The return value is ignored; failure arrives as an exception.
                            run_install(opt, properties);
                        }
                    }
                }
                finally
                {
                    // Runs after success or failure. A failed restart is logged and swallowed, so
                    // it never replaces an install error.
                    try
                    {
                        if (opt.start_service)
                        {
                            using (ServiceController controller = new ServiceController("ZaldeVio Service"))
                            {
                                // The argument reaches the service's start arguments, where
                                // StartupOptions reads --is-normal-restart.
                                controller.Start(new string[] { "--is-normal-restart" });
                            }
                        }
                        else if (opt.start_launchpad)
                        {
                            // When no installation was found, install_dir is null and Path.Combine
                            // throws, which the catch below logs.
                            string launcher_path = Path.Combine(opt.install_dir, "ZaldeVio.exe");
                            Process app = new Process
                            {
                                StartInfo =
                                {
                                    FileName = launcher_path,
                                    WorkingDirectory = opt.install_dir,
                                    Arguments = "--is-normal-restart",
                                }
                            };
                            app.Start();
                        }
                    }
                    catch (Exception e)
                    {
                        if (opt.log_file)
                        {
                            try
                            {
                                logAppend(e.ToString());
                            }
                            catch (Exception)
                            {
                                // eat it
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log is written only when /log-file was given and the log file could be
                // reset.
                if (opt.log_file)
                {
                    try
                    {
                        logAppend(ex.ToString());
                    }
                    catch (Exception)
                    {
                        // eat it
                    }
                }
                // Rethrown, so a failed run ends with an unhandled exception and 0 is returned
                // only on success.
                throw;
            }
            return 0;
        }

        /// <summary>
        /// Holds keys found on only one side, together with their values.
        /// </summary>
        public struct DictionaryDifference<Key, Value>
        {
            public Dictionary<Key, Value> removed;
            public Dictionary<Key, Value> added;
        }

        /// <summary>
        /// Compares keys only: a key in both dictionaries is left out even when its values differ.
        /// Example: previous {A:1.0}, current {A:1.0, B:2.0} gives added {B:2.0} and removed {}.
        /// </summary>
        public static DictionaryDifference<Key, Value> symmetricDifference<Key, Value>(Dictionary<Key, Value> previous, Dictionary<Key, Value> current)
        {
            DictionaryDifference<Key, Value> diff = new DictionaryDifference<Key, Value>();
            diff.removed = new Dictionary<Key, Value>();
            diff.added = new Dictionary<Key, Value>();
            foreach (KeyValuePair<Key, Value> kvp in previous)
            {
                if (!current.ContainsKey(kvp.Key))
                    diff.removed.Add(kvp.Key, kvp.Value);
            }
            foreach (KeyValuePair<Key, Value> kvp in current)
            {
                if (!previous.ContainsKey(kvp.Key))
                    diff.added.Add(kvp.Key, kvp.Value);
            }
            return diff;
        }

        /// <summary>
        /// Equal counts plus every key of d1 found in d2 with an equal value means the key sets are
        /// the same; Object.Equals also handles null values.
        /// </summary>
        public static bool sameContents<Key, Value>(Dictionary<Key, Value> d1, Dictionary<Key, Value> d2)
        {
            if (d1.Count != d2.Count)
                return false;
            foreach (KeyValuePair<Key, Value> kvp in d1)
            {
                if (!d2.ContainsKey(kvp.Key))
                    return false;
                if (!Object.Equals(d2[kvp.Key], kvp.Value))
                    return false;
            }
            return true;
        }

        private static void waitForUpdate(Options options)
        {
            // Print to the log if requested.
            Action<string, Dictionary<Guid, Version>> log = (prefix, installs) =>
            {
                if (options.log_file)
                {
                    string str = DateTime.Now.ToString(@"HH\:mm\:ss.fff") + " " + prefix + ":";
                    foreach (var pair in installs)
                    {
                        str += " " + pair.Key.ToString() + "-" + pair.Value?.ToString();
                    }
                    logAppend(str);
                }
            };
            // Snapshot taken before the service starts, so every later difference is measured
            // against it.
            Dictionary<Guid, Version> initialInstalls = Global.getProductsWithUpgradeCode(GCUpgradeGuid);
            log("Initial installs", initialInstalls);
            using (ServiceController controller = new ServiceController("ZaldeVio Update Service"))
            {
                // The package path is the service's only start argument; Start returns without
                // waiting for the update.
                controller.Start(new string[1] { options.filename });
            }
            {
                // Wait until a new version shows up or the update finishes
                bool updatedFirst = false;
                Dictionary<Guid, Version> lastInstalls = initialInstalls;
                {
                    Stopwatch clock = new Stopwatch();
                    // Polls every 100 ms; the stopwatch starts on the first pass. A timeout leaves
                    // quietly, so Main goes on to the restart.
                    while (clock.Elapsed < elevationTimeout)
                    {
                        if (!clock.IsRunning) clock.Start();
                        Dictionary<Guid, Version> currentInstalls = Global.getProductsWithUpgradeCode(GCUpgradeGuid);
                        // Acts only when the list changed since the last poll, but each diff is
                        // taken against the initial snapshot.
                        if (!sameContents(currentInstalls, lastInstalls))
                        {
                            log("New installs", currentInstalls);
                            lastInstalls = currentInstalls;
                            DictionaryDifference<Guid, Version> diff = symmetricDifference(initialInstalls, currentInstalls);
                            // A product code absent at the start means the new version is in
                            // place.
                            if (diff.added.Count > 0)
                            {
                                // a new version has been installed
                                break;
                            }
                            // Trace: initial {P:2.3}. A poll showing {} removes P:2.3, and when
                            // 2.3 is this helper's version, updatedFirst is set. A later poll
                            // showing {P:…} again has no removals, so the loop ends; a new product
                            // code would already have ended it through added.
                            if (diff.removed.Count == 0)
                            {
                                if (updatedFirst)
                                {
                                    break;
                                }
                            }
                            else if (!updatedFirst)
                            {
                                // our current version is being uninstalled
                                foreach (KeyValuePair<Guid, Version> pair in diff.removed)
                                {
                                    // Version == compares by value, so only the removal of this
                                    // helper's own version counts as the update starting.
                                    if (pair.Value == options.current_version)
                                    {
                                        updatedFirst = true;
                                    }
                                }
                            }
                        }
                        Thread.Sleep(100);
                    }
                    log("Final installs", lastInstalls);
                    Thread.Sleep(500);
                }
            }
        }
    }
}
