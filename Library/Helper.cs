using System;
using System.IO;

namespace Belvitec.Library
{
    public static class Helper
    {
        /// <summary>
        /// Hex text of the bytes for logs, for example "01 E2 00".
        /// </summary>
        public static string PrintBytes(byte[] data)
        {
            return BitConverter.ToString(data).Replace('-', ' ');
        }

        /// <summary>
        /// A dated log file path under the Log folder of the working directory, for example
        /// Log/Log_2026_12_14.txt for an empty name.
        /// </summary>
        public static string GetLogFile(string name)
        {
            return Path.Combine("Log", name + "Log_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt");
        }
    }
}
