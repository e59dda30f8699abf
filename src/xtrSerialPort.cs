using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows;
using System.Threading;


namespace MisaRel
{
    public class xtrSerialPort : SerialPort
    {
        //All these methods are only called when flashing and the port is not in use
        //Therefore these use a readline similar to svi
        //COM port
        private const Byte dataBits = 8;
        private const Parity parity = Parity.None;
        private const StopBits  stopBits = StopBits.One;
        private const Handshake handShake = Handshake.None;
        private const UInt16 readTimeout = 10000;
        private const UInt16 writeTimeout = 1000;
        private const string successfulExecutionCode = ".";
        private const string checksumFailureCode = "X";
        private const string flashFailureCode = "F";
        private const string unsupportedCommandCode = "N";
        private const string invalidResponseCode = "E";
        private const UInt16 retryAttempts = 8;

        /// <summary>
        /// Parity, data bits and stop bits are fixed; only the port name and baud rate vary.
        /// </summary>
        public xtrSerialPort(string comPort, int baudRate): base(comPort, baudRate, parity, dataBits, stopBits)
        {
            this.Encoding = System.Text.Encoding.ASCII;
            this.Handshake = Handshake.None;
            this.ReadTimeout = readTimeout;
            this.WriteTimeout = writeTimeout;
            //Returns don't need to be appended when writing this COM port
            this.NewLineForWrite = false;
        }
        /// <summary>
        /// When true, Write adds a carriage return; the constructor leaves it off because records
        /// are sent without one.
        /// </summary>
        public Boolean NewLineForWrite { get; set; }
        public new string ReadLine()
        {
            // Every read is terminated by a carriage return, so this resets any other terminator
            // set beforehand.
            this.NewLine = "\r";
            try
            {
                // Serial port errors are rethrown as the program's own exception types so callers
                // can catch them by type.
                return (base.ReadLine());
            }
            // Rethrows internal exceptions
            catch(InvalidOperationException e)
            {
                throw new SlaveGPIBSerialPortInvalidOperationException("Attempting to read on a COM port that is not open", e);
            }
            catch(TimeoutException e)
            {
                throw new SerialPortTimeoutException("Read operation timed out", e);
            }
        }
        public new void WriteLine(string text)
        {
            try
            {
                base.WriteLine(text);
            }
            //Rethrow internal exceptions
            catch(ArgumentNullException e)
            {
                throw new SerialPortArgumentNullException("Writing a null string to the serial port", e);
            }
            catch(InvalidOperationException e)
            {
                throw new SlaveGPIBSerialPortInvalidOperationException("Writing to a serial port that is not open", e);
            }
            catch(TimeoutException e)
            {
                throw new SerialPortTimeoutException("Write to the serial port has timed out", e);
            }
        }
        //This method writes to the COM port, wrapper for base class
        public new void Write(string text)
        {
            if(NewLineForWrite)
                text += "\r";
            try
            {
                base.Write(text);
            }
            //Rethrow internal exceptions
            catch(ArgumentNullException e)
            {
                throw new SerialPortArgumentNullException("Writing a null string to the serial port", e);
            }
            catch(InvalidOperationException e)
            {
                throw new SlaveGPIBSerialPortInvalidOperationException("Writing to a serial port that is not open", e);
            }
            catch(TimeoutException e)
            {
                throw new SerialPortTimeoutException("Write to the serial port has timed out", e);
            }
        }
        //Only used for SCPI commands that require a response
        public string sendSCPICommand(string command)
        {
            string response = null;
            Boolean errorFlag = false;
            //Retries
            for (ushort attempt = 0;attempt != retryAttempts;attempt ++)
            {
                this.WriteLine(command);
                //If response is timed out, rethrow when max attempts is exceeded
                try
                {
                    // This is overwritten by the carriage-return terminator set inside ReadLine,
                    // so the read still ends at the carriage return.
                    this.NewLine = "\r\n";
                    response = this.ReadLine();
                    NewLine = "\r";
                }
                catch(SerialPortTimeoutException)
                {
                    // A timeout is swallowed until the last attempt, where it is rethrown instead
                    // of the improper-response exception.
                    if (attempt == retryAttempts - 1)
                        throw;
                    else
                        errorFlag = true;
                }
                //If there are no errors return the response
                if (!errorFlag)
                {
                    // Any response that did not time out is accepted without checking its
                    // contents.
                    return response;
                }
                else
                    //Otherwise reset the errorFlag and retry
                errorFlag = false;
            }
            //If the max number of attempts is exceeded, throw exception
            throw new SerialPortImproperDeviceResponseException();
        }
        //Only used for TFTP commands, quicker timeout
        public void transmitCommand(string command)
        {
            string response = null;
            Boolean errorFlag = false;
            //Max retries
            for (ushort attempt = 0;attempt != retryAttempts;attempt ++)
            {
                this.Write(command);//Send Command
                //Timeout if unresponsive, throw exception if too many attempts have been made
                try
                {
                    // A timeout leaves the previous response in place, but errorFlag keeps it from
                    // being checked.
                    response = this.ReadLine();
                }
                catch(SerialPortTimeoutException)
                {
                    if (attempt == retryAttempts - 1)
                        throw;
                    else
                        errorFlag = true;
                }
                //If no errors occurred, ensure the response includes success, and the command sent is echoed
                if (!errorFlag && response.Contains(successfulExecutionCode) && response.Contains(command))
                {
                    return;
                }
                else
                    errorFlag = false;
            }
            //If the max outgoing attempts was reached, throw exception
            throw new SerialPortImproperDeviceResponseException();
        }
    }
}
