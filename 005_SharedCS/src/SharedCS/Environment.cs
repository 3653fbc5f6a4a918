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
        /// Opens a document, folder or link with the program the system assigns to it.
        /// </summary>
        public static void openDocument(string path)
        {
            Process.Start(path);
        }
    }
}
