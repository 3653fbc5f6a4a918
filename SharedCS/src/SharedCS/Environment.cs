using System.Diagnostics;

namespace SharedCS
{
    public static class Environment
    {
        public static bool is_shared
        {
            get { return InternalEnvironment.is_shared; }
        }

        public static string dataStoragePath
        {
            get { return InternalEnvironment.dataStoragePath; }
        }

        /// <summary>
        /// Opens a document, folder or link with the program the system assigns to it. Mono's
        /// shell execute does not start the desktop's opener, so other systems use xdg-open.
        /// </summary>
        public static void openDocument(string path)
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                Process.Start(path);
            else
                Process.Start("xdg-open", "\"" + path + "\"");
        }
    }
}
