using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using SharedCS;
using WindowsService.ZaldeVioUI;
using Environment = SharedCS.Environment;
using ZaldeVioUIHelper = SharedCS.ZaldeVioUIHelper;

namespace WindowsService {
public class Service : ServiceBase {
    static readonly short iTunesCategory = 1;
    static readonly int apsDaemonError = -536840334;
    static readonly int brokenITunesError = -536840333;
    static readonly int oldITunesError = -536840332;

    static readonly short assemblyCategory = 2;
    static readonly int cantFindCurrentDir = -536840331;


    // Microsoft's doc says we should escape args in argv, but says nothing info the create process docs about escaping
    // arguments. Searching the net only gives you stuff like this:
    // https://social.msdn.microsoft.com/Forums/vstudio/en-US/19cf7223-4f78-45c9-90de-3872be97f3b5/re-escape-command-line-argumentsworkaround-not-microsoft-recommended?forum=csharpgeneral
    // which don't address use of the CommandLineToArgvW function. So we'll write our own.
    public static string ArgvToCommandLine(string[] argv) {
        // Every argument is wrapped in quotes, so empty strings and arguments with spaces come
        // through as single arguments.
        string acc = "";
        foreach (string arg in argv) {
            StringBuilder thisArg = new StringBuilder();
            thisArg.Append('"');
            int backslashAcc = 0;
            // Backslashes are counted rather than copied, because their meaning depends on what
            // follows. Before a quote they must be doubled; anywhere else they stay literal.
            foreach (char c in arg) {
                if (c == '\\') {
                    backslashAcc++;
                } else if (c == '\"') {
                    // N backslashes before a quote become 2N+1 backslashes and then the quote. For
                    // example, a\"b becomes "a\\\"b".
                    thisArg.Append('\\', (backslashAcc * 2) + 1);
                    thisArg.Append('\"');
                    backslashAcc = 0;
                } else {
                    thisArg.Append('\\', backslashAcc);
                    backslashAcc = 0;
                    thisArg.Append(c);
                }
            }

            // Trailing backslashes sit right before the closing quote, so they are doubled. For
            // example, C:\dir\ becomes "C:\dir\\".
            thisArg.Append('\\', backslashAcc * 2);
            thisArg.Append('"');

            if (acc != "") {
                acc += " ";
            }

            acc += thisArg.ToString();
        }

        // Now that we have the argv in serialized form we need to check it.
        IntPtr argvPtr = CommandLineToArgv(acc, out int numArgs);
        string[] decodedArgv = new string[numArgs];

        for (int i = 0; i < numArgs; i++) {
            // The result is an array of pointers to wide strings. The i-th pointer sits at offset
            // i * IntPtr.Size, which holds for both 32- and 64-bit processes.
            IntPtr arg = (IntPtr) Marshal.PtrToStructure(new IntPtr(argvPtr.ToInt64() + i * IntPtr.Size), typeof(IntPtr));
            decodedArgv[i] = Marshal.PtrToStringUni(arg);
        }
        Marshal.FreeHGlobal(argvPtr);

        // SequenceEqual compares ordinally, and it also fails when the counts differ, e.g. when
        // one argument was split in two.
        if (!argv.SequenceEqual(decodedArgv)) {
            throw new ArgumentException("Argument list was not serializable");
        }

        return acc;
    }


    /// <summary>
    /// With CharSet.Unicode the runtime binds this name to CommandLineToArgvW.
    /// </summary>
    [DllImport("Shell32", CharSet = CharSet.Unicode, SetLastError = true)]

    private static extern IntPtr CommandLineToArgv(
        [In][MarshalAs(UnmanagedType.LPWStr)] string lpCommandLine,
        out int
        pNumArgs
    );


