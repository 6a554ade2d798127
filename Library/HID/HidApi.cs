/*
 * Declares the native hidapi functions that USBDevice calls to open, read, write, name and close a
 * device. hidapi expects hid_init before the other calls and hid_exit at the end to free its data.
 */
using System;
using System.Runtime.InteropServices;

namespace Library.HID
{
    /// <summary>
    /// The native hidapi C library. On Linux under Mono, Belvitec.Library.dll.config maps
    /// "hidapi" to libhidapi-hidraw.so.0.
    /// </summary>
    public static class HidApi
    {
        /// <summary>
        /// The name has no extension, so the runtime adds the platform's own suffix when it loads
        /// the library.
        /// </summary>
        private const string Dll = "hidapi";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_init();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_exit();

        /// <summary>
        /// With IntPtr.Zero as serial_number, hidapi opens the first device with these IDs, and it
        /// returns IntPtr.Zero when none opens.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr hid_open(ushort vendor_id, ushort product_id, IntPtr serial_number);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hid_close(IntPtr device);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_write(IntPtr device, byte[] data, UIntPtr length);

        /// <summary>
        /// Returns the number of bytes read, 0 when the timeout passes with no report, and -1 on
        /// error.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_read_timeout(IntPtr device, byte[] data, UIntPtr length, int milliseconds);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int hid_get_product_string(IntPtr device, byte[] buffer, UIntPtr maxlen);
    }
}
