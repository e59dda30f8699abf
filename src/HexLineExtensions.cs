using System;

namespace MisaRel
{
    /// <summary>
    /// Reads the fields of a hex line ":LLAAAATT&lt;data&gt;CC".
    /// </summary>
    public static class HexLineExtensions
    {
        /// <summary>
        /// The byte count LL, or 0 for a line too short to hold one, such as a blank line.
        /// </summary>
        public static int Length(this string line)
        {
            if (line.Length < 3)
                return 0;
            return Convert.ToInt32(line.Substring(1, 2), 16);
        }

        /// <summary>
        /// The address AAAA.
        /// </summary>
        public static ushort Address(this string line)
        {
            return Convert.ToUInt16(line.Substring(3, 4), 16);
        }

        /// <summary>
        /// The bytes that a string of hex-digit pairs encodes, for example "0A1B" gives 0x0A, 0x1B.
        /// </summary>
        public static byte[] DataCompressor(this string hexPairs)
        {
            return Convert.FromHexString(hexPairs);
        }
    }
}
