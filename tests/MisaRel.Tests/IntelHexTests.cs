/*
 * Checks Intel HEX handling against literal strings: records built from a type plus queued data
 * characters or a write subfunction must render with the right length, type and checksum, and
 * hex-file lines must yield their length, address and data bytes.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace MisaRel.Tests
{
    /// <summary>
    /// The ISP records that the GPIB Slave update sends, and the hex-file lines it reads.
    /// </summary>
    public class IntelHexTests
    {
        [Fact]
        public void ReadRequestForTheFirstBlockAsSerialFlashReaderBuildsIt()
        {
            intelHexRecord r = new intelHexRecord(recordTypes.DisplayDeviceData);
            foreach (char c in "0000007F00")
                r.recordData.Enqueue(c);

            // The ten queued characters are five data bytes, so the length is 05 and the type is
            // 04; checksum 0x78 is the two's complement of 05+04+7F = 0x88.
            Assert.Equal(":050000040000007F0078", r.AsString());
        }

        [Fact]
        public void MiscellaneousWriteCountsItsSubfunctionInLengthAndChecksum()
        {
            intelHexRecord r = new intelHexRecord(recordTypes.MiscellaneousWrite);
            r.writeSubfunction = miscellaneousWriteSubfunctions.EraseBlock0;

            // Subfunction byte 01 is the only data, so the length is 01, and FB negates 01+03+01 =
            // 05.
            Assert.Equal(":0100000301FB", r.AsString());
        }

        [Fact]
        public void HexFileLinesGiveTheirLengthAddressAndData()
        {
            string file = ":10010000214601360121470136007EFE09D2190140\n"
                        + "\n"
                        + ":0400F000DEADBEEFD4\n"
                        + ":00000001FF\n";
            string[] lines = new StringReader(file).AsEnumerable().ToArray();

            Assert.Equal(new[] { 16, 0, 4, 0 }, lines.Select(l => l.Length()));
            // programFlash's query: blank and empty records are left out, the rest sorted by address.
            Assert.Equal(new ushort[] { 0x00F0, 0x0100 },
                lines.Where(l => l.Length() != 0).OrderBy(l => l.Address()).Select(l => l.Address()));
            // Data starts after the colon and the eight hex digits of length, address and type,
            // and four bytes span eight characters.
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }, lines[2].Substring(9, lines[2].Length() * 2).DataCompressor());
        }
    }
}
