/*
 * Wraps a native login controller handle so the UI can fill in login fields, choose SSO and send a
 * login request. The constructor builds the handle from a storage path and the native handle of a
 * GCStatusView; the instance methods forward their arguments to it, and Dispose deletes it.
 * Strings cross as zero-terminated UTF-8 through StringCopy.toCString. Native failures come back
 * as error handles, which GCError.throwIfSet turns into exceptions carrying the native
 * description.
 */
using System;

namespace SharedCS.ZaldeVioUIHelper
{
    public class GCLoginController : IDisposable
    {
        /// <summary>
        /// Native handle owned by this object; Dispose sets it to zero, and the methods pass it on
        /// without checking it.
        /// </summary>
        private IntPtr cInstance;

        public GCLoginController(string storagePath, GCStatusView statusView)
        {
            // The status view is handed over as its raw native handle; only the handle crosses,
            // not the managed GCStatusView.
            cInstance = NativeMethods.GCLoginControllerCreate(StringCopy.toCString(storagePath), statusView.cInstance);
        }

        public void updateFields(string host, string username, string password, string client)
        {
            // The fields go to the login object that the controller returns from
            // GCLoginControllerGetLogin, which is the same object createView shows.
            NativeMethods.GCLoginControllerUpdateFields(NativeMethods.GCLoginControllerGetLogin(cInstance), StringCopy.toCString(host), StringCopy.toCString(username), StringCopy.toCString(password), StringCopy.toCString(client));
        }

        public void setUseSSO(bool useSSO)
        {
            NativeMethods.GCLoginControllerSetUseSSO(cInstance, useSSO);
        }

        /// <summary>
        /// Throws with the native description when the proxy is refused.
        /// </summary>
        public static void setProxy(string address, int port)
        {
            // Static, so the proxy is set without any controller instance; a nonzero returned
            // handle means the proxy was refused.
            GCError.throwIfSet(NativeMethods.GCLoginControllerSetProxy(StringCopy.toCString(address), port));
        }

        /// <summary>
        /// Throws with the native description when the login fails.
        /// </summary>
        public void sendLoginRequest(bool useSSO)
        {
            IntPtr error = IntPtr.Zero;
            // error starts at zero, so when the native call fails without filling it, throwIfSet
            // returns and the generic "Login failed" exception is thrown instead.
            if (!NativeMethods.GCLoginControllerSendLoginRequest(cInstance, useSSO, ref error))
            {
                GCError.throwIfSet(error);
                throw new Exception("Login failed");
            }
        }

        public GCLoginView createView()
        {
            // The view wraps the controller's login object; disposing the view deletes only the
            // view handle.
            return new GCLoginView(NativeMethods.GCLoginViewCreateWithLogin(NativeMethods.GCLoginControllerGetLogin(cInstance)));
        }

        public void Dispose()
        {
            // A second Dispose finds a zero handle and does nothing, so the native delete runs
            // once.
            if (cInstance == IntPtr.Zero)
                return;
            NativeMethods.GCLoginControllerDelete(cInstance);
            cInstance = IntPtr.Zero;
        }
    }
}
