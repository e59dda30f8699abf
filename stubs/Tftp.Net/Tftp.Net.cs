// Tftp.Net stand-in: this file was written for the MisaRel project to replace the Tftp.Net
// library, because no package registry serves that library. It contains only the members that
// MisaRel's MainWindow uses. It is a small TFTP server (RFC 1350) on UDP port 69. It serves read
// requests in octet mode (a netascii request is served as octet) and ignores options (RFC 2347).
// It never accepts a write request.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    /// <summary>
    /// Handles a read or write request that the server received from a client.
    /// </summary>
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);

    /// <summary>
    /// Reports how much of a transfer the client has acknowledged so far.
    /// </summary>
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);

    /// <summary>
    /// Reports that a transfer failed.
    /// </summary>
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    /// <summary>
    /// Reports that a transfer finished: the client acknowledged the last block.
    /// </summary>
    public delegate void TftpEventHandler(ITftpTransfer transfer);

    /// <summary>
    /// A transfer that a client requested. The request handler either starts it or cancels it.
    /// A transfer that is neither started nor cancelled gets no answer.
    /// </summary>
    public interface ITftpTransfer
    {
        /// <summary>
        /// The file name exactly as the client sent it in its request.
        /// </summary>
        string Filename { get; }

        /// <summary>
        /// Raised on a server thread each time the client acknowledges a block.
        /// </summary>
        event TftpProgressHandler OnProgress;

        /// <summary>
        /// Raised on a server thread when the transfer fails: the client sent an error, stopped
        /// acknowledging blocks, or the stream could not be read.
        /// </summary>
        event TftpErrorHandler OnError;

        /// <summary>
        /// Raised on a server thread once the client has acknowledged the last block.
        /// </summary>
        event TftpEventHandler OnFinished;

        /// <summary>
        /// Sends the rest of <paramref name="data"/> to the client from a UDP port of this
        /// transfer's own, in 512-byte blocks. Returns at once; the transfer runs on its own thread.
        /// The caller keeps ownership of the stream.
        /// </summary>
        void Start(Stream data);

        /// <summary>
        /// Answers the client with the given ERROR packet and ends the transfer.
        /// </summary>
        void Cancel(TftpErrorPacket reason);
    }

    /// <summary>
    /// An ERROR packet that refuses or ends a transfer.
    /// </summary>
    public class TftpErrorPacket
    {
        /// <summary>
        /// RFC 1350 error code 1, "File not found".
        /// </summary>
        public static TftpErrorPacket FileNotFound { get; } = new TftpErrorPacket(1, "File not found");

        /// <summary>
        /// RFC 1350 error code 2, "Access violation".
        /// </summary>
        public static TftpErrorPacket AccessViolation { get; } = new TftpErrorPacket(2, "Access violation");

        internal TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        internal ushort ErrorCode { get; }

        /// <summary>
        /// The message that the packet carries to the client.
        /// </summary>
        public string ErrorMessage { get; }
    }

    /// <summary>
    /// How much of a transfer the client has acknowledged.
    /// </summary>
    public class TftpTransferProgress
    {
        private readonly long transferred;
        private readonly long total;

        internal TftpTransferProgress(long transferred, long total)
        {
            this.transferred = transferred;
            this.total = total;
        }

        /// <summary>
        /// The whole percentage sent followed by the byte counts, for example
        /// "42% (215040 of 512000 bytes)". If the stream's length is unknown, the percentage is 0.
        /// </summary>
        public override string ToString()
        {
            if (total < 0)
            {
                return "0% (" + transferred + " bytes)";
            }
            long percent = total == 0 ? 100 : Math.Min(100, transferred * 100 / total);
            return percent + "% (" + transferred + " of " + total + " bytes)";
        }
    }

    /// <summary>
    /// Why a transfer failed.
    /// </summary>
    public class TftpTransferError
    {
        private readonly string message;

        internal TftpTransferError(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// A description of what went wrong.
        /// </summary>
        public override string ToString()
        {
            return message;
        }
    }

    /// <summary>
    /// A TFTP server on UDP port 69 of all IPv4 addresses. Each read or write request is offered
    /// to <see cref="OnReadRequest"/> or <see cref="OnWriteRequest"/> on the server's own thread.
    /// </summary>
    public class TftpServer
    {
        private const int Port = 69;

        private readonly object sync = new object();
        private readonly HashSet<string> busyClients = new HashSet<string>();
        private Socket socket;

        /// <summary>
        /// Raised when a client asks to read a file.
        /// </summary>
        public event TftpServerEventHandler OnReadRequest;

        /// <summary>
        /// Raised when a client asks to write a file.
        /// </summary>
        public event TftpServerEventHandler OnWriteRequest;

        /// <summary>
        /// Creates a server that does not listen until <see cref="Start"/> is called.
        /// </summary>
        public TftpServer()
        {
        }

        /// <summary>
        /// Starts listening on UDP port 69. Does nothing if the server is already listening.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (socket != null)
                {
                    return;
                }
                Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    listener.Bind(new IPEndPoint(IPAddress.Any, Port));
                }
                catch
                {
                    listener.Dispose();
                    throw;
                }
                socket = listener;
                Thread thread = new Thread(() => Listen(listener));
                thread.IsBackground = true;
                thread.Name = "TFTP server";
                thread.Start();
            }
        }

        private void Listen(Socket listener)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = listener.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset
                    || e.SocketErrorCode == SocketError.MessageSize)
                {
                    continue;
                }
                catch (Exception)
                {
                    // The socket is unusable: forget it so that the next Start binds again.
                    lock (sync)
                    {
                        if (socket == listener)
                        {
                            socket = null;
                        }
                    }
                    listener.Dispose();
                    return;
                }
                HandleRequest(buffer, length, (IPEndPoint)from);
            }
        }

        private void HandleRequest(byte[] packet, int length, IPEndPoint client)
        {
            // RRQ (1) and WRQ (2): opcode, file name, 0, mode, 0, then options that are ignored.
            if (length < 4 || packet[0] != 0 || (packet[1] != 1 && packet[1] != 2))
            {
                return;
            }
            bool isWrite = packet[1] == 2;
            string[] fields = Encoding.UTF8.GetString(packet, 2, length - 2).Split('\0');
            if (fields.Length < 3 || fields[0].Length == 0)
            {
                return;
            }

            // A client that repeats its request while its transfer runs is not offered it twice.
            string key = client.ToString();
            lock (sync)
            {
                if (!busyClients.Add(key))
                {
                    return;
                }
            }
            TftpTransfer transfer = new TftpTransfer(fields[0], client, isWrite, () =>
            {
                lock (sync)
                {
                    busyClients.Remove(key);
                }
            });

            TftpServerEventHandler handler = isWrite ? OnWriteRequest : OnReadRequest;
            try
            {
                if (handler != null)
                {
                    handler(transfer, client);
                }
            }
            catch (Exception)
            {
                // A failing handler must not stop the server.
            }
            transfer.ReleaseIfIdle();
        }
    }

    /// <summary>
    /// The server's transfer: sends a stream to one client, block by block.
    /// </summary>
    internal sealed class TftpTransfer : ITftpTransfer
    {
        private const int BlockSize = 512;
        private const int TimeoutMilliseconds = 2000;
        private const int Resends = 4;

        private readonly IPEndPoint client;
        private readonly bool isWrite;
        private readonly object sync = new object();
        private Action release;
        private bool begun;
        private volatile bool cancelled;
        private Socket socket;

        internal TftpTransfer(string filename, IPEndPoint client, bool isWrite, Action release)
        {
            Filename = filename;
            this.client = client;
            this.isWrite = isWrite;
            this.release = release;
        }

        public string Filename { get; }

        public event TftpProgressHandler OnProgress;

        public event TftpErrorHandler OnError;

        public event TftpEventHandler OnFinished;

        public void Start(Stream data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (isWrite)
            {
                // Only reads are served: a started write request is refused.
                Cancel(TftpErrorPacket.AccessViolation);
                RaiseError("Write requests are not supported; the request was refused");
                return;
            }
            Socket own;
            lock (sync)
            {
                if (begun)
                {
                    return;
                }
                begun = true;
                own = OpenSocket();
                socket = own;
            }
            Thread thread = new Thread(() => Run(own, data));
            thread.IsBackground = true;
            thread.Name = "TFTP transfer " + Filename;
            thread.Start();
        }

        public void Cancel(TftpErrorPacket reason)
        {
            if (reason == null)
            {
                throw new ArgumentNullException(nameof(reason));
            }
            Socket running;
            lock (sync)
            {
                cancelled = true;
                running = socket;
                begun = true;
            }
            if (running != null)
            {
                // The sending thread sees the flag, stops and closes its socket.
                TrySendError(running, reason.ErrorCode, reason.ErrorMessage, client);
                return;
            }
            using (Socket own = OpenSocket())
            {
                TrySendError(own, reason.ErrorCode, reason.ErrorMessage, client);
            }
            Release();
        }

        internal void ReleaseIfIdle()
        {
            lock (sync)
            {
                if (begun)
                {
                    return;
                }
            }
            Release();
        }

        private void Run(Socket own, Stream data)
        {
            try
            {
                long total = data.CanSeek ? data.Length - data.Position : -1;
                long sent = 0;
                byte[] packet = new byte[4 + BlockSize];
                ushort block = 0;
                while (true)
                {
                    unchecked
                    {
                        block++;
                    }
                    int count = Fill(data, packet, 4, BlockSize);
                    packet[0] = 0;
                    packet[1] = 3;
                    packet[2] = (byte)(block >> 8);
                    packet[3] = (byte)block;
                    string failure = SendAndAwaitAck(own, packet, 4 + count, block);
                    if (failure != null)
                    {
                        if (!cancelled)
                        {
                            RaiseError(failure);
                        }
                        return;
                    }
                    sent += count;
                    TftpTransferProgress progress = new TftpTransferProgress(sent, total);
                    Raise(() => OnProgress?.Invoke(this, progress));
                    if (count < BlockSize)
                    {
                        Raise(() => OnFinished?.Invoke(this));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                if (!cancelled)
                {
                    TrySendError(own, 0, "Transfer failed on the server", client);
                    RaiseError("Transfer failed: " + e.Message);
                }
            }
            finally
            {
                own.Dispose();
                Release();
            }
        }

        // Sends one DATA packet until the client acknowledges it; returns null on success or why
        // the transfer has to stop.
        private string SendAndAwaitAck(Socket own, byte[] packet, int length, ushort block)
        {
            byte[] reply = new byte[1024];
            for (int attempt = 0; attempt <= Resends; attempt++)
            {
                own.SendTo(packet, 0, length, SocketFlags.None, client);
                Stopwatch waited = Stopwatch.StartNew();
                while (true)
                {
                    if (cancelled)
                    {
                        return "Cancelled";
                    }
                    long remaining = TimeoutMilliseconds - waited.ElapsedMilliseconds;
                    if (remaining <= 0 || !own.Poll((int)remaining * 1000, SelectMode.SelectRead))
                    {
                        break;
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int received;
                    try
                    {
                        received = own.ReceiveFrom(reply, ref from);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset
                        || e.SocketErrorCode == SocketError.MessageSize)
                    {
                        continue;
                    }
                    if (!from.Equals(client))
                    {
                        TrySendError(own, 5, "Unknown transfer ID", from);
                        continue;
                    }
                    if (received < 4 || reply[0] != 0)
                    {
                        continue;
                    }
                    int number = (reply[2] << 8) | reply[3];
                    if (reply[1] == 4 && number == block)
                    {
                        return null;
                    }
                    if (reply[1] == 5)
                    {
                        string text = Encoding.UTF8.GetString(reply, 4, received - 4).TrimEnd('\0');
                        return "The client sent error " + number + ": " + text;
                    }
                    // Anything else, such as a repeated ACK of the previous block, is ignored.
                }
            }
            return "Timeout: block " + block + " was not acknowledged after " + (Resends + 1) + " tries";
        }

        private static int Fill(Stream data, byte[] buffer, int offset, int count)
        {
            int filled = 0;
            while (filled < count)
            {
                int read = data.Read(buffer, offset + filled, count - filled);
                if (read <= 0)
                {
                    break;
                }
                filled += read;
            }
            return filled;
        }

        private static Socket OpenSocket()
        {
            Socket own = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            own.Bind(new IPEndPoint(IPAddress.Any, 0));
            return own;
        }

        private static void TrySendError(Socket own, ushort code, string message, EndPoint to)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            byte[] packet = new byte[5 + text.Length];
            packet[1] = 5;
            packet[2] = (byte)(code >> 8);
            packet[3] = (byte)code;
            Array.Copy(text, 0, packet, 4, text.Length);
            try
            {
                own.SendTo(packet, to);
            }
            catch (Exception)
            {
                // The error packet is a courtesy; the transfer ends either way.
            }
        }

        private void RaiseError(string message)
        {
            TftpTransferError error = new TftpTransferError(message);
            Raise(() => OnError?.Invoke(this, error));
        }

        private static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception)
            {
                // A failing subscriber must not break the transfer or the server.
            }
        }

        private void Release()
        {
            Interlocked.Exchange(ref release, null)?.Invoke();
        }
    }
}
