// A stand-in written for this project for the ZModem_Protocol library, which no package
// registry serves. It has only the members MisaRel's MainWindow uses: the constructor taking
// a SerialPort, ZModemTransfert and BytesTransferedEvent with its BytesTransferedEventArgs.
// It is a small ZModem sender of one file (CRC-16 binary headers, ZDLE escaping, restart
// at a ZRPOS offset), written from the protocol description.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace ZModem_Protocol
{
    /// <summary>
    /// Sends one file with ZModem over a serial port to a receiver at the other end.
    /// </summary>
    public class ZModem
    {
        private const byte ZPAD = (byte)'*';
        private const byte ZDLE = 0x18;
        private const byte ZBIN = (byte)'A';
        private const byte ZHEX = (byte)'B';
        private const byte XON = 0x11;

        private const byte ZRQINIT = 0;
        private const byte ZRINIT = 1;
        private const byte ZACK = 3;
        private const byte ZFILE = 4;
        private const byte ZSKIP = 5;
        private const byte ZNAK = 6;
        private const byte ZABORT = 7;
        private const byte ZFIN = 8;
        private const byte ZRPOS = 9;
        private const byte ZDATA = 10;
        private const byte ZEOF = 11;
        private const byte ZFERR = 12;
        private const byte ZCHALLENGE = 14;
        private const byte ZCAN = 16;

        private const byte ZCRCG = (byte)'i';
        private const byte ZCRCW = (byte)'k';
        private const byte ZRUB0 = (byte)'l';
        private const byte ZRUB1 = (byte)'m';

        private const byte ZCBIN = 1;
        private const byte ESCCTL = 0x40;

        private const int TimeoutMs = 10000;
        private const int FrameSize = 8192;
        private const int MaxSubpacket = 1024;

        private readonly SerialPort port;
        private readonly List<byte> output = new List<byte>();
        private byte lastSent;
        private bool escapeControls;
        private int cancelCount;

        /// <summary>
        /// Raised as file data goes out, with the bytes sent so far and the file's length.
        /// </summary>
        public event EventHandler<BytesTransferedEventArgs> BytesTransferedEvent;

        /// <summary>
        /// Creates a sender that will use the given serial port; the port may still be closed.
        /// </summary>
        public ZModem(SerialPort port)
        {
            this.port = port ?? throw new ArgumentNullException(nameof(port));
        }

        /// <summary>
        /// Progress of a transfer: the bytes of the file sent so far and the file's length.
        /// </summary>
        public class BytesTransferedEventArgs : EventArgs
        {
            internal BytesTransferedEventArgs(long bytesTransfered, long fileLength)
            {
                BytesTransfered = bytesTransfered;
                FileLength = fileLength;
            }

            /// <summary>
            /// The bytes of the file sent so far (it goes back when the receiver asks to resend).
            /// </summary>
            public long BytesTransfered { get; }

            /// <summary>
            /// The length of the file in bytes.
            /// </summary>
            public long FileLength { get; }
        }

        /// <summary>
        /// Sends the file with ZModem: opens the port if it is closed and closes it at the end.
        /// A header that gets no answer, or a negative one, is sent again at most
        /// <paramref name="retries"/> times before the transfer fails with an exception.
        /// </summary>
        public void ZModemTransfert(string fileName, int retries)
        {
            bool done = false;
            using FileStream file = File.OpenRead(fileName);
            try
            {
                if (!port.IsOpen)
                {
                    port.Open();
                }
                port.WriteTimeout = TimeoutMs;
                port.DiscardInBuffer();
                cancelCount = 0;
                lastSent = 0;

                int bufferSize = Handshake(retries);
                long offset = SendFileHeader(Path.GetFileName(fileName), file.Length,
                    File.GetLastWriteTimeUtc(fileName), retries);
                SendFileData(file, offset, bufferSize, retries);
                Finish(retries);
                done = true;
            }
            finally
            {
                if (!done && port.IsOpen)
                {
                    TrySendCancel();
                }
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
        }

        private int Handshake(int retries)
        {
            int failures = 0;
            while (true)
            {
                SendHexHeader(ZRQINIT, 0);
                while (true)
                {
                    Header h = WaitForHeader();
                    if (h == null)
                    {
                        CountFailure(ref failures, retries, "The receiver did not answer the ZModem request.");
                        break;
                    }
                    if (h.Type == ZRINIT)
                    {
                        escapeControls = (h.Data[3] & ESCCTL) != 0;
                        port.DiscardInBuffer();
                        return h.Data[0] | (h.Data[1] << 8);
                    }
                    CheckFatal(h);
                }
            }
        }

        private long SendFileHeader(string name, long length, DateTime modified, int retries)
        {
            // The file's name, then its length and its modification time (octal seconds since 1970).
            long seconds = new DateTimeOffset(modified).ToUnixTimeSeconds();
            string fields = length + " " + Convert.ToString(Math.Max(0, seconds), 8);
            byte[] info = Encoding.UTF8.GetBytes(name + "\0" + fields + "\0");
            int failures = 0;
            while (true)
            {
                SendBinaryHeader(ZFILE, (uint)ZCBIN << 24);
                SendSubpacket(info, info.Length, ZCRCW);
                Flush();
                while (true)
                {
                    Header h = WaitForHeader();
                    if (h == null || h.Type == ZRINIT || h.Type == ZNAK)
                    {
                        CountFailure(ref failures, retries, "The receiver did not accept the file's header.");
                        break;
                    }
                    if (h.Type == ZRPOS)
                    {
                        return Math.Min(h.Position, length);
                    }
                    CheckFatal(h);
                }
            }
        }

        private void SendFileData(FileStream file, long offset, int bufferSize, int retries)
        {
            long length = file.Length;
            int frameSize = bufferSize > 0 ? Math.Min(bufferSize, FrameSize) : FrameSize;
            int subpacket = Math.Min(frameSize, MaxSubpacket);
            byte[] buffer = new byte[subpacket];
            int failures = 0;
            long restartedAt = -1;
            while (true)
            {
                bool atEof = offset >= length;
                long frameEnd = length;
                if (atEof)
                {
                    SendBinaryHeader(ZEOF, (uint)length);
                    Flush();
                }
                else
                {
                    frameEnd = Math.Min(length, offset + frameSize);
                    file.Position = offset;
                    SendBinaryHeader(ZDATA, (uint)offset);
                    for (long p = offset; p < frameEnd;)
                    {
                        int n = (int)Math.Min(subpacket, frameEnd - p);
                        file.ReadExactly(buffer, 0, n);
                        p += n;
                        SendSubpacket(buffer, n, p == frameEnd ? ZCRCW : ZCRCG);
                        Flush();
                        BytesTransferedEvent?.Invoke(this, new BytesTransferedEventArgs(p, length));
                    }
                }
                while (true)
                {
                    Header h = WaitForHeader();
                    if (h == null || h.Type == ZNAK)
                    {
                        CountFailure(ref failures, retries, "The receiver stopped answering during the transfer.");
                        break;
                    }
                    if (h.Type == ZRPOS)
                    {
                        // After one bad subpacket the receiver may send ZRPOS several times while it
                        // skips the rest of the frame; those copies reach us before the ACK of the frame
                        // we resent from that offset, so they are not answered. Should that frame really
                        // be lost, the timeout sends it again.
                        if (h.Position == restartedAt && h.Position == offset)
                        {
                            continue;
                        }
                        CountFailure(ref failures, retries, "The receiver asked too often to resend the file's data.");
                        offset = Math.Min(h.Position, length);
                        restartedAt = offset;
                        break;
                    }
                    if (h.Type == ZACK && !atEof && h.Position == frameEnd)
                    {
                        offset = frameEnd;
                        restartedAt = -1;
                        failures = 0;
                        break;
                    }
                    if (h.Type == ZRINIT && atEof)
                    {
                        return;
                    }
                    CheckFatal(h);
                }
            }
        }

        private void Finish(int retries)
        {
            int failures = 0;
            while (true)
            {
                SendHexHeader(ZFIN, 0);
                while (true)
                {
                    Header h = WaitForHeader();
                    if (h == null)
                    {
                        CountFailure(ref failures, retries, "The receiver did not end the ZModem session.");
                        break;
                    }
                    if (h.Type == ZFIN)
                    {
                        port.Write("OO");
                        return;
                    }
                    CheckFatal(h);
                }
            }
        }

        private static void CountFailure(ref int failures, int retries, string message)
        {
            failures++;
            if (failures > retries)
            {
                throw new Exception(message);
            }
        }

        private static void CheckFatal(Header h)
        {
            switch (h.Type)
            {
                case ZSKIP:
                    throw new Exception("The receiver refused the file.");
                case ZABORT:
                case ZFERR:
                case ZCAN:
                    throw new Exception("The receiver aborted the ZModem transfer.");
            }
        }

        private void TrySendCancel()
        {
            try
            {
                byte[] cancel = new byte[18];
                for (int i = 0; i < cancel.Length; i++)
                {
                    cancel[i] = i < 8 ? ZDLE : (byte)0x08;
                }
                port.Write(cancel, 0, cancel.Length);
            }
            catch (Exception)
            {
                // The transfer has failed already; its own exception is the one to report.
            }
        }

        private void SendHexHeader(byte type, uint data)
        {
            byte[] h = HeaderBytes(type, data);
            ushort crc = Crc16(h, h.Length, 0);
            var text = new StringBuilder("**\u0018B");
            foreach (byte b in h)
            {
                text.Append(b.ToString("x2"));
            }
            text.Append(crc.ToString("x4"));
            foreach (char c in text.ToString())
            {
                output.Add((byte)c);
            }
            output.Add(0x0D);
            output.Add(0x8A);
            if (type != ZFIN && type != ZACK)
            {
                output.Add(XON);
            }
            lastSent = output[^1];
            Flush();
        }

        private void SendBinaryHeader(byte type, uint data)
        {
            byte[] h = HeaderBytes(type, data);
            ushort crc = Crc16(h, h.Length, 0);
            output.Add(ZPAD);
            output.Add(ZDLE);
            output.Add(ZBIN);
            lastSent = ZBIN;
            foreach (byte b in h)
            {
                PutEscaped(b);
            }
            PutEscaped((byte)(crc >> 8));
            PutEscaped((byte)crc);
        }

        private void SendSubpacket(byte[] data, int count, byte end)
        {
            for (int i = 0; i < count; i++)
            {
                PutEscaped(data[i]);
            }
            ushort crc = Crc16(data, count, 0);
            crc = Crc16(new[] { end }, 1, crc);
            output.Add(ZDLE);
            output.Add(end);
            lastSent = end;
            PutEscaped((byte)(crc >> 8));
            PutEscaped((byte)crc);
            if (end == ZCRCW)
            {
                output.Add(XON);
                lastSent = XON;
            }
        }

        private void PutEscaped(byte b)
        {
            bool escape;
            switch (b)
            {
                case ZDLE:
                case 0x10:
                case 0x90:
                case 0x11:
                case 0x91:
                case 0x13:
                case 0x93:
                    escape = true;
                    break;
                case 0x0D:
                case 0x8D:
                    escape = (lastSent & 0x7F) == '@' || escapeControls;
                    break;
                default:
                    escape = escapeControls && (b & 0x60) == 0;
                    break;
            }
            if (escape)
            {
                output.Add(ZDLE);
                b ^= 0x40;
            }
            output.Add(b);
            lastSent = b;
        }

        private void Flush()
        {
            if (output.Count > 0)
            {
                byte[] bytes = output.ToArray();
                output.Clear();
                port.Write(bytes, 0, bytes.Length);
            }
        }

        private static byte[] HeaderBytes(byte type, uint data)
        {
            return new[] { type, (byte)data, (byte)(data >> 8), (byte)(data >> 16), (byte)(data >> 24) };
        }

        private static ushort Crc16(byte[] data, int count, ushort crc)
        {
            for (int i = 0; i < count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        private sealed class Header
        {
            public byte Type;
            public byte[] Data;

            public long Position => (uint)(Data[0] | (Data[1] << 8) | (Data[2] << 16) | (Data[3] << 24));
        }

        // Waits up to the timeout for a hex or CRC-16 binary header from the receiver, skipping
        // anything else; returns null on timeout. Answers a ZCHALLENGE by itself.
        private Header WaitForHeader()
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                int c = ReadRaw(clock);
                if (c < 0)
                {
                    return null;
                }
                if (c != ZPAD)
                {
                    continue;
                }
                while (c == ZPAD)
                {
                    c = ReadRaw(clock);
                }
                if (c != ZDLE)
                {
                    continue;
                }
                c = ReadRaw(clock);
                byte[] h = new byte[7];
                bool ok = c == ZHEX ? ReadHex(h, clock) : c == ZBIN && ReadBinary(h, clock);
                if (!ok || Crc16(h, 7, 0) != 0)
                {
                    continue;
                }
                var header = new Header { Type = h[0], Data = new[] { h[1], h[2], h[3], h[4] } };
                if (header.Type == ZCHALLENGE)
                {
                    SendHexHeader(ZACK, (uint)header.Position);
                    continue;
                }
                return header;
            }
        }

        private bool ReadHex(byte[] h, Stopwatch clock)
        {
            for (int i = 0; i < h.Length; i++)
            {
                int high = HexValue(ReadRaw(clock));
                int low = HexValue(ReadRaw(clock));
                if (high < 0 || low < 0)
                {
                    return false;
                }
                h[i] = (byte)((high << 4) | low);
            }
            return true;
        }

        private static int HexValue(int c)
        {
            c &= 0x7F;
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            return -1;
        }

        private bool ReadBinary(byte[] h, Stopwatch clock)
        {
            for (int i = 0; i < h.Length; i++)
            {
                int c = ReadRaw(clock);
                while (c == XON || c == 0x13 || c == 0x91 || c == 0x93)
                {
                    c = ReadRaw(clock);
                }
                if (c == ZDLE)
                {
                    c = ReadRaw(clock);
                    if (c == ZRUB0)
                    {
                        c = 0x7F;
                    }
                    else if (c == ZRUB1)
                    {
                        c = 0xFF;
                    }
                    else if (c >= 0 && (c & 0x60) == 0x40)
                    {
                        c ^= 0x40;
                    }
                    else
                    {
                        return false;
                    }
                }
                if (c < 0)
                {
                    return false;
                }
                h[i] = (byte)c;
            }
            return true;
        }

        // Reads one byte before the header timeout runs out, or returns -1. Five CAN bytes in a
        // row from the receiver mean that it cancelled the transfer.
        private int ReadRaw(Stopwatch clock)
        {
            long left = TimeoutMs - clock.ElapsedMilliseconds;
            if (left <= 0)
            {
                return -1;
            }
            int c;
            try
            {
                port.ReadTimeout = (int)left;
                c = port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
            cancelCount = c == ZDLE ? cancelCount + 1 : 0;
            if (cancelCount >= 5)
            {
                throw new Exception("The receiver cancelled the ZModem transfer.");
            }
            return c;
        }
    }
}
