/*
 * Uploads a line-oriented text file to a device over a serial port and exposes the job's state as
 * bindable properties through PropertyChanged. A caller first checks okToStart or getErrorText,
 * then calls programFlash. programFlash opens the port, runs programSlave to send the upgrade and
 * erase commands, streams the file one line at a time in processSlaveFile, and ends with cleanUp.
 * The serialPort and the cancelOperation flag are shared across these steps. Cancellation is
 * polled between steps and before each file line; when it is set, state is reset through cleanUp
 * and cancellationException is thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections;
using System.Windows;
using System.Text;
using System.IO.Ports;

namespace MisaRel
{
    /// <summary>The flash loader.</summary>

    public class FlashLoader : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until openSerialPort creates it; cleanUp tests for null so it can run before any
        /// port exists.
        /// </summary>
        private VALDAZASerialPort serialPort { get; set; }

        /// <summary>
        /// Every value is assigned through its property, so each one raises PropertyChanged. The
        /// loader starts idle, with slave programming selected, progress at zero and the status
        /// hidden.
        /// </summary>
        public FlashLoader(string SlaveFile, string comPort)
        {
            Idle = true;

            slaveFile = SlaveFile;
            slavePercentDone = 0;
            slaveStatusVisible = Visibility.Hidden;
            this.comPort = comPort;
            cancelOperation = false;

            programmingSlave = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void notifyPropertyChanged(String text)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(text));
        }

        bool _Idle;
        public bool Idle
        {

            get
            {
                return _Idle;
            }
            // Programming has no setter, so it is kept here as the inverse of Idle and both
            // notifications go out together. Because the field starts false, the constructor's
            // Idle = true always takes this branch.
            set
            {
                if (Idle != value)
                {
                    _Idle = value;
                    _Programming = !value;
                    notifyPropertyChanged("Idle");
                    notifyPropertyChanged("Programming");
                }
            }

        }

        bool _Programming;
        public bool Programming
        {

            get
            {
                return _Programming;
            }
           
        }

        string _SlaveFile;
        public string slaveFile
        {

            get
            {
                return _SlaveFile;
            }
            set
            {
                if (_SlaveFile != value)
                {
                    _SlaveFile = value;
                    notifyPropertyChanged("slaveFile");
                }
            }

        }

        int _SlavePercentDone;

        public int slavePercentDone
        {
            get
            {
                return _SlavePercentDone;
            }
            set
            {
                if (_SlavePercentDone != value)
                {
                    _SlavePercentDone = value;
                    notifyPropertyChanged("slavePercentDone");
                }
            }

        }
        
        string _comPort;
        public string comPort
        {
            get
            {
                return _comPort;
            }

            set
            {
                if (_comPort != value)
                {
                    _comPort = value;
                    notifyPropertyChanged("comPort");
                }
            }
        }

        Visibility _slaveStatusVisible;

        public Visibility slaveStatusVisible
        {
            get
            {
                return _slaveStatusVisible;
            }
            set
            {
                if (_slaveStatusVisible != value)
                {
                    _slaveStatusVisible = value;
                    notifyPropertyChanged("slaveStatusVisible");
                }
            }

        }

        bool _ProgrammingSlave;
        public bool programmingSlave
        {

            get
            {
                return _ProgrammingSlave;
            }
            set
            {
                if (_ProgrammingSlave != value)
                {
                    _ProgrammingSlave = value;
                    notifyPropertyChanged("programmingSlave");
                }
            }
        }

        const int normalBaudRate = 19200;
        const int bootLoaderBaudRate = 115200;

        public void programFlash()
        {

            // The status display follows programmingSlave, so it is shown only when there is slave
            // work to report.
            if (programmingSlave)
            {
                slaveStatusVisible = Visibility.Visible;
            }
            else
            {
                slaveStatusVisible = Visibility.Hidden;
            }

            // Cancellation is checked before the port opens and again before programming, so a
            // request already pending stops the run before any command is sent.
            checkForCancelation();
            openSerialPort();

            checkForCancelation();
            if(programmingSlave)
                programSlave();          

            cleanUp();
        }

        void programSlave()
        {

            // The handshake runs at 19200 baud in a fixed order. The upgrade command goes first,
            // then a version query sent one character at a time. Next, input up to a form-feed is
            // read and dropped. Finally, erase must be echoed back with a trailing '!' before any
            // file line is sent.
            serialPort.BaudRate = normalBaudRate;
            serialPort.Write("SYST01:UPGRADE\r");
            serialPort.sendMessageCharacterByCharacter("#01vers\r");
            serialPort.ReadTo("\x0c");
            serialPort.sendAndWaitForAck("#01erase\r", "#01erase\r\n!");
            processSlaveFile();
        }

        void processSlaveFile()
        {
            string checkSumCommand;
            string expectedResponse;
            decimal fileLength;

            var sr = File.OpenText(slaveFile);
            try
            {

                var keyLine = new StringBuilder(100);
                fileLength = sr.BaseStream.Length;
                // Bytes per percent. For a 5,000-byte file it is 50, so a stream position of 2,500
                // gives 50%. An empty file never enters the loop, so a zero divisor is never
                // divided by.
                decimal divdAmt = fileLength / 100;
                while (!sr.EndOfStream)
                {
                    keyLine.Clear();
                    keyLine.Append("@01");
                    string s;
                    try
                    {
                        // Checked before every line, so a cancel takes effect between lines and
                        // not during a serial exchange; cancellationException is not caught by the
                        // handlers below.
                        checkForCancelation();
                        s = sr.ReadLine();
                    }
                    catch (OutOfMemoryException)
                    {
                        throw new SlaveFileRanOutOfReadMemory();
                    }
                    catch (IOException)
                    {
                        throw new SlaveFileIOError();
                    }
                    keyLine.Append(s);
                    // For file line ':10ABCD' the command becomes '@01:10ABCD\n\r' and the
                    // expected reply is the echo '@01:10ABCD' followed by '\r\n +\r\n'.
                    expectedResponse = keyLine + "\r\n +\r\n";
                    
                    keyLine.Append("\n\r");
                    checkSumCommand = keyLine.ToString();

                    // The line ':00000001FF', an Intel HEX end-of-file record, is answered by its
                    // echo and CRLF alone, without the ' +' part.
                    if (checkSumCommand.Equals("@01:00000001FF\n\r"))
                    {
                        expectedResponse = "@01:00000001FF\r\n";
                    }
                    serialPort.sendAndWaitForAck(checkSumCommand, expectedResponse);

                    // Position is the underlying stream's byte offset, which the reader advances
                    // in whole buffers, so the percentage moves in buffer-sized steps rather than
                    // per line.
                    slavePercentDone = (int)(sr.BaseStream.Position / divdAmt);
                }
            }
            finally
            {
                if (sr != null)
                    sr.Dispose();
            }
        }

        void openSerialPort()
        {
            // An IOException from the constructor and the listed failures of Open are mapped to
            // loader exceptions; any other exception from Open is rethrown unchanged.
            try
            {
                serialPort = new VALDAZASerialPort(comPort, normalBaudRate);
            }
            catch (IOException)
            {
                throw new SerialPortOpenException();
            }
            try
            {
                serialPort.Open();
            }
            catch (UnauthorizedAccessException)
            {
                throw new SlaveSerialPortUnauthorizedAccessException();
            }
            catch (InvalidOperationException)
            {
                throw new SlaveSerialPortInvalidOperationException();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Public so a caller can also reset after a failure. It closes the port only if it is
        /// open, then clears progress, the cancel flag and status visibility, so each cancel
        /// request is consumed once.
        /// </summary>
        public void cleanUp()
        {
            if (serialPort != null && serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                }
                catch
                {

                    throw new SerialPortFailedToClose();
                }
            }
            slavePercentDone = 0;
            cancelOperation = false;
            slaveStatusVisible = Visibility.Hidden;
        }

        public bool fileNamesAreValid()
        {
            // With slave programming off no file is needed, so the check passes.
            return !programmingSlave || File.Exists(slaveFile);
        }

        public bool atLeastOneTaskToPerform()
        {
            return programmingSlave;
        }

        public bool okToStart()
        {
            return fileNamesAreValid() && atLeastOneTaskToPerform();
        }

        /// <summary>
        /// Mirrors fileNamesAreValid and atLeastOneTaskToPerform, adding one message for each check
        /// that fails.
        /// </summary>
        ArrayList getErrorList()
        {
            var errorStringList = new ArrayList(30);

            if (programmingSlave && !File.Exists(slaveFile))
            {
                errorStringList.Add("The slave programming file doesn't exist or is illegal.");
            }

            if (!atLeastOneTaskToPerform())
            {
                errorStringList.Add("At least one of the check boxes for master and slave programming must be checked");
            }
      
            return errorStringList;
        }

        public string getErrorText()
        {
            ArrayList errorStringList = getErrorList();
            string errorString;

            // No errors gives an empty string, and one error is returned as is. Two or more become
            // a numbered list such as '1) A\n2) B', with the final newline removed.
            if (errorStringList.Count == 0)
            {
                errorString = string.Empty;
            }
            else if (errorStringList.Count == 1)
            {
                errorString = (string)errorStringList[0];
            }
            else
            {
                var errorBuilder = new StringBuilder();
                for (ushort i = 0; i != errorStringList.Count; i++)
                {
                    errorBuilder.AppendFormat("{0}) {1}\n", i + 1, errorStringList[i]);
                }
                errorBuilder.Remove(errorBuilder.Length - 1, 1);
                errorString = errorBuilder.ToString();
            }
            return errorString;
        }

        /// <summary>
        /// cleanUp runs before the throw, so by the time the caller catches cancellationException
        /// the port is closed and cancelOperation is false again.
        /// </summary>
        void checkForCancelation()
        {
            if (cancelOperation)
            {
                cleanUp();
                throw new cancellationException();
            }

        }

        /// <summary>
        /// Set by a caller to request a stop; it is read only at the checkForCancelation points.
        /// </summary>
        public bool cancelOperation { get; set; }

    }

}
