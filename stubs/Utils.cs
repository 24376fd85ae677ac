// Stand-in for the vendor toolkit's byte conversions (no vendor toolkit can be had here).
using System;
using System.Text;

namespace RalreLia.AE.Utils
{
    public static class Utils
    {
        public static string ByteArrayToHex(byte[] bytes)
        {
            return bytes == null ? null : BitConverter.ToString(bytes).Replace("-", "");
        }

        public static string ByteArrayToUTF8String(byte[] bytes)
        {
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// The card holds a date as four packed BCD bytes, yyyyMMdd; it is shown as dd/MM/yyyy.
        /// </summary>
        public static string ByteArrayToStringDate(byte[] bytes)
        {
            if (bytes == null) return null;
            string digits = ByteArrayToHex(bytes);
            return digits.Substring(6, 2) + "/" + digits.Substring(4, 2) + "/" + digits.Substring(0, 4);
        }
    }
}
