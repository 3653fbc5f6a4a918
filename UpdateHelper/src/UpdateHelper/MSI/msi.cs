/*
 * Wraps the Windows Installer library (msi.dll) through P/Invoke so callers can open a package,
 * set its properties, run actions, read product data, and set process-wide UI level and logging.
 * Package owns one native handle, which its methods use and Dispose or the finalizer close. Global
 * holds the static helpers, including an enumeration of installed products that share an upgrade
 * code, returned as product code to version. Every string read from the library goes through
 * getOutString, which calls the native getter twice: once to learn the length, then with a buffer
 * of that size. Nonzero status codes become plain exceptions carrying the code, apart from the few
 * the callers treat as sizing or end-of-list signals.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace UpdateHelper.MSI
{
    class Package : IDisposable
    {
        /// <summary>
        /// Zero means no open handle; Dispose resets it to zero, so a second Dispose call, or the
        /// finalizer after an explicit Dispose, does nothing.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        public Package(string path)
        {
            int ret = NativeMethods.MsiOpenPackage(path, out this.handle);
            if (ret != 0)
                throw new Exception("MSI Error " + ret);
        }
        public void setProperty(string name, string value)
        {
            int ret = NativeMethods.MsiSetProperty(this.handle, name, value);
            if (ret != 0)
                throw new Exception("MSI Error " + ret);
        }
        public string getProductProperty(string property)
        {
            // The lambda captures the handle and property name, so getOutString can call it twice
            // with different buffer sizes.
            return Global.getOutString((StringBuilder buf, ref int size) => NativeMethods.MsiGetProductProperty(this.handle, property, buf, ref size));
        }
        public void executeAction(string action)
        {
            int ret = NativeMethods.MsiDoAction(this.handle, action);
            if (ret != 0)
                throw new Exception("MSI Error " + ret);
        }
        public void install()
        {
            executeAction("INSTALL");
        }
        public void recache()
        {
            // Both properties must be set before install, because executeAction runs with whatever
            // properties the handle holds at that moment.
            this.setProperty("REINSTALL", "ALL");
            this.setProperty("REINSTALLMODE", "v");
            this.install();
        }
        public Version getVersion()
        {
            // The Version constructor throws on text that is not dotted numbers; for example
            // "1.2.3" parses to major 1, minor 2, build 3.
            return new Version(this.getProductProperty("ProductVersion"));
        }
        public void Dispose()
        {
            if (this.handle == IntPtr.Zero)
                return;
            NativeMethods.MsiCloseHandle(this.handle);
            this.handle = IntPtr.Zero;
            // The finalizer is suppressed only after the handle is closed, so an unopened package
            // keeps its finalizer, which then returns at once.
            GC.SuppressFinalize(this);
        }
        ~Package()
        {
            this.Dispose();
        }
    }

    public static class Global
    {
        public static void setUI(InstallUILevel level)
        {
            IntPtr parent = IntPtr.Zero;
            // The parent window is passed by reference and may be written back, but it and the
            // return value are discarded; unlike the other wrappers, this one never throws.
            NativeMethods.MsiSetInternalUI((int)level, ref parent);
        }
        public static void setLogging(LogMode mode, string filename, bool append = false)
        {
            // The append flag picks attribute value 3 instead of 2; any nonzero status throws.
            int ret = NativeMethods.MsiEnableLog((int)mode, filename, append ? 3 : 2);
            if (ret != 0)
                throw new Exception("MSI Error " + ret);
        }
        public static Dictionary<Guid, Version> getProductsWithUpgradeCode(Guid upgradeCode)
        {
            // Format "B" gives the braced form, 38 characters, which is uppercased before it is
            // passed in.
            string upgradeCodeString = upgradeCode.ToString("B").ToUpperInvariant();
            Dictionary<Guid, Version> versions = new Dictionary<Guid, Version>();
            for (int i = 0; ; ++i)
            {
                // Capacity 39 holds a 38-character braced GUID plus its terminator; the native
                // call takes no length argument, so this size must not shrink.
                StringBuilder buf = new StringBuilder(39);
                int ret = NativeMethods.MsiEnumRelatedProducts(upgradeCodeString, 0, i, buf);
                // The index rises by one per call until 259 is returned; any other nonzero status
                // throws and discards the products collected so far.
                if (ret == 259)
                    return versions;
                if (ret == 0)
                {
                    string str = buf.ToString();
                    Guid guid;
                    try
                    {
                        guid = new Guid(str);
                    }
                    catch (Exception)
                    {
                        // A product whose code or version will not parse is skipped, not treated
                        // as fatal.
                        continue;
                    }
                    Version ver;
                    try
                    {
                        ver = new Version(Global.getOutString((StringBuilder buf2, ref int size) => NativeMethods.MsiGetProductInfo(str, "VersionString", buf2, ref size)));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // The indexer overwrites a duplicate key rather than throwing as Add would.
                    versions[guid] = ver;
                }
                else
                    throw new Exception("MSI Error " + ret);
            }
        }

        /// <summary>
        /// Getters take a buffer and its capacity in characters and write back the length they need
        /// or wrote.
        /// </summary>
        public delegate int MSIDelegate(System.Text.StringBuilder buf, ref int size);

        public static string getOutString(MSIDelegate getter)
        {
            // The first call uses a zero-capacity buffer only to learn the length; both 234 and 0
            // are accepted here.
            StringBuilder buf = new StringBuilder(0);
            int size = buf.Capacity;
            int ret = getter(buf, ref size);
            if (ret != 234 && ret != 0)
                throw new Exception("MSI Error " + ret);
            // The returned length leaves out the terminator, so a value of 5 gives capacity 7, one
            // more than needed; this second call must return 0.
            buf = new StringBuilder(size + 2);
            size = buf.Capacity;
            ret = getter(buf, ref size);
            if (ret != 0)
                throw new Exception("MSI Error " + ret);
            return buf.ToString();
        }
    }

    /// <summary>
    /// Values are single bits and combine freely; for example error | warning is 6.
    /// </summary>
    [Flags]
    public enum LogMode
    {
        none = 0,
        fatalExit = 1,
        error = 2,
        warning = 4,
        user = 8,
        info = 16,
        resolveSource = 64,
        outOfDiskSpace = 128,
        actionStart = 256,
        actionData = 512,
        propertyDump = 1024,
        commonData = 2048,
        verbose = 4096,
        extraDebug = 8192,
        logOnlyOnError = 16384
    }
    /// <summary>
    /// Values 32 and up are separate powers of two and can be ORed onto a level through the int
    /// cast; for example basic | hideCancel is 35.
    /// </summary>
    public enum InstallUILevel
    {
        noChange = 0,
        default_ = 1,
        none = 2,
        basic = 3,
        reduced = 4,
        full = 5,
        hideCancel = 32,
        progressOnly = 64,
        endDialog = 128,
        sourceResOnly = 256
    }

    /// <summary>
    /// Each import returns an int status that the wrappers check themselves, so SetLastError is
    /// off.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiOpenPackage([In, MarshalAs(UnmanagedType.LPWStr)] string szPackagePath, out IntPtr hProduct);

        [DllImport("Msi.dll", SetLastError = false)]
        public static extern int MsiCloseHandle([In] IntPtr hAny);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiSetProperty([In] IntPtr hInstall, [In, MarshalAs(UnmanagedType.LPWStr)] string szName, [In, MarshalAs(UnmanagedType.LPWStr)] string szValue);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiDoAction([In] IntPtr hInstall, [In, MarshalAs(UnmanagedType.LPWStr)] string szAction);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiGetProductProperty([In] IntPtr hProduct, [In, MarshalAs(UnmanagedType.LPWStr)] string szProperty, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValueBuf, [In, Out] ref int pcchValueBuf);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiEnumRelatedProducts([In, MarshalAs(UnmanagedType.LPWStr)] string lpUpgradeCode, [In] int dwReserved, [In] int iProductIndex, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpProductBuf);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiGetProductInfo([In, MarshalAs(UnmanagedType.LPWStr)] string szProduct, [In, MarshalAs(UnmanagedType.LPWStr)] string szProperty, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValueBuf, [In, Out] ref int pcchValueBuf);

        [DllImport("Msi.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        public static extern int MsiEnableLog([In] int dwLogMode, [In, MarshalAs(UnmanagedType.LPWStr)] string szLogFile, [In] int dwLogAttributes);

        [DllImport("Msi.dll", SetLastError = false)]
        public static extern int MsiSetInternalUI([In] int dwUILevel, [In, Out] ref IntPtr phWnd);
    }
}
