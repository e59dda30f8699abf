/*
 * Builds one Intel-HEX-style ASCII record. Callers set the record type and queue data as hex
 * characters, then AsString assembles the colon, length, address, type, optional subfunction
 * bytes, data and checksum. Length and checksumByte are recomputed from current state on each
 * call, and MiscellaneousWrite records add their subfunction bytes to both. Values are held as
 * nibbles, one per hex character, and converted through hexConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MisaRel
{
    public class intelHexRecord
    {
        #region Properties
        public char[] Length
        {
            get 
            {
                // Byte count is half the queued characters, e.g. ten characters give 5, emitted as
                // "05"; an odd character count is rounded down.
                byte lengthByte = (byte)(recordData.Count() / 2);
                //Adds the length of the misellaneous write subfunctions if there are any
                if (recordType == recordTypes.MiscellaneousWrite)
                    lengthByte += (byte)(writeSubfunctionsToByteArray(writeSubfunction).Length / 2);
                
                byte[] lengthBytes = ByteToByteArray(lengthByte);
                return lengthBytes.Select(b=>hexConverter.ToChar(b)).ToArray();
            }
        }
        public recordTypes recordType { get; set;}
        //Address is always four bytes wide
        public char[] address {get; set; }
        private Queue<char> _recordData;
        public Queue<char> recordData
        {
            get { return _recordData; }
            set { _recordData = value; }
        }
        public miscellaneousWriteSubfunctions writeSubfunction {get; set;}
        #endregion
        #region Methods
        public static byte[] recordTypesToByteArray(recordTypes rt)
        {
            return new byte[]{0x00,(byte)rt};
        }
        public static byte[] writeSubfunctionsToByteArray(miscellaneousWriteSubfunctions sub)
        {
            switch (sub)
            {
                case miscellaneousWriteSubfunctions.DoubleClock:
                    // Each element is one nibble, so this is "0505": two bytes added to the
                    // length.
                    return new byte[]{0x00,0x05,0x00,0x05};
                case miscellaneousWriteSubfunctions.EraseBlock0:
                    return new byte[]{0x00,0x01};
                case miscellaneousWriteSubfunctions.EraseSector:
                    return new byte[]{0x00,0x08};
                case miscellaneousWriteSubfunctions.ProgramSecurityBit:
                    return new byte[]{0x00,0x05,0x00,0x01};
                default:
                    return null;
            }
        }
        public static byte ByteArrayToByte(byte[] ba)
        {
            // Packs two nibbles high-first, e.g. {0x0A,0x05} gives 0xA5; bits above the low four
            // of each element are ignored.
            return ((byte)(((ba[0] & 0xf) << 4) + (ba[1] & 0xf)));
        }
        public static byte[] ByteToByteArray(byte b)
        {
            // Inverse of ByteArrayToByte: 0xA5 gives {0x0A,0x05}.
            return new byte[]{(byte)((b & 0xf0)>>4), (byte)(b & (0x0f))};
        }
        public static byte CharPairToByte(char[] record_data)
        {
            return ByteArrayToByte(new byte[]{hexConverter.ToByte(record_data[0]),hexConverter.ToByte(record_data[1])});
        }
        public byte checksumByte()
        {
            //Length is converted to char representation to get the hex value for it
            byte checksum = CharPairToByte(Length);
            //Convert 4 nibble address to char pairs for checksum hex equivalent
            checksum += CharPairToByte(new char[]{address[0],address[1]});
            checksum += CharPairToByte(new char[]{address[2],address[3]});
            checksum += ByteArrayToByte(recordTypesToByteArray(recordType));
            if (recordType == recordTypes.MiscellaneousWrite)
                checksum += (byte)writeSubfunctionsToByteArray(writeSubfunction).Select((bt,index) => {return index%2!=0?bt:bt<<4;}).Sum();
            //Converts nibble segments to the hex equivalent to sum the entire segement
            checksum += (byte)recordData.AsParallel().Select((element,index) => { return index%2!=0?hexConverter.ToByte(element):hexConverter.ToByte(element)<<4;}).Sum();
            // Two's complement of the wrapped byte sum, e.g. a sum of 0x2C gives 0xD4, so all
            // record bytes plus the checksum total zero modulo 256.
            checksum = (byte)((-checksum)&0xff);

            return checksum;
        }
       public string AsString()
        {
            System.Text.StringBuilder hexLine = new System.Text.StringBuilder(string.Empty);
            hexLine.Append(':');
            hexLine.Append(Length);
            hexLine.Append(address);
            foreach (char n in recordTypesToByteArray(recordType).Select( bt => hexConverter.ToChar(bt)))
                hexLine.Append(n);
            if(recordType == recordTypes.MiscellaneousWrite)
                foreach(char n in writeSubfunctionsToByteArray(writeSubfunction).Select( bt => hexConverter.ToChar(bt)))
                    hexLine.Append(n);
            //Append contents
            foreach (char q in recordData)
                hexLine.Append(q);
            // The checksum is split into two nibbles so that it prints as two hex characters.
            foreach (char n in ByteToByteArray(checksumByte()).Select(bt => hexConverter.ToChar(bt)))
                hexLine.Append(n);
            return hexLine.ToString();
        }
        #endregion
        #region Constructors
        public intelHexRecord(recordTypes rt)
        {
            recordData = new Queue<char>();
            // Defaults to "0000"; SerialFlashReader never sets an address, so its records carry
            // this value.
            address = new char[]{'0','0','0','0'};
            recordType = rt;
        }
        #endregion
    }
}
