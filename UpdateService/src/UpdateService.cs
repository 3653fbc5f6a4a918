/*
 * Runs as a Windows service that checks an installer file against the service's own Authenticode
 * certificates and, if they match, starts a helper to run it. The installer path comes from the
 * constructor or from a single start argument. OnStart opens the file read-only and compares
 * signatures through WinTrust. It then copies UpdateHelper.exe and its config into a new
 * owner-only temp folder and starts the helper with an anonymous pipe handle and the path. It
 * blocks until the helper writes a byte or closes the pipe, and every path ends by setting
 * ExitCode and calling Stop.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using SharedCS;

namespace UpdateService
{
    public class UpdateService : ServiceBase
    {
        private string installer_path;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Custom exit codes reported through ExitCode: no_argument when no path is available,
		/// cert_mismatch when none of the installer's certificates is among the service's own.
		/// </summary>
		public static readonly int no_argument = unchecked((int)0xE0007770);
		public static readonly int cert_mismatch = unchecked((int)0xE0007771);

		public UpdateService(string path = null)
        {
            InitializeComponent();
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            installer_path = path;
        }

        protected override void OnStart(string[] args)
        {
            if (String.IsNullOrEmpty(installer_path))
            {
                // A path given to the constructor wins; otherwise exactly one start argument is
                // required, so zero or two arguments stop the service with no_argument.
                if (args == null || args.Length != 1)
                {
                    ExitCode = no_argument;
                    Stop();
                    return;
                }
                installer_path = args[0];
            }
            installer_path = Path.GetFullPath(installer_path);
            // FileShare.Read keeps other processes from writing the installer while it is checked
            // and run; the handle stays open until the KeepAlive below.
            var installer_stream = File.Open(installer_path, FileMode.Open, FileAccess.Read, FileShare.Read);

            WinTrust wt = new WinTrust();
            string self_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            X509Certificate2Collection self_certs = wt.getValidCerts(self_path);
            X509Certificate2Collection installer_certs = wt.getValidCerts(installer_path);
            bool authentic = false;
            // One shared certificate is enough; an installer with no valid certificates yields an
            // empty collection and fails the check.
            foreach (var cert in installer_certs)
                if (self_certs.Contains(cert))
                {
                    authentic = true;
                    break;
                }
            if (!authentic)
            {
                ExitCode = cert_mismatch;
                Stop();
                return;
            }

            if (authentic)
            {
                var dirSecurity = new DirectorySecurity();
                // the folder takes no rules from the shared temp directory, so only the owner may write there
                dirSecurity.SetAccessRuleProtection(true, false);
                var identity = WindowsIdentity.GetCurrent().Owner;
                dirSecurity.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));
                // GetRandomFileName gives a fresh folder name under the temp path for each run.
                string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tempDir, dirSecurity);

                string UpdateHelperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateHelper.exe");
                string tempDirUpdateHelperPath = Path.Combine(tempDir, "UpdateHelper.exe");
                File.Copy(UpdateHelperPath, tempDirUpdateHelperPath);

                string UpdateHelperConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateHelper.exe.config");
                string tempDirUpdateHelperConfigPath = Path.Combine(tempDir, "UpdateHelper.exe.config");
                File.Copy(UpdateHelperConfigPath, tempDirUpdateHelperConfigPath);

                // The helper inherits the client end of this pipe and receives its handle as a
                // string on the command line.
                using (var loadingServerStream = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
                {
                    var sInfo = new ProcessStartInfo(tempDirUpdateHelperPath,
                        " /pipe " + loadingServerStream.GetClientHandleAsString() + " /file " + installer_path) { UseShellExecute = false };
                    Process.Start(sInfo);

                    // Dropping the local client handle lets ReadByte return once the helper exits,
                    // even if it never writes a byte.
                    loadingServerStream.DisposeLocalCopyOfClientHandle();
                    loadingServerStream.ReadByte();
                }
            }

            // Keeps the installer stream reachable so garbage collection cannot release its
            // read-only lock before the helper is done.
            GC.KeepAlive(installer_stream);
            ExitCode = 0;
            Stop();

        }

        protected override void OnStop()
        {
            //do nothing, that's it...
        }

        public void StartStandalone()
        {
            // Runs the same logic outside the service manager; with no arguments passed, it needs
            // a path given to the constructor.
            OnStart(new string[0]);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
		{
            this.AutoLog = false;
            this.CanStop = false;
            this.ServiceName = "gcupdate";
        }
    }

    static class Program
    {
        /// The main entry point for the application.
        static void Main(string[] args)
        {
            string background = null;
            // A single command-line argument becomes the installer path; any other count leaves it
            // null, so OnStart falls back to start arguments.
            if (args.Length == 1)
                background = args[0];
            ServiceBase.Run(new ServiceBase[] { new UpdateService(background) });
        }
    }
}
