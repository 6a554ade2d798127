using System;
using System.IO;
using System.Text;

namespace Library.HID
{
    /// <summary>
    /// One opened HID device. Handle is the hid_device pointer from hid_open, IntPtr.Zero when
    /// the device is absent or closed.
    /// </summary>
    public class USBDevice : IDisposable
    {
        private const int ReadTimeout = 1000;

        public IntPtr Handle { get; private set; }

        public USBDevice()
        {
        }

        public USBDevice(ushort vid, ushort pid)
        {
            Handle = HidApi.hid_open(vid, pid, IntPtr.Zero);
        }

        public void Write(byte[] data)
        {
            if (HidApi.hid_write(Handle, data, (UIntPtr)data.Length) < 0)
                throw new IOException("hid_write failed");
        }

        /// <summary>
        /// The bytes of one input report, or an empty array when none came within the timeout.
        /// </summary>
        public byte[] Read(int length)
        {
            byte[] data = new byte[length];
            int read = HidApi.hid_read_timeout(Handle, data, (UIntPtr)length, ReadTimeout);
            if (read < 0)
                throw new IOException("hid_read failed");
            Array.Resize(ref data, read);
            return data;
        }

        public string GetProductString()
        {
            // wchar_t is 2 bytes on Windows and 4 bytes elsewhere.
            bool utf16 = Environment.OSVersion.Platform == PlatformID.Win32NT;
            byte[] buffer = new byte[256 * (utf16 ? 2 : 4)];
            if (HidApi.hid_get_product_string(Handle, buffer, (UIntPtr)256) < 0)
                return "";
            return (utf16 ? Encoding.Unicode : Encoding.UTF32).GetString(buffer).Split('\0')[0];
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
                HidApi.hid_close(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
