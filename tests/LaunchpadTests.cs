/*
 * Exercises the launchpad in two ways. Some tests run ZaldeVio.exe under mono as a separate
 * process and watch it through xdotool and a fake xdg-open that records what would be opened.
 * Others build a Launchpad inside the test process and drive its private fields and methods
 * through reflection, using pumpUntil to run the WinForms message loop while waiting. The
 * constructor points XDG_DATA_HOME at a fresh temp folder, sets ZALDEVIO_ACCOUNTS to the one
 * account the login tests accept, and makes the install folder current, so paths such as
 * ./zaldevioconsole.exe resolve.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Win32UI;
using Xunit;

public class LaunchpadTests : IDisposable
{
    static readonly string install = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../install"));
    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// The ZaldeVio folder under the fake XDG root, where the tests expect login, status.log and
    /// cache.
    /// </summary>
    string storage => Path.Combine(data, "ZaldeVio");

    public LaunchpadTests()
    {
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        System.Environment.SetEnvironmentVariable("ZALDEVIO_ACCOUNTS", "ana:secret");
        Directory.SetCurrentDirectory(install);
    }

    public void Dispose()
    {
        System.Environment.SetEnvironmentVariable("ZALDEVIO_ACCOUNTS", null);
    }

    /// <summary>
    /// GetField with NonPublic|Instance does not find private fields declared on a base class. A
    /// missing or renamed field gives null here, and the test then fails with a
    /// NullReferenceException. A field of another type fails the cast.
    /// </summary>
    static T field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    /// <summary>
    /// Invoke wraps any exception the private method throws in a TargetInvocationException.
    /// </summary>
    static void call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);

    /// <summary>
    /// Polls every 50 ms for up to 15 seconds. DoEvents lets in-process forms handle pending
    /// messages and timers meanwhile. The final check fails the test on timeout.
    /// </summary>
    static void pumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(15))
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Assert.True(done());
    }

    static void clickMenu(Form form, string text)
    {
        // Searches only the drop-down items of each top-level menu, not deeper submenus. The cast
        // throws if a top-level item is not a ToolStripMenuItem, and First throws when no text
        // matches.
        var items = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(menu => menu.DropDownItems.Cast<ToolStripItem>());
        items.First(item => item.Text == text).PerformClick();
    }

    /// <summary>
    /// UseShellExecute false runs the file directly, which ProcessStartInfo needs before its
    /// environment variables apply.
    /// </summary>
    static Process start(string file, string arguments = "") => Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });

    static int exitCode(Process process)
    {
        process.WaitForExit();
        return process.ExitCode;
    }

    LoginDialog loginDialog(Launchpad pad, string host, string client, string user, string password)
    {
        // Host and client are filled before the private next call, and user and password after it.
        var dialog = new LoginDialog(field<SharedCS.ZaldeVioUIHelper.GCStatusController>(pad, "statusController").getStatusView());
        dialog.Show();
        field<TextBox>(dialog, "host").Text = host;
        field<TextBox>(dialog, "client").Text = client;
        call(dialog, "next");
        field<TextBox>(dialog, "user").Text = user;
        field<TextBox>(dialog, "password").Text = password;
        return dialog;
    }

    Process startLaunchpad(string folder)
    {
        // The working folder decides which install the launchpad runs from, so a test can hand it
        // a trimmed copy.
        var info = new ProcessStartInfo("mono", "ZaldeVio.exe") { UseShellExecute = false, WorkingDirectory = folder };
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        // The test runner finds the stand-ins through LD_LIBRARY_PATH; the launchpad finds them beside itself
        info.EnvironmentVariables.Remove("LD_LIBRARY_PATH");
        info.EnvironmentVariables["ZALDEVIO_BUGSPLAT_VENDOR"] = "testvendor";
        // Putting the fake first on PATH means anything the launchpad opens lands in data/opened
        // instead.
        info.EnvironmentVariables["PATH"] = fakeXdgOpen() + ":" + info.EnvironmentVariables["PATH"];
        return Process.Start(info);
    }

    // Records what the system would open in data/opened
    string fakeXdgOpen()
    {
        string bin = Path.Combine(data, "bin");
        Directory.CreateDirectory(bin);
        // Each call overwrites the file, so only the last opened target is kept.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > " + Path.Combine(data, "opened") + "\n");
        // Waits for chmod so the script is executable before the launchpad can call it.
        start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
        return bin;
    }

    /// <summary>
    /// --sync makes xdotool wait for the window, and timeout bounds that wait at 20 seconds. Any
    /// non-zero exit, timeout included, counts as not found.
    /// </summary>
    static bool xdotool(string arguments) => exitCode(start("timeout", "20 xdotool " + arguments)) == 0;

    [Fact]
    public void startRepairsACorruptUserConfigAndOpensTheWindow()
    {
        // Where Mono's OpenExeConfiguration(PerUserRoamingAndLocal) reads ZaldeVio.exe's user.config
        string config = Path.Combine(data, "ZaldeVio_evidencehere", "1.0.0.0", "user.config");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // Invalid XML, so the launchpad has to repair the file before it can open its window.
        File.WriteAllText(config, "not xml<<");
        Process launchpad = startLaunchpad(install);
        try
        {
            // The file disappearing, with its folder left empty, shows the repair deletes the file
            // rather than rewriting it.
            pumpUntil(() => !File.Exists(config));
            Assert.True(xdotool("search --sync --pid " + launchpad.Id + " --name \"ZaldeVio Launchpad\""));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(config)));
        }
        finally
        {
            // Killed in finally, because nothing else ends the launchpad in this test.
            launchpad.Kill();
        }
    }

    [Fact]
    public void startWithoutTheLoaderEndsInTheOldITunesMessage()
    {
        // A flat copy of the install's top-level files without the loader library. Subfolders are
        // not copied.
        string copy = Path.Combine(data, "install");
        Directory.CreateDirectory(copy);
        foreach (string file in Directory.GetFiles(install).Where(file => !file.EndsWith("libAppleRuntimeLoader.so")))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        Process launchpad = startLaunchpad(copy);
        // Yes opens the download page; either answer ends the start
        Assert.True(xdotool("search --sync --name \"iTunes not found\" windowfocus key Return"));
        Assert.True(launchpad.WaitForExit(20000));
        Assert.Equal(1, launchpad.ExitCode);
        // The fake xdg-open recorded the download page opened by answering Yes.
        Assert.Contains("launcher-help.example/docs/1855", File.ReadAllText(Path.Combine(data, "opened")));
    }

    [Fact]
    public void loginNeedsEveryFieldIsCheckedAndLastsAcrossRestarts()
    {
        using (var pad = new Launchpad(false))
        {
            Assert.Equal(LaunchpadView.ConfigureNotConfiguredLabel, field<Label>(pad, "accountLabel").Text);
            using (var dialog = loginDialog(pad, "zaldevio.test", "Acme", "ana", ""))
            {
                // With an empty password the required label shows and no login file is written.
                // The false argument is the one samlLoginNeedsNoPassword passes as true.
                call(dialog, "logIn", false);
                Assert.True(field<Label>(dialog, "requiredLabel").Visible);
                Assert.False(File.Exists(Path.Combine(storage, "login")));

                field<TextBox>(dialog, "password").Text = "wrong";
                call(dialog, "logIn", false);
                // Checked against ZALDEVIO_ACCOUNTS, which accepts only ana with the password
                // secret.
                Assert.Equal("Invalid username or password", field<Label>(dialog, "errorLabel").Text);

                field<TextBox>(dialog, "password").Text = "secret";
                call(dialog, "logIn", false);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
            }
        }
        // After an update restart a logged-in launchpad starts the service by itself
        using (var pad = new Launchpad(true))
        {
            pad.Show();
            // A new Launchpad shows the account, so the login lasted beyond the first instance.
            Assert.Equal("ana @ zaldevio.test", field<Label>(pad, "accountLabel").Text);
            pumpUntil(() => field<Label>(pad, "serviceLabel").Text == LaunchpadView.ServiceStartedLabel);
            pad.Close();
        }
    }

    [Fact]
    public void samlLoginNeedsNoPassword()
    {
        using (var pad = new Launchpad(false))
        using (var dialog = loginDialog(pad, "zaldevio.test", "Acme", "bo", ""))
        {
            // "bo" is not in ZALDEVIO_ACCOUNTS, yet with true and no password the dialog still
            // ends with OK.
            call(dialog, "logIn", true);
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            // The account label is refreshed by hand, because the dialog was shown without
            // ShowDialog.
            call(pad, "showAccount");
            Assert.Equal("bo @ zaldevio.test " + LaunchpadView.UserSAMLLabel, field<Label>(pad, "accountLabel").Text);
        }
    }

    [Fact]
    public void serviceStartsStopsAndReportsACrash()
    {
        using (var pad = new Launchpad(false))
        {
            pad.Show();
            var button = field<Button>(pad, "serviceButton");
            var label = field<Label>(pad, "serviceLabel");
            var light = field<TrafficLight>(pad, "trafficLight");
            Assert.Same(light.RedImage, light.Label.Image);

            // Starting takes effect at once, so the label and green light are checked right after
            // the click. Stopping passes through yellow and finishes later, hence the pumpUntil.
            button.PerformClick();
            Assert.Equal(LaunchpadView.ServiceStartedLabel, label.Text);
            Assert.Same(light.GreenImage, light.Label.Image);
            button.PerformClick();
            Assert.Same(light.YellowImage, light.Label.Image);
            pumpUntil(() => label.Text == LaunchpadView.ServiceStoppedLabel);
            Assert.Same(light.RedImage, light.Label.Image);

            button.PerformClick();
            // The console is killed from outside, which the test expects to be logged as Crashed
            // while the button goes back to offering a start.
            field<Process>(pad, "console").Kill();
            pumpUntil(() => label.Text == LaunchpadView.ServiceStoppedLabel);
            Assert.Equal(LaunchpadView.ServiceStartButton, button.Text);
            pad.Close();
        }
        // Only the first word of each status.log line is compared, in the order written.
        var sent = File.ReadAllLines(Path.Combine(storage, "status.log")).Select(line => line.Split(' ')[0]);
        Assert.Equal(new[] { "Starting", "Stopping", "Starting", "Crashed" }, sent);
    }

    [Fact]
    public void menusResetClearAndOpenTheCache()
    {
        // Set in the test process itself, because here the launchpad runs in-process and so does
        // its call to xdg-open.
        System.Environment.SetEnvironmentVariable("PATH", fakeXdgOpen() + ":" + System.Environment.GetEnvironmentVariable("PATH"));

        using (var pad = new Launchpad(false))
        {
            using (var dialog = loginDialog(pad, "zaldevio.test", "Acme", "ana", "secret"))
                call(dialog, "logIn", false);
            Directory.CreateDirectory(Path.Combine(storage, "cache"));

            clickMenu(pad, LaunchpadView.MenuClear);
            Assert.False(Directory.Exists(Path.Combine(storage, "cache")));
            clickMenu(pad, LaunchpadView.MenuReset);
            Assert.False(File.Exists(Path.Combine(storage, "login")));
            Assert.Equal(LaunchpadView.ConfigureNotConfiguredLabel, field<Label>(pad, "accountLabel").Text);
            clickMenu(pad, LaunchpadView.MenuViewCache);
            pumpUntil(() => File.Exists(Path.Combine(data, "opened")));
            Assert.Equal(storage, File.ReadAllText(Path.Combine(data, "opened")).Trim());
        }
    }

    [Fact]
    public void processWatchWarnsOfASecondConsole()
    {
        // Two consoles run from the install folder, so the launchpad's process watch sees a second
        // one.
        var consoles = new[] { start("./zaldevioconsole.exe"), start("./zaldevioconsole.exe") };
        try
        {
            using (var pad = new Launchpad(false))
            {
                pad.Show();
                var light = field<TrafficLight>(pad, "trafficLight");
                pumpUntil(() => light.Label.Image == light.WarningImage);
                Assert.StartsWith("Another ZaldeVio console is running", light.Label.Text);
                pad.Close();
            }
        }
        finally
        {
            foreach (Process console in consoles)
            {
                // Killed and awaited in finally so neither console outlives the test.
                console.Kill();
                console.WaitForExit();
            }
        }
    }

    [Fact]
    public void processesDetectorReportsITunesOnceAndASecondConsoleFirstAsNew()
    {
        string iTunes = Path.Combine(data, "iTunes");
        Directory.CreateDirectory(data);
        // A copy of the console binary named iTunes, so a process by that name is running.
        File.Copy("zaldevioconsole.exe", iTunes);
        var processes = new[] { start(iTunes), start("./zaldevioconsole.exe"), start("./zaldevioconsole.exe") };
        var detector = new ProcessesDetector();
        int iTunesReports = 0;
        ProcessesDetector.ServiceRunningArgs services = null;
        detector.iTunesRunning += (s, e) => iTunesReports++;
        detector.serviceRunning += (s, e) => services = e;
        try
        {
            detector.Start();
            pumpUntil(() => services != null);
            Assert.Equal(1, iTunesReports);
            Assert.False(services.killalled);
            // At least two, since consoles started outside this test would also count.
            Assert.True(services.processes.Length >= 2);
        }
        finally
        {
            // The detector is stopped before the processes are killed.
            detector.Stop();
            foreach (Process process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Exposes the protected OnKeyPress. Handled set to true means the box refused the key.
    /// </summary>
    class KeyBox : NumericTextBox
    {
        public bool refuses(char key)
        {
            var e = new KeyPressEventArgs(key);
            OnKeyPress(e);
            return e.Handled;
        }
    }

    [Fact]
    public void numericTextBoxTakesDigitsAndBackspaceAndSpaceOnlyWhenAllowed()
    {
        var box = new KeyBox();
        Assert.False(box.refuses('7'));
        Assert.False(box.refuses('\b'));
        Assert.True(box.refuses('a'));
        Assert.True(box.refuses('-'));
        Assert.True(box.refuses(' '));
        box.AllowSpace = true;
        Assert.False(box.refuses(' '));
        // IntValue reads the number back from the box's text.
        box.Text = "8080";
        Assert.Equal(8080, box.IntValue);
    }
}
