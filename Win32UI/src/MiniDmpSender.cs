using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32UI
{
    /// <summary>
    /// Writes a minidump of this process and hands it, with its vendor, application and version,
    /// to the BugSplat sender program in the same way as SharedCS.BugSplat.
    /// </summary>
    public class MiniDmpSender
    {
        // Kept by Program.Main for as long as the message loop runs
        public static MiniDmpSender sender;

        private const int MiniDumpNormal = 0;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct MINIDUMP_EXCEPTION_INFORMATION
        {
            public int ThreadId;
            public IntPtr ExceptionPointers;
            [MarshalAs(UnmanagedType.Bool)] public bool ClientPointers;
        }

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, IntPtr hFile, int dumpType, ref MINIDUMP_EXCEPTION_INFORMATION exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        private readonly string vendor;
        private readonly string application;
        private readonly string version;
        private readonly bool quietMode;

        /// <summary>
        /// This sender reports the exceptions that reach the AppDomain itself.
        /// </summary>
        public MiniDmpSender(string vendor, string application, string version, bool quietMode) : this(vendor, application, version, quietMode, false)
        {
        }

        private MiniDmpSender(string vendor, string application, string version, bool quietMode, bool passive)
        {
            this.vendor = vendor;
            this.application = application;
            this.version = version;
            this.quietMode = quietMode;
            if (!passive)
                AppDomain.CurrentDomain.UnhandledException += (s, e) => createReport(IntPtr.Zero);
        }

        /// <summary>
        /// A passive sender reports only when createReport is called, here from the SEH filter.
        /// </summary>
        public static MiniDmpSender CreatePassive(string vendor, string application, string version)
        {
            return new MiniDmpSender(vendor, application, version, true, true);
        }

        public void createReport(IntPtr exceptionInfo)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string dumpFileName = Path.Combine(tempPath, "crash.dmp");
            string iniFile = Path.Combine(tempPath, "GC_BsSndRpt.ini");
            Directory.CreateDirectory(tempPath);

            using (FileStream dump = File.Create(dumpFileName))
            {
                var info = new MINIDUMP_EXCEPTION_INFORMATION { ThreadId = AppDomain.GetCurrentThreadId(), ExceptionPointers = exceptionInfo };
                try
                {
                    Process self = Process.GetCurrentProcess();
                    MiniDumpWriteDump(self.Handle, self.Id, dump.SafeFileHandle.DangerousGetHandle(), MiniDumpNormal, ref info, IntPtr.Zero, IntPtr.Zero);
                }
                catch (DllNotFoundException)
                {
                    // No dbghelp outside Windows: the report goes with an empty dump.
                }
            }

            File.WriteAllText(iniFile, "[BugSplat]\n" +
                $"Vendor={vendor}\n" +
                $"Application={application}\n" +
                $"Version={version}\n" +
                $"MiniDump={dumpFileName}\n", Encoding.Unicode);

            var p = new Process();
            p.StartInfo.FileName = System.Environment.Is64BitProcess ? "BsSndRpt64.exe" : "BsSndRpt.exe";
            p.StartInfo.Arguments = $"/i \"{iniFile}\"" + (quietMode ? " /q" : "");
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.Start();
            p.WaitForExit();

            Directory.Delete(tempPath, true);
        }
    }
}
