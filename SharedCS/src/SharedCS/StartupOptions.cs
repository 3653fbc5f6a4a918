using System.Linq;

namespace SharedCS
{
    public class StartupOptions
    {
        /// <summary>
        /// UpdateHelper passes --is-normal-restart when it restarts a program after an update.
        /// </summary>
        public bool IsNormalRestart { get; }

        public StartupOptions(string[] args)
        {
            IsNormalRestart = args.Contains("--is-normal-restart");
        }
    }
}