    [DllImport("libAppleRuntimeLoader.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr setup_dlls();

    [DllImport("libAppleRuntimeLoader.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern UIntPtr copy_error([In] IntPtr error, [Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)] byte[] buffer, [In] UIntPtr size);

    [DllImport("libAppleRuntimeLoader.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void delete_error([In] IntPtr error);

    private readonly EventLog eventLog = new EventLog("Application");
    private StatusWindow _statusWindow = null;
    /// <summary>
    /// Only StartStandalone sets this, and Exit aborts it so the process can end.
    /// </summary>
    private Thread _keepalive = null;
    private System.ComponentModel.IContainer components;

    public Service() {
        this.InitializeComponent();
    }

    /// <summary>
    /// The work runs on its own thread so the native callback returns at once. The launchpad is
    /// told to close only after the helper has been started.
    /// </summary>
    private void AsyncStartUpdater(int buildNumber, string updateFile, StatusWindow.StartUpdateHandler handler) {
        Thread thread = new Thread(() => {
            ZaldeVioUIHelper.GCStatusController.saveUpdateInfo(buildNumber);

            string tempDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirPath);

            // Launch UpdateHelper to install and launch ZaldeVio.msi
            string updateHelperPath = Path.Combine(tempDirPath, "UpdateHelper.exe");
            // The helper runs as a copy in the temporary directory, not from the install
            // directory. Its .config goes with it because the .NET runtime reads that file from
            // beside the executable.
            File.Copy("UpdateHelper.exe", updateHelperPath, true);
            File.Copy("UpdateHelper.exe.config", Path.Combine(tempDirPath, "UpdateHelper.exe.config"), true);

            // Extract ZaldeVio.msi to a temporary directory
            // 7z.exe should live in our installation directory.
            Process extractUpdate = new Process();
            // -aoa overwrites without prompting, and e extracts without folder paths, so
            // ZaldeVio.msi lands directly in the temporary directory. The -o switch takes its path
            // with no space.
            extractUpdate.StartInfo.FileName = "7z.exe";
            extractUpdate.StartInfo.Arguments = ArgvToCommandLine(new[] {"-aoa",
                                                                         "e",
                                                                         updateFile,
                                                                         "ZaldeVio.msi",
                                                                         "-o" + tempDirPath});
            extractUpdate.StartInfo.UseShellExecute = false;
            extractUpdate.StartInfo.CreateNoWindow = true;
            extractUpdate.Start();
            // Extraction must finish before the helper is pointed at the msi. Without the msi there
            // is nothing to install, so the helper is not started and the launchpad stays open.
            extractUpdate.WaitForExit();
            bool extracted = extractUpdate.ExitCode == 0;
            extractUpdate.Dispose();
            if (!extracted) {
                return;
            }

            var updaterProcess = new Process {
                StartInfo = {
                    UseShellExecute = false,
                    // We don't want people to trick us into launching arbitrary exe's. Specifically a possible concern is if an attacker can replace
                    // the msi at build time, but the cert verification should avoid this.
                    FileName = updateHelperPath,
                    // We have to hardcode the launchpad exe name since we are running using the msi in the update shell, not this ZaldeVio install.
                    Arguments = "/allow-service-install /log-file /start-launchpad /file " + Path.Combine(tempDirPath, "ZaldeVio.msi"),
                    CreateNoWindow = true
                }
            };
            updaterProcess.Start();
            updaterProcess.Dispose();

            // Closes the launchpad
            handler();
        });

        thread.Start();
    }

    private void SendCrashReport(string clientName,
                                 string username,
                                 string organisation,
                                 string deploymentsStr,
                                 string devicesStr,
                                 DateTime startTime,
                                 int errorCode,
                                 string extendedReportStr,
                                 byte[] minidumpData,
                                 string minidumpMessage) {
        // The argument order here follows BugSplat.sendCrashReport, not the parameter order of
        // this method.
        BugSplat.sendCrashReport(minidumpData, clientName, username, organisation, extendedReportStr, devicesStr, deploymentsStr, startTime, minidumpMessage);
    }

    private void Exit(int exitCode) {
        // Stop runs on another thread so it is not called from inside the native callback that
        // invoked Exit. OnStop deletes that same native status window.
        ExitCode = exitCode;
        Thread thread = new Thread(() => {
            _keepalive?.Abort();
            Stop();
        });

        thread.Start();

    }

    private void DieWithError(int errorCode, short category, string message) {
        eventLog.WriteEntry(message, EventLogEntryType.Error, (ushort)errorCode, category);
        ExitCode = errorCode;
        Stop();
    }


    protected override void OnStart(string[] args) {
        eventLog.Source = ServiceName;

        string assemblyFilePath = Assembly.GetExecutingAssembly().Location;
        string currentDir = Path.GetDirectoryName(assemblyFilePath);

        // Services start with System32 as the current directory. UpdateHelper.exe, 7z.exe and
        // ./zaldevioconsole.exe are all resolved against the current directory, so it must be set
        // first.
        if (currentDir != null) {
            Directory.SetCurrentDirectory(currentDir);
        } else {
            DieWithError(cantFindCurrentDir, assemblyCategory, "Can't find current directory.");
            return;
        }

        try {
            // A zero result means the libraries loaded. Anything else is an error handle whose
            // message must be copied before delete_error releases it.
            IntPtr res = setup_dlls();
            if (res != IntPtr.Zero) {
                string error = StringCopy.copyString(copy_error, res);
                delete_error(res);

                // An ordinal match on this library name in the loader's message selects the more
                // specific error code.
                if (error.IndexOf("APSDaemon_main.dll", StringComparison.InvariantCulture) != -1) {
                    DieWithError(apsDaemonError, iTunesCategory, "The Launchpad failed to start due to an issue with iTunes.  There's a fix available from Microsoft that may be required.  https://www.microsoft.com/en-us/download/details.aspx?id=48145");
                } else {
                    DieWithError(brokenITunesError, iTunesCategory, "The program failed to load due to a library issue.  This is usually caused by a faulty iTunes installation.  More information follows below." + error);
                }
                return;
            }
        } catch (DllNotFoundException) {
            // This is raised on the first call when libAppleRuntimeLoader.dll, or a library it
            // depends on, cannot be loaded.
            DieWithError(oldITunesError, iTunesCategory, "The program failed to load.  This is usually due to an old iTunes installation.");
            return;
        }

        string certStorePath = null;
        // The path stays null unless Environment.is_shared is set, and the status window then
        // receives null.
        if (Environment.is_shared) {
            certStorePath = Path.Combine(Environment.dataStoragePath, "devicekey.store");
        }

        StartupOptions options = new StartupOptions(args);

        // A new Guid on every start gives each status window its own instance id.
        _statusWindow = new StatusWindow(
            "./zaldevioconsole.exe",
            certStorePath,
            options.IsNormalRestart,
            Guid.NewGuid().ToString(),
            AsyncStartUpdater,
            SendCrashReport,
            Exit);
    }


    protected override void OnStop() {
        // The null check makes a repeated stop harmless.
        if (_statusWindow != null) {
            _statusWindow.Dispose();
            _statusWindow = null;
        }
    }


    /// <summary>
    /// StartStandalone runs the service outside the service control manager. The foreground
    /// thread keeps the process alive after OnStart returns, sleeping in steps of 50,000,000 ms,
    /// about 13.9 hours.
    /// </summary>
    public void StartStandalone() {
        _keepalive = new Thread(() => {
            while (true) {
                Thread.Sleep(50000000);
            }

        });
        _keepalive.Start();
        this.OnStart(new string[0]);
    }

    protected override void Dispose(bool disposing) {
        if (disposing && this.components != null) {
            this.components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        this.ServiceName = "ZaldeVio Launchpad Background Service";
    }
}
}
