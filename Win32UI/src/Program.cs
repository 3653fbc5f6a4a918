/*
 * Starts the launcher's Windows Forms UI. Main stops critical-error dialogs, pins the working
 * directory to the executable's folder, and uses a named mutex so that a second copy only signals
 * the running one through a named semaphore and exits. It then opens the per-user configuration,
 * deleting a corrupt config file and retrying until it opens, and runs a one-time settings
 * upgrade. Native libraries are set up through the loader DLL, and crash reporting is wired in
 * when a vendor is set, before logging starts and the main form runs. Fatal startup failures go
 * through the two Die helpers, which show a message box and exit with code 1.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using SharedCS;
using ZaldeVioUIHelper = SharedCS.ZaldeVioUIHelper;

namespace Win32UI
{
    static class Program
    {
        // Explicitly make P/Invoke calls to kernel32
        internal static class NativeMethods
        {
            internal const int SEM_FAILCRITICALERRORS = 0x0001;
            /// <summary>
            /// A relative name resolved by the normal DLL search, which is why Main sets the
            /// current directory before the first loader call.
            /// </summary>
            internal const String LOADER_DLL = "AppleRuntimeLoader.dll";

            // Kernel 32 functions

            [DllImport("kernel32.dll")]
            internal static extern int GetErrorMode();
            [DllImport("kernel32.dll")]
            internal static extern int SetErrorMode(int mode);

            // AppleRuntimeLoader functions

            [DllImport(LOADER_DLL, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr setup_dlls();

            /// <summary>
            /// Signature of the native exception filter; the filter built in Main always returns 0.
            /// </summary>
            internal delegate int UnhandledExceptionFilterType(IntPtr exceptionInfo);

            /// <summary>
            /// Native code is handed a pointer to a managed delegate, so the caller must keep that
            /// delegate reachable for as long as the handler may fire.
            /// </summary>
            [DllImport(LOADER_DLL, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void install_seh_handler([In] UnhandledExceptionFilterType handler);

            /// <summary>
            /// Fills the caller's buffer with an error's text; SizeParamIndex = 2 makes the third
            /// argument the buffer length used for marshalling.
            /// </summary>
            [DllImport(LOADER_DLL, CallingConvention = CallingConvention.Cdecl)]
            internal static extern UIntPtr copy_error([In] IntPtr error, [Out, MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [In] UIntPtr size);

            /// <summary>
            /// Frees an error handle from setup_dlls; read its text with copy_error first.
            /// </summary>
            [DllImport(LOADER_DLL, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void delete_error([In] IntPtr error);
        }
        /// <summary>
        /// Windows Forms and its message boxes need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            // Set the SEM_FAILCRITICALERRORS flag
            // This prevents Windows from popping up dialogs on loader failures
            int old_flags = NativeMethods.GetErrorMode();
            // The flag is added only when missing, and other bits are kept: for example, old_flags
            // 0x8002 becomes 0x8003.
            if ((old_flags & NativeMethods.SEM_FAILCRITICALERRORS) != NativeMethods.SEM_FAILCRITICALERRORS)
            {
                NativeMethods.SetErrorMode(old_flags | NativeMethods.SEM_FAILCRITICALERRORS);
            }

            // Make sure that the current directory is always the one containing the executable
            // https://blogs.msdn.microsoft.com/jaredpar/2007/03/19/why-is-environment-currentdirectory-c-windows-system32/
            string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Relative loads below, such as the loader and TalvoRa.dll via CurrentDirectory,
            // depend on this directory.
            if (exeDir != null)
            {
                // Skipped when the assembly location gives no directory, leaving the inherited
                // directory in place.
                Directory.SetCurrentDirectory(exeDir);
            }

            /* see https://docs.microsoft.com/en-us/dotnet/framework/winforms/controls/use-a-mutex-to-detect-multiple-instances-of-a-form */
            using (Mutex mutex = new Mutex(false, "{ef6f668c-a72d-4202-8499-2411c9f24c95}"))
            {
                // SetCompatibleTextRenderingDefault throws if a window already exists, so both
                // calls come before any form is shown.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                /* Check for multiple instances */
                try
                {
                    // Failing to get the mutex within 100 ms is taken to mean another instance
                    // holds it.
                    bool isLaunchpadRunning = !mutex.WaitOne(TimeSpan.FromMilliseconds(100));
                    if (isLaunchpadRunning)
                    {
                        try
                        {
                            // Ask the running instance to raise its window
                            Semaphore raiseSemaphore = Semaphore.OpenExisting("{16cd2d71-08a3-4467-9cb6-3353df61c96d}");
                            // If the semaphore is already full, or no running instance created it,
                            // the exception is ignored; this process exits either way.
                            raiseSemaphore.Release();
                        }
                        catch (SemaphoreFullException)
                        {
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                        }
                        return;
                    }
                }
                catch (AbandonedMutexException)
                {
                    /* We got ownership, monitoring process quit without releasing the mutex */
                    /* Fallthrough */
                }

                // Try to load the configuration
                while (true) {
                    try {
                        // The result is thrown away: the call only checks that the config loads,
                        // and the loop ends only once it does.
                        ConfigurationManager.OpenExeConfiguration (ConfigurationUserLevel.PerUserRoamingAndLocal);
                        break;
                    } catch (ConfigurationException ex) {
                        // If the config file is corrupt, attempt repairs
                        string filename = ex.Filename;
                        // If the filename is empty, check the inner exception. Sometimes it's specified there
                        if (string.IsNullOrEmpty (filename)) {
                            // Some failures report the file only on a nested
                            // ConfigurationException, so one level of inner exception is checked.
                            var config_except = ex.InnerException as ConfigurationException;
                            if (config_except != null) {
                                filename = config_except.Filename;
                            }
                        }

                        // Die if it's not anywhere to be found
                        if (string.IsNullOrEmpty (filename)) {
                            // With no file to remove, the retry loop could never succeed, so the
                            // process exits.
                            MessageBox.Show("ZaldeVio's configuration is corrupt, and cannot be automatically repaired.");
                            System.Environment.Exit(1);
                        }
                        // The broken file is renamed to a random name in the same folder and then
                        // deleted, discarding its contents so the next pass can open the config
                        // again.
                        var rename_path = Path.Combine (Path.GetDirectoryName (filename), Path.GetRandomFileName ());
                        File.Move (filename, rename_path);
                        File.Delete (rename_path);
                    }
                }

                // A failed upgrade is swallowed, and the flag is cleared and saved regardless, so
                // the upgrade is tried only once.
                if (Properties.Settings.Default.CallUpgrade)
                {
                    try
                    {
                        Properties.Settings.Default.Upgrade();
                    }
                    catch (ConfigurationException) { }
                    Properties.Settings.Default.CallUpgrade = false;
                    Properties.Settings.Default.Save();
                }
                // Declared outside the try so the delegate can be kept alive after Application.Run
                // returns.
                NativeMethods.UnhandledExceptionFilterType seh_filter = null;
                try
                {
                    // A non-zero result is an error handle that this code must free.
                    IntPtr error = NativeMethods.setup_dlls();
                    if (error != IntPtr.Zero)
                    {
                        // The text is copied before delete_error releases the handle it comes
                        // from.
                        String message = StringCopy.copyString<IntPtr>(NativeMethods.copy_error, error);
                        NativeMethods.delete_error(error);
                        // One particular module name in the error text picks a dialog with its own
                        // download link; any other error shows the full message.
                        if (message.IndexOf("APSDaemon_main.dll", StringComparison.InvariantCulture) != -1)
                        {
                            DieWithNoItunesMessage("The Launchpad failed to start due to an issue with iTunes.  There's a fix available from Microsoft that may be required.  Would you like to download and install this component now?", "https://www.microsoft.com/en-us/download/details.aspx?id=48145");
                        }
                        else
                        {
                            DieWithNoItunesMessage("The program failed to load due to a library issue.  This is usually caused by a faulty iTunes installation.  More information follows below.  Would you like to upgrade iTunes?\n\n\n" + message);
                        }
                    }
                }
                catch (DllNotFoundException)
                {
                    // Thrown when the loader DLL itself, or an entry point's module, cannot be
                    // found.
                    DieWithNoItunesMessage("The program failed to load.  This is usually due to an old iTunes installation.  Would you like to upgrade iTunes?");
                }

                // A null vendor skips all crash-report setup.
                String bugsplat_vendor = ZaldeVioUIHelper.GCStatusView.bugsplatVendor;
                if (bugsplat_vendor != null)
                {
                    try
                    {
                        // Loaded by absolute path from the directory set at the top of Main.
                        var talvora = Assembly.LoadFile(Path.Combine(System.Environment.CurrentDirectory, "TalvoRa.dll"));
                        var setupType = talvora.GetType("TalvoRa.TalvoRa");
                        // Called through reflection as a public static method, with the vendor,
                        // app name, the library's own version and false.
                        setupType.InvokeMember("loadBugSplat", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new Object[] { bugsplat_vendor, "ZaldeVio Launchpad", talvora.GetName().Version.ToString(), false });

                        // Stored in a static field and kept alive at the end of Main so the filter
                        // below can reach it.
                        MiniDmpSender.sender = MiniDmpSender.CreatePassive(bugsplat_vendor, "ZaldeVio Launchpad", typeof(Program).Assembly.GetName().Version.ToString());
                        // Writes a crash report and returns 0, leaving the exception for any later
                        // handler.
                        seh_filter = delegate (IntPtr exceptionInfo)
                        {
                            MiniDmpSender.sender.createReport(exceptionInfo);

                            // We don't have the answers about what to do here, so just return
                            // EXCEPTION_CONTINUE_SEARCH, argue later.
                            return 0;
                        };
                        // The native handler is installed only on this path; on the fallback below
                        // seh_filter stays null.
                        NativeMethods.install_seh_handler(seh_filter);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        DieWithMessage("The program failed to load because a required internal component is missing. [TalvoRa.dll]");
                    }
                    catch (System.BadImageFormatException)
                    {
                        // Couldn't load it for some reason, try loading the DLL functions instead
                        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException, false);
                        // Fallback when TalvoRa.dll cannot be loaded: no native filter is
                        // installed, and Windows Forms is set to let unhandled exceptions throw
                        // rather than show its own dialog.
                        MiniDmpSender.sender = new MiniDmpSender(bugsplat_vendor, "ZaldeVio Launchpad", typeof(Program).Assembly.GetName().Version.ToString(), false);
                    }
                }
                // Logging starts only after native setup and crash reporting have succeeded or
                // exited.
                SharedCS.ZaldeVioUIHelper.Log.Init ();

                // Blocks until the main form closes; the restart flag comes from the command-line
                // arguments.
                Application.Run(new Launchpad(new StartupOptions(args).IsNormalRestart));
                // Keeps the sender and the filter delegate reachable for the whole message loop,
                // so the native handler never calls a collected delegate.
                GC.KeepAlive(MiniDmpSender.sender);
                GC.KeepAlive(seh_filter);
            }
        }

        /// <summary>
        /// Yes opens yes_url through openDocument; whatever the answer, the process then exits with
        /// code 1, so this never returns.
        /// </summary>
        static void DieWithNoItunesMessage(string message, string yes_url = "https://www.launcher-help.example/docs/1855", MessageBoxButtons buttons = MessageBoxButtons.YesNo)
        {
            if (MessageBox.Show(message, "iTunes not found", buttons) == DialogResult.Yes)
            {
                SharedCS.Environment.openDocument(yes_url);
            }
            System.Environment.Exit(1);
        }

        /// <summary>
        /// Shows only an OK button and always exits with code 1.
        /// </summary>
        static void DieWithMessage(string message)
        {
            MessageBox.Show(message, "Startup Error", MessageBoxButtons.OK);
            System.Environment.Exit(1);
        }
    }

}
