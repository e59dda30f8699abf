/*
 * Defines the updater's exception family: a base that carries a message and an optional inner
 * exception and can show itself in an error box. Parameterless subclasses supply constant text.
 * The two-argument subclasses take caller text and keep the original exception as the inner one,
 * so its type and stack survive the rewrap.
 */
using System;
using System.Linq;
using System.Windows;
namespace MisaRel
{
    public class UpdaterException : Exception
    {
        /// <summary>
        /// Caption for the box shown by displayError; no subclass changes it, so every error shows
        /// the same title.
        /// </summary>
        private string windowCaption = "Programming Error";
        public UpdaterException(string message): base(message)
        {
        }
        /// <summary>
        /// Keeps the serial port's own exception as the inner one.
        /// </summary>
        public UpdaterException(string message, Exception inner): base(message, inner)
        {
        }
        /// <summary>
        /// Shows Message in a modal WPF message box with only an OK button and an error icon,
        /// blocking the caller until it is dismissed.
        /// </summary>
        public void displayError()
        {
            MessageBox.Show(this.Message,windowCaption,MessageBoxButton.OK,MessageBoxImage.Error);
        }
    }
    //Class for serial port open exception
    public class SerialPortOpenException : UpdaterException
    {
        /// <summary>
        /// Fixed text passed to the base; with no constructor arguments, callers cannot add the
        /// port name.
        /// </summary>
        private const string errorMessage = 
            "The COM port does not exist or could not be opened.";
        public SerialPortOpenException(): base(errorMessage)
        {
        }
    }
    public class SlaveSerialPortUnauthorizedAccessException : UpdaterException
    {
        /// <summary>
        /// The embedded newline splits the text onto two lines in the message box.
        /// </summary>
        private const string errorMessage =
            "Access to the serial port is denied.\nCheck to make sure another application" +
            " isn't using the serial port.";
        public SlaveSerialPortUnauthorizedAccessException(): base(errorMessage)
        {
        }
    }
    public class SlaveSerialPortInvalidOperationException : UpdaterException
    {
        /// <summary>
        /// Used for opening a port that is already open, distinct from the GPIB variant below that
        /// wraps the library's exception.
        /// </summary>
        private const string errorMessage =
            "Attempting to open an already open serial port.";
        public SlaveSerialPortInvalidOperationException(): base(errorMessage)
        {
        }
    }
    public class SerialPortFailedToClose : UpdaterException
    {
        private const string errorMessage =
            "Error while closing the serial port.";
        public SerialPortFailedToClose(): base(errorMessage)
        {
        }
    }
    public class SerialReadingFromClosedPort : UpdaterException
    {
        private const string errorMessage =
            "Attempting to read from a closed serial port.";
        public SerialReadingFromClosedPort(): base(errorMessage)
        {
        }
    }
    public class SerialTimeoutForAcknowledgement : UpdaterException
    {
        /// <summary>
        /// Fixed text with no inner exception, unlike SerialPortTimeoutException, which keeps the
        /// library's timeout.
        /// </summary>
        private const string errorMessage =
            "Timed out waiting for message acknowledgement from the serial port.";
        public SerialTimeoutForAcknowledgement(): base(errorMessage)
        {
        }
    }
    public class SerialWriteToClosedPort : UpdaterException
    {
        private const string errorMessage =
            "Attempting to write to a close serial port.";
        public SerialWriteToClosedPort(): base(errorMessage)
        {
        }
    }
    /// <summary>
    /// The GPIB Slave's serial port errors below each keep the port's own exception.
    /// </summary>
    public class SlaveGPIBSerialPortUnauthorizedAccessException : UpdaterException
    {
        /// <summary>
        /// xtrSerialPort raises this when a read or write finds the port not open, passing its own
        /// message text.
        /// </summary>
        public SlaveGPIBSerialPortUnauthorizedAccessException(string message, Exception inner): base(message, inner)
        {
        }
    }
    public class SlaveGPIBSerialPortInvalidOperationException : UpdaterException
    {
        public SlaveGPIBSerialPortInvalidOperationException(string message, Exception inner): base(message, inner)
        {
        }
    }
    public class SerialPortArgumentOutOfRangeException : UpdaterException
    {
        public SerialPortArgumentOutOfRangeException(string message, Exception inner): base(message, inner)
        {
        }
    }
    public class SerialPortArgumentException : UpdaterException
    {
        public SerialPortArgumentException(string message, Exception inner): base(message, inner)
        {
        }
    }
    public class SerialPortIOException : UpdaterException
    {
        public SerialPortIOException(string message, Exception inner): base(message, inner)
        {
        }
    }
    public class SerialPortTimeoutException : UpdaterException
    {
        /// <summary>
        /// xtrSerialPort wraps each read and write TimeoutException in this type, and its retry
        /// loops catch it by this type to decide whether to try again.
        /// </summary>
        public SerialPortTimeoutException(string message, Exception inner): base(message, inner)
        {
        }
    }
    public class SerialPortArgumentNullException : UpdaterException
    {
        public SerialPortArgumentNullException(string message, Exception inner): base(message, inner)
        {
        }
    }
    /// <summary>
    /// Raised when the GPIB Slave gives no proper reply after the maximum retry attempts.
    /// </summary>
    public class SerialPortImproperDeviceResponseException : UpdaterException
    {
        private const string errorMessage =
            "The device did not respond properly after the maximum retry attempts.";
        /// <summary>
        /// transmitCommand throws this when all eight attempts end without a reply that contains
        /// both "." and the echoed command; a timeout on the last attempt propagates as
        /// SerialPortTimeoutException instead.
        /// </summary>
        public SerialPortImproperDeviceResponseException(): base(errorMessage)
        {
        }
    }
}
