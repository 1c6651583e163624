// Stand-in for the moddingSuite library (see README.md).
using System;

namespace moddingSuite.Util
{
    public static class Utils
    {
        /// <summary>
        /// "0A1B" gives { 0x0A, 0x1B }; throws FormatException for text that is not hex digits.
        /// </summary>
        public static byte[] StringToByteArrayFastest(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
