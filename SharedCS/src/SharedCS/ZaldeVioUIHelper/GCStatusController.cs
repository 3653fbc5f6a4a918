/*
 * Owns the native status controller that the UI reports to and reads login state from. The
 * constructor creates it from the resources path, build, OS version and an optional certificate
 * store path, and throws when the native side reports an error. Instance methods forward status
 * reports, update checks and logout to the handle, while the static ones need no instance.
 * getStatusView copies the current state into a separate GCStatusView that the caller disposes.
 */
using System;

namespace SharedCS.ZaldeVioUIHelper
{
    public class GCStatusController : IDisposable
    {
        private IntPtr cInstance;

        public GCStatusController(string resourcesPath, string build, string osVersion, string certStorePathOpt)
        {
            IntPtr error = IntPtr.Zero;
            // Unlike the other strings, certStorePathOpt is passed as a .NET string, so its
            // marshaling follows the NativeMethods declaration; Launchpad passes null when data is
            // not shared.
            cInstance = NativeMethods.GCStatusControllerCreate(StringCopy.toCString(resourcesPath), StringCopy.toCString(build), StringCopy.toCString(osVersion), certStorePathOpt, IntPtr.Zero, ref error);
            GCError.throwIfSet(error);
        }

        public static void saveUpdateInfo(int build)
        {
            NativeMethods.GCStatusControllerSaveUpdateInfo(build);
        }

        public static void clearCache()
        {
            NativeMethods.GCStatusControllerClearCache();
        }

        public void sendStatus(string status, string message)
        {
            // A null message is sent as an empty string; status is passed as given.
            NativeMethods.GCStatusControllerSendStatus(cInstance, StringCopy.toCString(status), StringCopy.toCString(message ?? ""));
        }

        public void validateUpdate()
        {
            NativeMethods.GCStatusControllerValidateUpdate(cInstance);
        }

        public void logout(bool clearCache)
        {
            // clearCache is passed through to the native logout; the Launchpad reset menu passes
            // true.
            NativeMethods.GCStatusControllerLogout(cInstance, clearCache);
        }

        /// <summary>
        /// A view of the status as it is now; the caller disposes it.
        /// </summary>
        public GCStatusView getStatusView()
        {
            return new GCStatusView(NativeMethods.GCStatusViewCreate(NativeMethods.GCStatusControllerGetStatus(cInstance)));
        }

        public void Dispose()
        {
            if (cInstance == IntPtr.Zero)
                return;
            NativeMethods.GCStatusControllerDelete(cInstance);
            cInstance = IntPtr.Zero;
        }
    }
}
