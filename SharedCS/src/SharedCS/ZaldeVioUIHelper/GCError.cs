using System;

namespace SharedCS.ZaldeVioUIHelper
{
    internal static class GCError
    {
        /// <summary>
        /// Turns an error handle that the native side filled into an exception carrying its
        /// description, and frees the handle.
        /// </summary>
        internal static void throwIfSet(IntPtr error)
        {
            if (error == IntPtr.Zero)
                return;
            string description = StringCopy.copyString<IntPtr>(NativeMethods.GCErrorCopyDescription, error);
            NativeMethods.GCErrorDeleteException(error);
            throw new Exception(description);
        }
    }
}
