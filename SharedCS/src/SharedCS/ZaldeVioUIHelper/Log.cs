namespace SharedCS.ZaldeVioUIHelper
{
    public static class Log
    {
        /// <summary>
        /// Points the native log at the logs folder of the data storage path.
        /// </summary>
        public static void Init()
        {
            NativeMethods.GCSetUILogDirAndLogLevels();
        }
    }
}
