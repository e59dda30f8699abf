/*
 * Reads device memory back over the serial port as a lazy sequence of text lines. Each block of
 * 128 addresses is requested with a DisplayDeviceData record, and the eight lines returned for it
 * are yielded. Progress is written to the shared static _flashUpdater after every block.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MisaRel
{
    public static class SerialFlashReader
    {
        public static xtrFlashUpdater _flashUpdater;
        private const ushort _addressIncrement = 128;
        private const ushort _addressPerRead = 16;
        public static IEnumerable<string> AsEnumerable( this xtrSerialPort sp)
        {
            ushort address = 0x0000;
            char[] control_characters = new char[]{'\r','\n'};
            while(address < 0xFF7F)
            {
                intelHexRecord r = new intelHexRecord(recordTypes.DisplayDeviceData);
                foreach (char c in address.ToString("X4").ToCharArray())
                    r.recordData.Enqueue(c);
                // The data field carries the start and end addresses as four hex digits each, e.g.
                // 0x0080 gives 0080 and 00FF, followed by 00, so the record length comes to 05.
                foreach (char c in (address+_addressIncrement-1).ToString("X4").ToCharArray())
                    r.recordData.Enqueue(c);
                r.recordData.Enqueue('0');
                r.recordData.Enqueue('0');
                sp.Write(r.AsString());
                // One reply line is read and dropped before the eight lines that are yielded.
                sp.ReadLine();
                for(ushort lineIndex = 0;lineIndex != 8; lineIndex ++)
                {
                    string line = sp.ReadLine().TrimEnd(control_characters);
                    yield return line;
                }
                address += _addressIncrement;
                // The percentage is scaled against 65535, so it nears but does not reach 100;
                // _flashUpdater must be set before enumerating or this throws.
                var percentTotal = ((decimal)address * 100) / 65535;
                _flashUpdater.verifyPercentDone = (Int32)percentTotal;
            }
        }
    }
}
