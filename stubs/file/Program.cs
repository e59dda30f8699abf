// A stand-in, written for this project, for the Windows build of the `file` utility (and its
// libmagic), which no package registry serves. It knows only U-Boot legacy images (uImage) and
// calls everything else "data".
using System;
using System.IO;
using System.Text;

namespace FileStub
{
    /// <summary>
    /// Prints a `file`-style description of each path given on the command line.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Describes every argument. Like `file`, it returns 0 even when a file cannot be opened.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: file FILE...");
                return 1;
            }
            foreach (string path in args)
            {
                try
                {
                    Console.WriteLine(path + ": " + Describe(ReadHeader(path)));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                    || e is ArgumentException || e is NotSupportedException)
                {
                    Console.WriteLine(path + ": cannot open `" + path + "' (" + e.Message + ")");
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads up to the first 64 bytes of the file, the size of a U-Boot legacy header.
        /// </summary>
        private static byte[] ReadHeader(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] header = new byte[64];
                int count = 0;
                int read;
                while (count < header.Length && (read = stream.Read(header, count, header.Length - count)) > 0)
                {
                    count += read;
                }
                Array.Resize(ref header, count);
                return header;
            }
        }

        /// <summary>
        /// Returns the description of a U-Boot legacy image header, or "data" for anything else.
        /// </summary>
        private static string Describe(byte[] b)
        {
            if (b.Length < 64 || BigEndian(b, 0) != 0x27051956)
            {
                return "data";
            }
            int end = Array.IndexOf(b, (byte)0, 32, 32);
            string name = Encoding.ASCII.GetString(b, 32, (end < 0 ? 64 : end) - 32);
            string os = b[28] == 5 ? "Linux" : "unknown";
            string arch = b[29] == 2 ? "ARM" : "unknown";
            string type = b[30] == 2 ? "OS Kernel Image" : b[30] == 4 ? "Multi-File Image" : "unknown";
            string comp = b[31] == 0 ? "Not compressed" : b[31] == 1 ? "gzip" : "unknown";
            return "u-boot legacy uImage, " + name + ", " + os + "/" + arch + ", " + type + " ("
                + comp + "), " + BigEndian(b, 12) + " bytes";
        }

        /// <summary>
        /// Reads an unsigned big-endian 32-bit value at the given offset.
        /// </summary>
        private static uint BigEndian(byte[] b, int offset)
        {
            return (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3]);
        }
    }
}
