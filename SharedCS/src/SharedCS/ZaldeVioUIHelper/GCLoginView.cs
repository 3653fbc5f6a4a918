/*
 * Owns a native login view handle that only GCLoginController.createView makes, reports through it
 * whether the login fields are complete, and deletes it once on Dispose.
 */
using System;

namespace SharedCS.ZaldeVioUIHelper
{
    public class GCLoginView : IDisposable
    {
        private IntPtr cInstance;

        internal GCLoginView(IntPtr cInstance)
        {
            this.cInstance = cInstance;
        }

        public bool fieldsComplete
        {
            get { return NativeMethods.GCLoginViewFieldsComplete(cInstance); }
        }

        public void Dispose()
        {
            if (cInstance == IntPtr.Zero)
                return;
            NativeMethods.GCLoginViewDelete(cInstance);
            cInstance = IntPtr.Zero;
        }
    }
}
