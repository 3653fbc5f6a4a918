using System;
using System.Text;

namespace SharedCS
{
    /// <summary>
    /// Moves strings across the native boundary as UTF-8 bytes.
    /// </summary>
    public static class StringCopy
    {
        /// <summary>
        /// Shape of the native copy calls: with a null buffer they return the size the string
        /// needs, its trailing zero included.
        /// </summary>
        public delegate UIntPtr CopyFunction<T>(T handle, byte[] buffer, UIntPtr size);

        public static string copyString<T>(CopyFunction<T> copy, T handle)
        {
            int size = (int)copy(handle, null, UIntPtr.Zero);
            byte[] buffer = new byte[size];
            copy(handle, buffer, (UIntPtr)size);
            return fromCString(buffer);
        }

        public static byte[] toCString(string value)
        {
            return Encoding.UTF8.GetBytes(value + "\0");
        }

        /// <summary>
        /// Reads up to the first zero byte, or the whole buffer when it has none.
        /// </summary>
        public static string fromCString(byte[] value)
        {
            int end = Array.IndexOf(value, (byte)0);
            return Encoding.UTF8.GetString(value, 0, end == -1 ? value.Length : end);
        }
    }
}
