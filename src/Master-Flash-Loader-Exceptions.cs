using System;
using System.Linq;

namespace MisaRel
{
    /// <summary>
    /// Exception thrown when a write operation to serial port has timed out
    /// </summary>
    public class SerialWriteTimeoutException : UpdaterException
    {
        /// <summary>
        /// Each message is fixed per type and passed to UpdaterException, so the exception type
        /// alone identifies the failure.
        /// </summary>
        private const String errorMessage = "Serial port timed out during a write operation.";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SerialWriteTimeoutException() : base(errorMessage)
        {
        }
    }

    /// <summary>
    /// Exception thrown when maximum retries for sending a single
    /// character have been exceeded.
    /// </summary>
    public class SerialPortMaxRetriesException : UpdaterException
    {
        private const String errorMessage = "Failed to communicate with serial port after maximum retry attempts.";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SerialPortMaxRetriesException() : base(errorMessage)
        {
        }
    }

    /// <summary>
    /// Exception thrown when we fail to read from the master file due to low system read memory resources or thread count limit.
    /// </summary>
    public class MasterFileRanOutOfReadMemory : UpdaterException
    {
        /// <summary>
        /// The memory and I/O failures are split into master and slave classes so the caller can
        /// tell which of the two flash files failed to load.
        /// </summary>
        private const String errorMessage = "Ran out of memory while reading the master flash file.";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public MasterFileRanOutOfReadMemory() : base(errorMessage)
        {
        }
    }


    /// <summary>
    /// Exception thrown when we fail to read from the master file due to I/O errors.
    /// </summary>
    public class MasterFileIOError : UpdaterException
    {
        private const String errorMessage = "An error occurred while reading the master flash file.";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public MasterFileIOError() : base(errorMessage)
        {
        }
    }


    /// <summary>
    /// Exception thrown when we fail to read from the Slave file due to low system read memory resources or thread count limit.
    /// </summary>
    public class SlaveFileRanOutOfReadMemory : UpdaterException
    {
        private const String errorMessage = "Ran out of memory while reading the slave flash file.";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SlaveFileRanOutOfReadMemory() : base(errorMessage)
        {
        }
    }


    /// <summary>
    /// Exception thrown when we fail to read from the slave file due to I/O errors.
    /// </summary>
    public class SlaveFileIOError : UpdaterException
    {
        private const String errorMessage = "An error occurred while reading the slave flash file.";

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SlaveFileIOError() : base(errorMessage)
        {
        }
    }


    /// <summary>
    /// Exception thrown when we don't have permission to read from specified flash file.
    /// </summary>
    public class FileUnauthorizedAccess : UpdaterException
    {
        /// <summary>
        /// Composite format string. It must keep exactly one {0} placeholder, because
        /// getErrorString supplies a single argument.
        /// </summary>
        private const String errorMessage = "Don't have the required permission to open the {0} flash file.";

        /// <summary>
        /// Constructor
        /// </summary>
        public FileUnauthorizedAccess(FileType type) : base(getErrorString(type))
        {
        }

        /// <summary>
        /// Utility to obtain the error message based off FileType argument.
        /// </summary>
        /// <param name="type">Type of the flash file that could not be opened.</param>
        /// <returns>A string containing the exact error message to report.</returns>
        private static String getErrorString(FileType type)
        {
            // Any FileType other than MASTER is reported as "slave", so a new enum value would
            // silently read as slave.
            String serializedType = (type == FileType.MASTER) ? "master" : "slave";

            // The {0} placeholder in errorMessage takes the lowercase file-type word, e.g. "Don't
            // have the required permission to open the master flash file."
            return String.Format(errorMessage, serializedType);
        }
    }

    /// <summary>
    /// Derives from Exception directly rather than UpdaterException, so handlers that catch only
    /// UpdaterException will not see a cancellation.
    /// </summary>
    public class cancellationException : Exception
    {
        public cancellationException()
        {
        }
    }
}
