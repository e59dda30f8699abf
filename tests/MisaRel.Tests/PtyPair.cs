/*
 * Starts socat to join two pseudo-terminals through symlinks in a new temp folder, then gives the
 * test a SerialPort on one end and the resolved device path of the other. UnitRead waits for an
 * exact character count, and Dispose closes the port, kills socat and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace MisaRel.Tests
{
    /// <summary>
    /// Two joined pseudo-terminals made by socat: the class under test opens ProgramPort, and
    /// the test plays the unit on Unit.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        private readonly string folder;
        public string ProgramPort { get; }
        public SerialPort Unit { get; }

        public PtyPair()
        {
            folder = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string a = Path.Combine(folder, "a"), b = Path.Combine(folder, "b");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
            // Polls up to 100 times at 50 ms, about 5 seconds; if the links never appear, the loop
            // simply ends.
            for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
                Thread.Sleep(50);
            ProgramPort = new FileInfo(a).ResolveLinkTarget(true).FullName;
            // Reads time out after 3000 ms, so a missing reply throws TimeoutException instead of
            // hanging.
            Unit = new SerialPort(new FileInfo(b).ResolveLinkTarget(true).FullName, 9600) { ReadTimeout = 3000, NewLine = "\r" };
            Unit.Open();
        }

        /// <summary>
        /// Reads exactly count characters from the unit's side.
        /// </summary>
        public string UnitRead(int count)
        {
            char[] buffer = new char[count];
            // Read may return fewer characters than asked, so partial reads are summed until count
            // is reached.
            for (int read = 0; read < count; )
                read += Unit.Read(buffer, read, count - read);
            return new string(buffer);
        }

        public void Dispose()
        {
            Unit.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
