namespace MisaRel
{
    /// <summary>
    /// Sums the bytes of a record; the caller takes the two's complement for the checksum.
    /// </summary>
    public static class ChecksumCalculator
    {
        /// <summary>
        /// The sum of count values from start.
        /// </summary>
        public static ushort GetChecksum(ushort[] values, int start, ushort count)
        {
            ushort sum = 0;
            for (int i = start; i < start + count; i++)
            {
                sum += values[i];
            }
            return sum;
        }
    }
}
