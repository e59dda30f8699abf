using System.Linq;

namespace MisaRel
{
    /// <summary>
    /// Remaps the flash of GPIB Slave firmware 2.19 and older, whose EE_Block_Number points at the
    /// old block.
    /// </summary>
    public class FlashRemapper_219
    {
        private xtrSerialPort sp;

        public FlashRemapper_219(xtrSerialPort sp)
        {
            this.sp = sp;
        }

        /// <summary>
        /// Writes the new block 0x400 to EE_Block_Number: the type-03 record 0x0B 0x40 0x00,
        /// big endian, with its checksum, ":030000030B4000AF".
        /// </summary>
        public void RemapFlash()
        {
            ushort[] records = { 0x03, 0x00, 0x00, 0x03, 0x0B, 0x40, 0x00 };
            byte checksum = (byte)(-ChecksumCalculator.GetChecksum(records, 0, (ushort)records.Length) & 0xFF);
            sp.transmitCommand(":" + string.Concat(records.Select(r => r.ToString("X2"))) + checksum.ToString("X2"));
        }
    }
}
