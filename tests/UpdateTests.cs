/*
 * Runs UpdateHelper.exe as a child mono process whose HOME, XDG_DATA_HOME and ZALDEVIO_MSI_DIR all
 * point into a random per-test folder, so Mono's registry, the helper's log and its list of
 * installed products live there and are deleted by Dispose. registerInstall writes the install
 * location into that registry, package writes a text package holding product code, version and
 * upgrade code, and run starts the helper and returns its exit code with stderr. Tests then check
 * the exit code, the UTF-16 log and the cached package in the install folder, and the last two
 * tests call the helper's and the update service's classes in this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// UpdateHelper.exe run under mono with its own HOME (Mono's registry), data folder and Msi stand-in folder; UpdateService in-process.
public class UpdateTests : IDisposable
{
    static readonly string install = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../install"));
    /// <summary>
    /// Every package shares these two codes, so the packages the tests build differ only in
    /// ProductVersion.
    /// </summary>
    const string upgradeCode = "{9E8E3092-F3CA-4A22-8134-E1822228D211}";
    const string productCode = "{0A1B2C3D-0000-4000-8000-000000000001}";
    readonly string dir = Path.Combine(Path.GetTempPath(), "UpdateTests-" + Path.GetRandomFileName());
    string installDir => Path.Combine(dir, "installed");
    /// <summary>
    /// The helper writes this log as UTF-16, which is why log reads it with Encoding.Unicode.
    /// </summary>
    string logPath => Path.Combine(dir, "data/ZaldeVio/logs/Updater/updater_log.txt");

    public UpdateTests()
    {
        Directory.CreateDirectory(installDir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    // Sets InstallDir under HKEY_CURRENT_USER\Software\ZaldeVio Solutions\ZaldeVio in Mono's file registry.
    void registerInstall()
    {
        // Mono's file registry keeps each key as a folder under .mono/registry in HOME, with its
        // values in values.xml.
        string key = Path.Combine(dir, "home/.mono/registry/CurrentUser/software/zaldevio solutions/zaldevio");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            "<values>\n<value name=\"InstallDir\"\ntype=\"string\">" + installDir + "</value>\n</values>\n");
    }

    string package(string version)
    {
        string path = Path.Combine(dir, "pkg " + version + ".msi");
        File.WriteAllText(path, "ProductCode=" + productCode + "\nProductVersion=" + version + "\nUpgradeCode=" + upgradeCode + "\n");
        return path;
    }

    // Runs UpdateHelper.exe; returns its exit code, stderr in output.
    int run(string args, out string output)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "UpdateHelper.exe") + "\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        info.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "data");
        info.EnvironmentVariables["ZALDEVIO_MSI_DIR"] = Path.Combine(dir, "msi");
        using (Process p = Process.Start(info))
        {
            // stderr is read asynchronously while stdout is read to the end; reading them one
            // after the other could block if the child fills the stderr pipe first.
            var stderr = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), "UpdateHelper did not end");
            output = stderr.Result;
            return p.ExitCode;
        }
    }

    string log => File.ReadAllText(logPath, Encoding.Unicode);

    [Fact]
    public void InstallsRecachesAndRestartsLaunchpad()
    {
        registerInstall();
        string started = Path.Combine(installDir, "started.txt");
        // The script writes its arguments to started.txt in its working directory, and the test
        // expects that file in installDir.
        File.WriteAllText(Path.Combine(installDir, "ZaldeVio.exe"), "#!/bin/sh\necho \"$@\" > started.txt\n");
        Process.Start("chmod", "+x \"" + Path.Combine(installDir, "ZaldeVio.exe") + "\"").WaitForExit(10000);
        // the package cached by the previous install is replaced
        File.WriteAllText(Path.Combine(installDir, "ZaldeVio.msi"), "ProductVersion=1.0.0\n");

        Assert.Equal(0, run("/log-file /start-launchpad /file " + package("1.0.1"), out string output));

        // The cached package's first line is now the new package's product code, so the old 1.0.0
        // text was overwritten.
        Assert.Equal("ProductCode=" + productCode, File.ReadAllLines(Path.Combine(installDir, "ZaldeVio.msi"))[0]);
        Assert.Contains("Property(S): INSTALLDIR = " + installDir, log);
        Assert.Contains("Property(S): REINSTALL = ALL", log);
        // The launch is not waited on by the helper, so this polls for up to 10 seconds.
        for (int i = 0; i < 100 && !File.Exists(started); i++)
            Thread.Sleep(100);
        Assert.Equal("--is-normal-restart", File.ReadAllText(started).Trim());

        // MsiEnumRelatedProducts in this process, on the helper's list of installed products
        string msiDir = Environment.GetEnvironmentVariable("ZALDEVIO_MSI_DIR");
        Environment.SetEnvironmentVariable("ZALDEVIO_MSI_DIR", Path.Combine(dir, "msi"));
        Dictionary<Guid, Version> products;
        try
        {
            products = UpdateHelper.MSI.Global.getProductsWithUpgradeCode(UpdateHelper.Program.GCUpgradeGuid);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALDEVIO_MSI_DIR", msiDir);
        }
        // Assert.Single fails unless exactly one product is related, and it returns that product
        // for comparison with the new version.
        Assert.Equal(new KeyValuePair<Guid, Version>(new Guid(productCode), new Version("1.0.1")), Assert.Single(products));
    }

    [Fact]
    public void RefusesPackageNotNewer()
    {
        registerInstall();
        Assert.NotEqual(0, run("/log-file /file " + package("1.0.0"), out string output));
        Assert.Contains("Specified package is not a new version", log);
        Assert.False(File.Exists(Path.Combine(installDir, "ZaldeVio.msi")));
        // No "Action start" line in the log means no install action ran.
        Assert.DoesNotContain("Action start", log);
    }

    [Fact]
    public void RefusesWithoutInstallation()
    {
        // Without registerInstall no InstallDir value exists.
        Assert.NotEqual(0, run("/log-file /file " + package("1.0.1"), out string output));
        Assert.Contains("A ZaldeVio installation was not detected.", log);
    }

    [Theory]
    [InlineData("/log-file /bogus /file x.msi", "Unrecognized option /bogus")]
    [InlineData("/log-file /start-launchpad", "Missing file parameter")]
    public void RefusesBadCommandLine(string args, string message)
    {
        registerInstall();
        Assert.NotEqual(0, run(args, out string output));
        // The helper's exception reaches stderr as its type name followed by the message.
        Assert.Contains("System.Exception: " + message, output);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UpdateServiceRefuses(bool unsignedInstaller)
    {
        // The working directory is saved and restored in finally, because running the service can
        // change it for the whole test process.
        string cwd = Directory.GetCurrentDirectory();
        try
        {
            var service = new UpdateService.UpdateService(unsignedInstaller ? package("1.0.1") : null);
            service.StartStandalone();
            // With no argument the service must end with no_argument; with an unsigned package it
            // must end with cert_mismatch.
            Assert.Equal(unsignedInstaller ? UpdateService.UpdateService.cert_mismatch : UpdateService.UpdateService.no_argument, service.ExitCode);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
        }
    }
}
