/*
 * Picks the folder where data is stored. A machine-wide registry flag switches between the
 * all-users application data folder and the current user's local one.
 */
using Microsoft.Win32;

namespace SharedCS
{
    internal class InternalEnvironment
    {
        public static bool is_shared
        {
            get
            {
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZaldeVio Solutions\ZaldeVio");
                    if (key == null)
                        return false;

                    // Only a value stored as an int counts, and it must be nonzero; any other type
                    // reads as zero.
                    using (key)
                        return (key.GetValue("UseSharedPrefs")  as int?  ?? 0) != 0;
                }
                catch
                {
                    // Registry errors, such as denied access, fall back to per-user storage
                    // instead of throwing.
                    return false;
                }
            }
        }

        public static string dataStoragePath
        {
            get
            {
                // The flag is read again from the registry on each access, so a changed setting
                // takes effect at once.
                if (is_shared)
                    return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ZaldeVio Shared Data");
                else
                    return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZaldeVio");
            }
        }
    }
}
