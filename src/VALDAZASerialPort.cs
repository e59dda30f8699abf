using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace MisaRel
{
    /// <summary>
    /// Wrapper class for Serial Port on the Master VALDAZA
    /// </summary>
    class VALDAZASerialPort : SerialPort
    {
        private const Parity parity = Parity.None;
        private const StopBits stopBits = StopBits.One;
        private const ushort writeTimeout = 5000;
        private const ushort readTimeout = 1500;
        private const byte dataBits = 8;
        public const UInt16 MaxRetryAttempts = 4;
        private const ushort MaxRebootRetryAttemps = 2;

        /// <summary>
        /// Overloaded constructor
        /// </summary>
        /// <param name="comPortName">Com Port Name to configure.</param>
        /// <param name="baudRate">Baud Rate to bind to this serial port.</param>
        public VALDAZASerialPort(string comPortName, Int16 baudRate) : base(comPortName, baudRate, VALDAZASerialPort.parity, dataBits, VALDAZASerialPort.stopBits)
        {
            // ASCII matches the byte-per-character echo comparison in sendByteWithAck.
            Encoding = System.Text.Encoding.ASCII;
            Handshake = Handshake.None;
            // Write timeout 5000 ms, read timeout 1500 ms. Both surface as the typed exceptions
            // from the Write and ReadTo wrappers.
            WriteTimeout = writeTimeout;
            ReadTimeout = readTimeout;
        }

        //--------------------------------------------
        // Sending Methods:
        //--------------------------------------------
        /// <summary>
        /// Sends a command and waits for the expected acknowledgement, retrying on timeout.
        /// </summary>
        /// <param name="command">Command to send.</param>
        /// <param name="expectedAcknowledge">Text expected back from the serial port.</param>
        public void sendAndWaitForAck(String command, String expectedAcknowledge)
        {
            Boolean didWriteSuccessfully = false;
            UInt16 retryAttempts = 0;

            while (!didWriteSuccessfully)
            {
                Write(command);
                // Gives the device 200 ms to answer before reading. The read itself still waits up
                // to ReadTimeout (1500 ms).
                Thread.Sleep(200);

                try
                {
                    ReadTo( expectedAcknowledge );
                    didWriteSuccessfully = true;
                }
                catch (SerialTimeoutForAcknowledgement)
                {
                    // The limit is checked before the counter is incremented, so with
                    // MaxRetryAttempts = 4 the command is written up to five times before giving
                    // up.
                    if (retryAttempts == MaxRetryAttempts)
                    {
                        throw new SerialPortMaxRetriesException();
                    }

                    retryAttempts++;
                }
            }
        }

        /// <summary>
        /// Sends a message character by character. Each character has to be echoed back before the next one is sent.
        /// On a failed echo the whole message is restarted after trying to put the master in the reboot state.
        /// </summary>
        /// <param name="text"></param>
        public void sendMessageCharacterByCharacter(String text)
        {
            // Non-ASCII characters become '?' here, so their echo is matched against '?' rather
            // than the original character.
            Byte[] commandArray = new ASCIIEncoding().GetBytes(text);
            UInt16 currentTextIndex = 0;
            UInt16 currentRetryAttempts = 0;

            // An empty string sends nothing and returns at once. Progress is compared with
            // text.Length, so one ASCII byte per character is assumed.
            while (currentTextIndex != text.Length)
            {
                if (sendByteWithAck(commandArray, currentTextIndex))
                {
                    //Success, next character.
                    currentTextIndex++;
                }
                else
                {
                    currentRetryAttempts++;

                    // MaxRebootRetryAttemps is 2, so the first failed echo restarts the message
                    // once and the second failed echo throws.
                    if (currentRetryAttempts == MaxRebootRetryAttemps)
                    {
                        throw new SerialPortMaxRetriesException();
                    }

                    // Any echo failure restarts the whole message from its first character, not
                    // just the failed one.
                    currentTextIndex = 0;
                    // The reboot request is written as a whole string without echo checking, and
                    // its reply is not read before the resend starts.
                    Write("\rSYST01:UPGRADE\r"); //Try to put the master in the reboot state.
                    continue;
                }
            }
        }

        /// <summary>
        /// Private method for sending single character messages. This method handles byte acknowledgement
        /// by sending one character and waiting until the same character is echoed back.
        /// </summary>
        /// <param name="sendMe">Current buffer being sent.</param>
        /// <param name="index">Position of the sendMe buffer of the character to send.</param>
        /// <returns>True if the character was sent and echoed back. False otherwise, recoverable failure.
        /// Have system re-send message, go back into Rebooting state and try again.</returns>
        private Boolean sendByteWithAck(Byte[] sendMe, UInt16 index)
        {
            try
            {
                //We have to wait for each character send otherwise we attempt to fill its buffer to max, and we get a send timeout exception.
                Write(sendMe, index, 1);
                // The expected echo is the single character just sent. Any other bytes received
                // before it are consumed and discarded by ReadTo.
                ReadTo(String.Format("{0}", (Char)sendMe[index]));

                //The only way we continue past this wait is when ReadTo finds the echoed character.
                return true;
            }
            catch (SerialTimeoutForAcknowledgement)
            {
                //Exception gets thrown when the character was not echoed back in time. Return false
                //in this case.
                return false;
            }
        }

        /// <summary>
        /// Overridden Write method consolidates serial write logic.
        /// </summary>
        /// <param name="buffer">Buffer being wrote to serial port.</param>
        /// <param name="offset">Offset position within buffer to begin transferring from.</param>
        /// <param name="count">
        /// Count of bytes to send from, relative to start array position.
        /// I.E. If offset was 2 and count set to 4, indices 2,3,4,5 would be sent.
        /// </param>
        public new void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                base.Write(buffer, offset, count);
            }
            catch (InvalidOperationException)
            {
                // SerialPort raises InvalidOperationException when the port is not open, so that
                // case is reported as a write to a closed port.
                throw new SerialWriteToClosedPort();
            }
            catch (System.TimeoutException)
            {
                throw new SerialWriteTimeoutException();
            }
        }

        /// <summary>
        /// Overridden write method consolidates serial write logic.
        /// Writes a specified string to the serial port.
        /// </summary>
        /// <param name="text">Text being wrote serial port.</param>
        public new void Write(string text)
        {
            try
            {
                base.Write(text);
            }
            catch (InvalidOperationException)
            {
                throw new SerialWriteToClosedPort();
            }
            catch (System.TimeoutException)
            {
                throw new SerialWriteTimeoutException();
            }
        }

        /// <summary>
        /// Overridden ReadTo method consolidates Serial Port read logic.
        /// </summary>
        /// <param name="value">String to search for</param>
        /// <returns>Received String</returns>
        public new String ReadTo(String value)
        {
            try
            {
                return base.ReadTo(value);
            }
            catch (InvalidOperationException)
            {
                throw new SerialReadingFromClosedPort();
            }
            catch (System.TimeoutException)
            {
                // Callers must catch SerialTimeoutForAcknowledgement, not TimeoutException, for
                // read timeouts coming through this method.
                throw new SerialTimeoutForAcknowledgement();
            }
        }
    }
}
