using System;

namespace MisaRel
{
    /// <summary>
    /// Converts between a nibble and the hex digit that prints it.
    /// </summary>
    public static class hexConverter
    {
        private const string hexDigits = "0123456789ABCDEF";

        /// <summary>
        /// The upper-case hex digit of a nibble 0-15.
        /// </summary>
        public static char ToChar(byte nibble)
        {
            return hexDigits[nibble];
        }

        /// <summary>
        /// The value of a hex digit of either case.
        /// </summary>
        public static byte ToByte(char digit)
        {
            return Convert.ToByte(digit.ToString(), 16);
        }
    }
}
