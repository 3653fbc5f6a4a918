/*
 * Owns a native status view handle and reads login state from it. Each string property uses
 * StringCopy.copyString, which asks the native side for the size and then fills a buffer of that
 * size. cInstance is internal so that GCLoginController can hand this view to the native side.
 */
using System;

namespace SharedCS.ZaldeVioUIHelper
{
    public class GCStatusView : IDisposable
    {
        internal IntPtr cInstance;

        internal GCStatusView(IntPtr cInstance)
        {
            this.cInstance = cInstance;
        }

        /// <summary>
        /// Null when the native side names no BugSplat vendor.
        /// </summary>
        public static string bugsplatVendor
        {
            get
            {
                // The vendor call takes no handle, so the lambda fits it to CopyFunction<object>
                // by ignoring the handle argument, and null is passed as that handle.
                string vendor = StringCopy.copyString<object>((handle, buffer, size) => NativeMethods.GCStatusViewCopyBugsplatVendor(buffer, size), null);
                // An empty native string comes back as null.
                return vendor.Length == 0 ? null : vendor;
            }
        }

        public bool isLoggedIn
        {
            get { return NativeMethods.GCStatusViewIsLoggedIn(cInstance); }
        }

        public bool useSSO
        {
            get { return NativeMethods.GCStatusViewGetUseSSO(cInstance); }
        }

        public string host
        {
            // Each read makes two native calls and builds a new string, so callers that need a
            // value twice read it twice.
            get { return StringCopy.copyString<IntPtr>(NativeMethods.GCStatusViewCopyHost, cInstance); }
        }

        public string username
        {
            get { return StringCopy.copyString<IntPtr>(NativeMethods.GCStatusViewCopyUsername, cInstance); }
        }

        public void Dispose()
        {
            if (cInstance == IntPtr.Zero)
                return;
            NativeMethods.GCStatusViewDelete(cInstance);
            cInstance = IntPtr.Zero;
        }
    }
}
