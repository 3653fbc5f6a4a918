/*
 * WinForms window that shows the logged-in account and runs zaldevioconsole.exe as a child process
 * it calls the service. startService reports the start, launches the process and watches for its
 * exit; stopService marks the stop as requested, reports it and kills the process; consoleExited,
 * on the UI thread, reports a crash unless a stop was requested. A background thread waits on a
 * named semaphore to bring the window forward. Process detector events are queued to the UI thread
 * with BeginInvoke. On close, the detector handlers are cleared, a running console is reported
 * stopped and killed, and the status controller is disposed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SharedCS;
using ZaldeVioUIHelper = SharedCS.ZaldeVioUIHelper;

namespace Win32UI
{
    /// <summary>
    /// The launchpad window: who is logged in, and the ZaldeVio console (the service) that it
    /// starts and stops.
    /// </summary>
    public class Launchpad : Form
    {
        /// <summary>
        /// Created in the constructor and disposed last in OnFormClosed; the menu handlers, the
        /// account display and the ServerCommunicator calls all use it.
        /// </summary>
        private readonly ZaldeVioUIHelper.GCStatusController statusController;
        private readonly ProcessesDetector processesDetector = new ProcessesDetector();
        /// <summary>
        /// Named, so other processes can open it too; it starts at 0 with a maximum of 1, and each
        /// release wakes the raiser thread once.
        /// </summary>
        private readonly Semaphore raiseSemaphore = new Semaphore(0, 1, "{16cd2d71-08a3-4467-9cb6-3353df61c96d}");
        private readonly bool isNormalRestart;

        private readonly Label accountLabel = new Label { AutoSize = true };
        private readonly Button accountButton = new Button { AutoSize = true, Text = LaunchpadView.ConfigureNotConfiguredButton };
        private readonly Label serviceLabel = new Label { AutoSize = true };
        private readonly Button serviceButton = new Button { AutoSize = true };
        private readonly ToolStripMenuItem serviceMenuItem = new ToolStripMenuItem();
        private readonly ToolStripLabel lightLabel = new ToolStripLabel();
        private readonly TrafficLight trafficLight;

        // The running console, null while the service is stopped
        private Process console;
        /// <summary>
        /// Tells consoleExited whether an exit was requested; startService clears it.
        /// </summary>
        private bool stopping;

        public Launchpad(bool isNormalRestart)
        {
            this.isNormalRestart = isNormalRestart;
            // The device key store is named only in shared mode; otherwise null is passed.
            string certStorePath = SharedCS.Environment.is_shared ? Path.Combine(SharedCS.Environment.dataStoragePath, "devicekey.store") : null;
            // The process's current directory is given as the resources path.
            statusController = new ZaldeVioUIHelper.GCStatusController(System.Environment.CurrentDirectory, ProductVersion, System.Environment.OSVersion.ToString(), certStorePath);
            trafficLight = new TrafficLight(lightLabel, blankImage(Color.Green), blankImage(Color.Gold), blankImage(Color.Red), blankImage(Color.DarkOrange));

            Text = LaunchpadView.LaunchpadViewTitle;
            ClientSize = new Size(420, 150);

            var menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem(LaunchpadView.MenuZaldeVio, null,
                new ToolStripMenuItem(LaunchpadView.MenuViewCache, null, (s, e) => SharedCS.Environment.openDocument(SharedCS.Environment.dataStoragePath)),
                new ToolStripMenuItem(LaunchpadView.MenuClear, null, (s, e) => ZaldeVioUIHelper.GCStatusController.clearCache()),
                new ToolStripMenuItem(LaunchpadView.MenuReset, null, (s, e) => { statusController.logout(true); showAccount(); })));
            // The menu item and the button share one handler, and showServiceState keeps their
            // texts the same.
            serviceMenuItem.Click += toggleService;
            menu.Items.Add(new ToolStripMenuItem(LaunchpadView.MenuService, null, serviceMenuItem));
            menu.Items.Add(new ToolStripMenuItem(LaunchpadView.MenuHelp, null,
                new ToolStripMenuItem(LaunchpadView.MenuCheck, null, (s, e) => statusController.validateUpdate()),
                new ToolStripMenuItem(LaunchpadView.MenuAbout, null, (s, e) => MessageBox.Show(LaunchpadView.LaunchpadViewTitle + " " + ProductVersion, LaunchpadView.MenuAbout))));

            var status = new StatusStrip();
            status.Items.Add(lightLabel);

            var lines = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Top, Padding = new Padding(10) };
            lines.Controls.AddRange(new Control[] { accountLabel, accountButton, serviceLabel, serviceButton });
            accountButton.Click += (s, e) => logIn();
            serviceButton.Click += toggleService;

            Controls.Add(lines);
            Controls.Add(menu);
            Controls.Add(status);
            MainMenuStrip = menu;

            // BeginInvoke queues the warning onto the UI thread, whatever thread raised the event.
            processesDetector.iTunesRunning += (s, e) => BeginInvoke((Action)(() => showWarning("iTunes is running; close it while the ZaldeVio service runs.")));
            processesDetector.serviceRunning += (s, e) =>
            {
                // The warning shows only when e.killalled is false, with the count taken from
                // e.processes.
                if (!e.killalled)
                    BeginInvoke((Action)(() => showWarning("Another ZaldeVio console is running (" + e.processes.Length + " in all).")));
            };

            // Initial state: account from the native status, service stopped, red light.
            showAccount();
            showServiceState(LaunchpadView.ServiceStoppedLabel, LaunchpadView.ServiceStartButton);
            trafficLight.ShowRed();
        }

        private static Image blankImage(Color color)
        {
            var image = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(color);
            }
            return image;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            processesDetector.Start();

            // Program.Main releases the semaphore when another copy is started
            var raiser = new Thread(() =>
            {
                // WaitOne has no timeout, so the thread blocks until a release; IsBackground keeps
                // it from holding the process open after the form closes.
                while (raiseSemaphore.WaitOne())
                    BeginInvoke((Action)raise);
            });
            raiser.IsBackground = true;
            raiser.Start();

            // Starts automatically only after an updater restart and only when logged in, since
            // showAccount hides the button in that case.
            if (isNormalRestart && accountButton.Visible == false)
                startService();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // A check that is running now may still raise its events after Stop; it finds no handlers
            processesDetector.iTunesRunning = null;
            processesDetector.serviceRunning = null;
            processesDetector.Stop();
            if (console != null)
            {
                // Turned off before Kill so that Exited, and with it the crash report in
                // consoleExited, does not fire while closing.
                console.EnableRaisingEvents = false;
                ServerCommunicator.sendStopped(statusController);
                console.Kill();
            }
            // Disposed after sendStopped, which still needs it.
            statusController.Dispose();
            base.OnFormClosed(e);
        }

        private void raise()
        {
            // A minimized window is restored first; Activate alone would leave it minimized.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
        }

        private void showAccount()
        {
            // A fresh native view is made for each refresh and disposed right after reading.
            using (ZaldeVioUIHelper.GCStatusView view = statusController.getStatusView())
            {
                accountButton.Visible = !view.isLoggedIn;
                // Example text: "user @ host", followed by the SAML label when SSO is on.
                if (view.isLoggedIn)
                    accountLabel.Text = view.username + " @ " + view.host + (view.useSSO ? " " + LaunchpadView.UserSAMLLabel : "");
                else
                    accountLabel.Text = LaunchpadView.ConfigureNotConfiguredLabel;
            }
        }

        private void logIn()
        {
            using (ZaldeVioUIHelper.GCStatusView view = statusController.getStatusView())
            using (var dialog = new LoginDialog(view))
            {
                // Modal; the account line is refreshed afterwards, whatever the dialog returned.
                dialog.ShowDialog(this);
            }
            showAccount();
        }

        private void showServiceState(string label, string button)
        {
            serviceLabel.Text = label;
            serviceButton.Text = button;
            serviceMenuItem.Text = button;
            // Every state change clears the status text, and with it any warning.
            lightLabel.Text = "";
        }

        private void showWarning(string message)
        {
            trafficLight.ShowWarning();
            lightLabel.Text = message;
        }

        private void toggleService(object sender, EventArgs e)
        {
            // console is null only while stopped; consoleExited sets it back to null.
            if (console == null)
                startService();
            else
                stopService();
        }

        private void startService()
        {
            // Cleared so that an earlier requested stop does not hide a crash of this run.
            stopping = false;
            showServiceState(LaunchpadView.ServiceStartingLabel, LaunchpadView.ServiceStopButton);
            trafficLight.ShowYellow();
            ServerCommunicator.sendStarted(statusController);
            // The relative path resolves against the current directory; EnableRaisingEvents must
            // be set for Exited to fire.
            console = new Process { StartInfo = { FileName = "./zaldevioconsole.exe", UseShellExecute = false }, EnableRaisingEvents = true };
            // Exited can arrive on another thread, so the handler is queued to the UI thread.
            console.Exited += (s, e) => BeginInvoke((Action)consoleExited);
            console.Start();
            showServiceState(LaunchpadView.ServiceStartedLabel, LaunchpadView.ServiceStopButton);
            trafficLight.ShowGreen();
        }

        private void stopService()
        {
            stopping = true;
            showServiceState(LaunchpadView.ServiceStoppingLabel, LaunchpadView.ServiceStopButton);
            trafficLight.ShowYellow();
            ServerCommunicator.sendStopped(statusController);
            // Kill does not wait; the stopped state is shown later by consoleExited when Exited
            // fires.
            console.Kill();
        }

        /// <summary>
        /// A console that ends without being asked to has crashed.
        /// </summary>
        private void consoleExited()
        {
            if (!stopping)
                ServerCommunicator.sendCrashed(statusController);
            // Clearing it lets the next toggle start a new console.
            console = null;
            showServiceState(LaunchpadView.ServiceStoppedLabel, LaunchpadView.ServiceStartButton);
            trafficLight.ShowRed();
        }
    }
}
