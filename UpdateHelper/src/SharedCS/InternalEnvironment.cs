/*
 * Chooses the updater's data folder. Data is shared when the UseSharedPrefs value under the HKLM
 * ZaldeVio key is a nonzero DWORD; otherwise it is per-user. The registry is read again on every
 * access, and any registry exception counts as not shared.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace SharedCS
{
    class InternalEnvironment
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
                    // The value is read before the key is disposed, because it cannot be read once
                    // the key is closed.
                    object val = key.GetValue("UseSharedPrefs");
                    key.Dispose();
                    // Only a boxed int matches, so a string "1" or a QWORD value counts as off.
                    if (val is int nval)
                        return nval != 0;
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static string dataStoragePath
        {
            get
            {

                if (is_shared)
                {
                    // Program.log_dir is built on top of this folder.
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZaldeVio Shared Data");
                }
                else
                {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeVio");
                }
            }
        }
    }
}
