using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.IO.Ports;
using System.IO;
using System.Text.RegularExpressions;
namespace MisaRel
{
    public class xtrFlashUpdater: INotifyPropertyChanged
    {
        private string _hexFileName;
        private int _baudRate;
        private string _comPort;
        private int _erasePercentDone;
        private int _programPercentDone;
        private int _verifyPercentDone;
        private Visibility _eraseVisibility;
        private Visibility _programVisibility;
        private Visibility _verifyVisibility;
        private bool _Idle;

        public const int address = 0x01;
        public const int defaultProgressBarStatus = 0;
        public const UInt32 flashSectorSize = 128; //bytes
        public const UInt32 flashSize = 65536; //bytes
        /// <summary>
        /// 65536 / 128 = 512 sectors.
        /// </summary>
        public const UInt32 flashSectors = flashSize / flashSectorSize;
        public const Visibility defaultVisibility = System.Windows.Visibility.Hidden;
        public const string minimumFlashVersionSupported = "2.21";
        public xtrSerialPort sp { get; set;}
        #region  Constructors 
        public xtrFlashUpdater(string hexFileName, int baudRate, string comPort)
        {
            this.hexFileName = hexFileName;
            this.baudRate = baudRate;
            this.comPort = comPort;
            this.erasePercentDone = defaultProgressBarStatus;
            this.programPercentDone = defaultProgressBarStatus;
            this.verifyPercentDone = defaultProgressBarStatus;
            this.eraseVisibility = System.Windows.Visibility.Hidden;
            this.programVisibility = System.Windows.Visibility.Hidden;
            this.verifyVisibility = System.Windows.Visibility.Hidden;
            // A new updater starts idle, with all bars hidden and at zero.
            Idle = true;
        }
        #endregion
        protected void displayStatusBars(Visibility vis)
        {
            // Percentages are reset before the bars change visibility. Because of the setters
            // below, resetting erase and verify also writes programPercentDone.
            this.erasePercentDone = defaultProgressBarStatus;
            this.programPercentDone = defaultProgressBarStatus;
            this.verifyPercentDone = defaultProgressBarStatus;
            this.eraseVisibility = vis;
            this.programVisibility = vis;
            this.verifyVisibility = vis;
        }

        /// <summary>
        /// Things that need to be done for the erase. Mostly communicates with the slave GPIB
        /// </summary>
        protected void eraseFlash(StreamReader reader, xtrSerialPort sp)
        {
            //program big endian format. Writing a one word flash type
            //to EE_Block_Number. We write bytes: 0x03 0x00 0x00 0x03 0x0B
            ushort[] records = { 0x03, 0x00, 0x00, 0x03, 0x0B, 0x00, 0x00, 0x00 };
            //get the checksum for the set commands we want to sent
            ushort checksum = ChecksumCalculator.GetChecksum(records, 0, (ushort)(records.Length - 1));
            //two's compliment the checksum
            checksum = (byte)(-checksum & 0xFF);
            //check sum is the last byte of the for this command
            records[records.Length - 1] = checksum;
            //build the string to send
            string command_out = string.Empty;
            foreach (ushort num in records)
            {
                string temp_string = num.ToString("X"); //number in hex

                // Every value here is at most 0xFF, so padding single digits gives exactly two hex
                // characters per byte.
                if (temp_string.Length == 1) //checks to see if the number is only one character (more than 1, it is a byte)
                {
                    temp_string = "0" + temp_string; //if so, attach a zero to it to conserve data format
                }
                command_out += temp_string;
            }
            sp.transmitCommand(":" + command_out); //send command
 
            //set the new block to 0x400
            records = new ushort[] { 0x03, 0x00, 0x00, 0x03, 0x0B, 0x40, 0x00, 0x00 };
            //get the checksum for the set commands we want to sent
            checksum = ChecksumCalculator.GetChecksum(records, 0, (ushort)(records.Length - 1));
            //two's compliment the checksum
            checksum = (byte)(-checksum & 0xFF);
            //check sum is the last byte of the for this command
            records[records.Length - 1] = checksum;
            //build the string to send
            command_out = string.Empty;
            foreach (ushort num in records)
            {
                string temp_string = num.ToString("X"); //number in hex

                if (temp_string.Length == 1) //checks to see if the number is only one character (more than 1, it is a byte)
                {
                    temp_string = "0" + temp_string; //if so, attach a zero to it to conserve data format
                }
                command_out += temp_string;
            }
            sp.transmitCommand(":" + command_out); //send command
        }

        /// <summary>
        /// Things that need to be done for the program of the flash.
        /// </summary>
        /// <param name="reader"> The hex file </param>
        /// <param name="sp"> The open serial port </param>
        protected void programFlash(StreamReader reader, xtrSerialPort sp)
        {
            // Seeking back to the start is needed before each pass over the file.
            reader.BaseStream.Seek(0, SeekOrigin.Begin);

            // AsParallel does not keep file order, so the orderby is what makes the records go out
            // sorted by address rather than in whatever order the threads finish. Records of
            // type 02 are never sent.
            var query = (from l in reader.AsEnumerable().AsParallel()
                         where l.Length() != 0 && l[8] != '2' //we need non zero length with a record type (index 7-8) that's not 02
                         orderby l.Address() ascending
                         select l);

            string[] instructions = query.ToArray();

            int max = instructions.Length; //total length of that instruction
            int count = 0;

            //Write instructions to flash
            foreach (string instruction in instructions)
            {
                //send command
                sp.transmitCommand(instruction);
                //update progress bar
                programPercentDone = (int)(100.0f * ++count / max);
            }
            //send shutdown command
            sp.transmitCommand(":00000001FF");
        }

        /// <summary>
        /// things that need to be done for the verify
        /// </summary>
        /// <param name="reader"> The hex file </param>
        /// <param name="sp"> The open serial port </param>
        protected bool verifyFlash(StreamReader reader, xtrSerialPort sp)
        {
            // This is assigned before the queries are built, so the device read can reach this
            // updater.
            SerialFlashReader._flashUpdater = this;

            // Seek the head of the file
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            // Map the memory of the file by the address
            var hexFileMemory =
                (from line in reader.AsEnumerable().AsParallel()
                 where line.Length() != 0 && line[8] != '2'
                 select new
                 {
                     address = line.Address(),
                     data = line.Substring(9, line.Length() * 2).DataCompressor()
                 })
             .SelectMany(grp => grp.data.Select((elem, index) => new
             {
                 address = grp.address + index,
                 data = elem
             }));

            // Map the memory of the device by the address 
            var deviceMemory =
                (from serial_line in sp.AsEnumerable().AsParallel()
                 select new
                 {
                     // Each device line is expected as "hexaddress=data". A line with no '=' makes
                     // IndexOf return -1, and Substring then throws.
                     address = UInt16.Parse(serial_line.Substring(0, serial_line.IndexOf('=')), System.Globalization.NumberStyles.HexNumber),
                     data = serial_line.Substring(serial_line.IndexOf('=') + 1).DataCompressor()
                 })
             .SelectMany(grp => grp.data.Select((elem, index) => new
             {
                 address = grp.address + index,
                 data = elem,
             }));

            // Bytes are matched by address, so addresses that appear on only one side are never
            // compared. If either side yields nothing, the join is empty and the result is true.
            var verifyquery = hexFileMemory.Join(deviceMemory,
                  hex => hex.address,
                  serial => serial.address,
                  (hex, serial) => new { hex, serial })
                  .Where(b => b.hex.data != b.serial.data)
                  .Select(b => b.serial.address);

            // Nothing above runs until Count() is called. Both the file and the serial port are
            // read here, while the caller's reader is still open.
            return verifyquery.Count() == 0;
        }
        /// <summary>
        /// Converts old style version numbers to the new style (e.g 2.15 or 2.21)
        /// </summary>
        /// <param name="extension">portion of the filename that includes the numbers</param>
        /// <returns>A version number -- e.g. 2.21 or 2.23 </returns>
        public string convertOldFormatToVersion(string extension)
        {
            uint num = uint.Parse(extension);
            // Old file suffixes map to minor versions as 2n-5, e.g. "13" gives 2*13-5 = 21, so
            // "2.21"; "10" gives "2.15"; "04" gives "2.03". n is unsigned, so inputs below 3 wrap
            // around instead of going negative.
            num = 2 * num - 5;
            return String.Format("2.{0:00}", num);
        }
        /// <summary>
        /// Returns the version number of the hex file
        /// </summary>
        /// <returns>
        /// Hex File Version as a decimal (based on filename)
        /// e.g.  2.21, 2.13, 3.00
        /// </returns>

        public decimal getHexFileVersionNumber()
        {
            // Only names ending "NpNN.hex" or "4370370-NN.hex" are accepted, e.g. "3p00.hex" gives
            // 3.00. The match is case-sensitive, so ".HEX" throws NotSupportedException.
            Regex NewVersion = new Regex(@".*(?<version_major>\d)p(?<version_minor>\d\d)\.hex$"); // for version xp00
            Regex OldVersion = new Regex(@"4370370-(?<version>\d\d)\.hex$"); // for version 2.21 (or lower)
            string version;
            string fileName = new FileInfo(hexFileName).Name; //filename of the hex file (not full path)
            Match oldFormatCompatibleMatch = OldVersion.Match(fileName);
            Match newFormatCompatibleMatch = NewVersion.Match(fileName);

            // The old pattern is tried first. Its result goes through convertOldFormatToVersion
            // rather than being read directly.
            if (oldFormatCompatibleMatch.Success) //4370370-(num) which is not compatible with decimal conversion
            {
                //again, need to product a dot. old system depends on being able to strip down to a format that could work as a float
                version = convertOldFormatToVersion(oldFormatCompatibleMatch.Groups["version"].Value);
            }
            else if (newFormatCompatibleMatch.Success)
            {
                //version_major and version_minor refer to matching groups of digits on either side of the 'p' . version_minor will be 2 digits wide
                version = String.Format("{0}.{1}", newFormatCompatibleMatch.Groups["version_major"].Value, (newFormatCompatibleMatch.Groups["version_minor"].Value));
            }
            else
            {
                throw new NotSupportedException("This version of the hex file is not supported.");
            }
            return (decimal.Parse((version), System.Globalization.CultureInfo.InvariantCulture));
        }

        public void checkHexFileVersionRange(decimal version)
        {
            if (version < 2.21m)
            {
                // Both bounds are inclusive: 2.21 and 3.00 are accepted.
                throw new NotSupportedException(String.Format("Only hex file versions greater than or equal to {0} may be loaded.", 2.21m)); //will be formatted as 2.21
            }
            else if (version > 3.00m)
            {
                throw new NotSupportedException(String.Format("Only hex file versions less than or equal to {0} may be loaded", 3.00m)); //will be formatted as 3.00
            }
        }

        public void checkFirmwareVersion(xtrSerialPort sp)
        {
            TimeSpan pauseTime = TimeSpan.FromMilliseconds(500);
            // The address command and the *IDN? query are both sent with "\r" line endings, after
            // a 500 ms pause for the address change.
            sp.NewLine = "\r"; //flash updater is weird this way, since standard for normal behaviors is "\n"
            sp.WriteLine("*ADR 1");
            System.Threading.Thread.Sleep(pauseTime);
            decimal hexFileVersion = getHexFileVersionNumber();
            string idn = sp.sendSCPICommand("*IDN?");
            Regex idnRegex = new Regex(@"(?<manufacturer>.*),\s?(?<model>.*),\s?(?<serial_number>.*),\s?(?<version>\d+.\d+).*,\s?(?<date>.*)");
            Match idnMatch = idnRegex.Match(idn);
            // An *IDN? reply that does not parse is reported the same way as firmware that is too
            // old.
            if (!idnMatch.Success)
            {
                throw new NotSupportedException(String.Format("Firmware versions before {0} are not supported by the flash updater.", minimumFlashVersionSupported));
            }
            decimal fwVersion = decimal.Parse(idnMatch.Groups["version"].Value, System.Globalization.CultureInfo.InvariantCulture);
            //old firmware - not allowed due to address shift and programming incompatibilities (mostly an issue with IAP)
            if (fwVersion < decimal.Parse(minimumFlashVersionSupported, System.Globalization.CultureInfo.InvariantCulture))
            {
                throw new NotSupportedException(String.Format("Firmware versions before {0} are not supported by the flash updater.", minimumFlashVersionSupported));
            }
            else
            {
                // The hex file's version must lie in the supported range.
                checkHexFileVersionRange(hexFileVersion);
            }
            // An equal version passes. Only a hex file older than the device is refused.
            if (fwVersion > hexFileVersion)
            {
                throw new NotSupportedException(String.Format("hex file version ({0}) is less than current firmware version({1}).", hexFileVersion, fwVersion));
            }
        }

        /// <summary>
        /// programs the flash if version numbers require it.
        /// </summary>
        /// <param name="version">version number of the device</param>
        /// <param name="sp">the open serial port</param>
        private void adjustFlash(string version, xtrSerialPort sp)
        {
            switch (version)
            {
                case "2.14":
                    adjust_2_19_firmware(sp);
                    break;
                case "2.19":
                    adjust_2_19_firmware(sp);
                    break;
                case minimumFlashVersionSupported:
                    adjust_2_19_firmware(sp);
                    break;
                default:
                    // Case labels are matched exactly, and their order in the switch does not
                    // matter. Any other version above 2.14 falls through with no adjustment. A
                    // version that is not a decimal number throws from decimal.Parse.
                    if(decimal.Parse(version, System.Globalization.CultureInfo.InvariantCulture) <= 2.14m)
                    {
                        throw new NotSupportedException("Firmware can only be ugraded from version 2.19 using this updater.");
                    }
                    break;
                case "2.23":  //this is the firmware that doesn't need to be adjusted
                    break;
            }
        }

        /// <summary>
        /// Unlocks the device and remaps the flash of older firmware
        /// </summary>
        private void adjust_2_19_firmware(xtrSerialPort sp)
        {
            FlashRemapper_219 fr = new FlashRemapper_219(sp);
            sp.WriteLine("SYST:PASS \"<device-password>\"");
            // RemapFlash must not start until after this pause.
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(500)); //give it some time to switch firmware pages after receiving command
            fr.RemapFlash();
        }

        public void enterIAPMode(xtrSerialPort sp)
        {
            TimeSpan pauseTime = TimeSpan.FromMilliseconds(500);
            // Line endings go back to "\n" for this command. The two pauses give the device a full
            // second before the erase records are sent.
            sp.NewLine = "\n";
            sp.WriteLine("syst:gpibupgrade");
            System.Threading.Thread.Sleep(pauseTime);
            System.Threading.Thread.Sleep(pauseTime);
        }

        /// <summary>
        /// Erases the flash on the device
        /// </summary>
        public void eraseFlash()
        {
            FileInfo fileStream;
            try
            {
                // FileInfo does not check that the file exists. A missing file surfaces from
                // OpenText below, unwrapped.
                fileStream = new FileInfo(hexFileName);
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentNullException("The programming file name is empty", e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new System.Security.SecurityException("Don't have the required permission to open file", e);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("File name is empty, contains spaces, or illegal characters", e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccessException("Access to programming file is denied", e);
            }
            catch (System.IO.PathTooLongException e)
            {
                throw new System.IO.PathTooLongException("The specified pathname, filename, or both are too long and cannot be supported by the operating system", e);
            }
            catch (NotSupportedException e)
            {
                throw new NotSupportedException("The pathname or file contains a (:) colon character", e);
            }
            try
            {
                // The port created here is kept in sp, and the public programFlash and verifyFlash
                // use it. eraseFlash must therefore run first, and the port stays open until
                // verifyFlash closes it.
                sp = new xtrSerialPort(comPort, baudRate);
            }
            catch (System.IO.IOException e)
            {
                throw new System.IO.IOException("Could not open the serial port", e);
            }
            displayStatusBars(System.Windows.Visibility.Visible);
            using (StreamReader sr = fileStream.OpenText())
            {
                try
                {
                    sp.Open();
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new SlaveGPIBSerialPortUnauthorizedAccessException("Access to port is forbidden or port is currently in use", e);
                }
                catch (ArgumentOutOfRangeException e)
                {
                    throw new SerialPortArgumentOutOfRangeException("One or more properties for the serial port are invalid", e);
                }
                catch (ArgumentException e)
                {
                    throw new SerialPortArgumentException("File type of the serial port is not supported or the name does not begin with \"COM\"", e);
                }
                catch (System.IO.IOException e)
                {
                    throw new SerialPortIOException("Error while attempting to open the serial port", e);
                }
                // The device is put into programming mode before the erase records are sent, on
                // the port opened just above.
                enterIAPMode(sp);
                eraseFlash(sr, sp);
            }
            //after this function returns, the device will reset
        }

        /// <summary>
        /// Programs the flash on the device
        /// </summary>
        public void programFlash()
        {
            FileInfo fileStream;
            try
            {
                fileStream = new FileInfo(hexFileName);
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentNullException("The programming file name is empty", e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new System.Security.SecurityException("Don't have the required permission to open file", e);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("File name is empty, contains spaces, or illegal characters", e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccessException("Access to programming file is denied", e);
            }
            catch (System.IO.PathTooLongException e)
            {
                throw new System.IO.PathTooLongException("The specified pathname, filename, or both are too long and cannot be supported by the operating system", e);
            }
            catch (NotSupportedException e)
            {
                throw new NotSupportedException("The pathname or file contains a (:) colon character", e);
            }
            displayStatusBars(System.Windows.Visibility.Visible);
            using (StreamReader sr = fileStream.OpenText())
            {
                programFlash(sr, sp);
            }
        }

        /// <summary>
        /// Verifies the flash we wrote corresponds to the tested object
        /// </summary>
        public void verifyFlash()
        {
            FileInfo fileStream;
            try
            {
                fileStream = new FileInfo(hexFileName);
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentNullException("The programming file name is empty", e);
            }
            catch (System.Security.SecurityException e)
            {
                throw new System.Security.SecurityException("Don't have the required permission to open file", e);
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("File name is empty, contains spaces, or illegal characters", e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccessException("Access to programming file is denied", e);
            }
            catch (System.IO.PathTooLongException e)
            {
                throw new System.IO.PathTooLongException("The specified pathname, filename, or both are too long and cannot be supported by the operating system", e);
            }
            catch (NotSupportedException e)
            {
                throw new NotSupportedException("The pathname or file contains a (:) colon character", e);
            }
            displayStatusBars(System.Windows.Visibility.Visible);

            using (StreamReader sr = fileStream.OpenText())
            {
                if (!verifyFlash(sr, sp))
                    throw new InvalidDataException("The flash on the device does not match the hex file");
            }
            try
            {
                // Closing here ends the session that eraseFlash opened. Call eraseFlash again
                // before programming again.
                sp.Close();
            }
            catch (InvalidOperationException e)
            {
                throw new SlaveGPIBSerialPortInvalidOperationException("Attempting to close an open serial port", e);
            }
            // The bars are hidden only when the close succeeds.
            displayStatusBars(System.Windows.Visibility.Hidden);
        }


        #region parameters
        //notify parameters have changed
        private void notifyPropertyChanged(string text)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(text));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public string hexFileName {
            get { return _hexFileName; }
            set
            {
                // Every setter raises PropertyChanged only when the value actually changes, so
                // assigning the same value again does not refresh bindings.
                if (hexFileName != value)
                {
                    _hexFileName = value;
                    notifyPropertyChanged("hexFileName");
                }
            }
        }
        public int baudRate {
            get { return _baudRate; }
            set
            {
                if (baudRate != value)
                {
                    _baudRate = value;
                    notifyPropertyChanged("baudRate");
                }
            }
        }
        public string comPort {
            get { return _comPort; }
            set {
                if (comPort != value)
                {
                    _comPort = value;
                    notifyPropertyChanged("comPort");
                }
            }
        }
        public int erasePercentDone {
            get { return _erasePercentDone; }
            protected set
            {
                if (erasePercentDone != value)
                {
                    _erasePercentDone = value;
                    // The program bar mirrors the erase percentage whenever the erase value
                    // changes.
                    programPercentDone = _erasePercentDone;
                    notifyPropertyChanged("erasePercentDone");
                }
            }
        }
        public int programPercentDone {
            get { return _programPercentDone; }
            protected set
            {
                if (programPercentDone != value)
                {
                    _programPercentDone = value;
                    notifyPropertyChanged("programPercentDone");
                }
            }
        }
        public int verifyPercentDone {
            get { return _verifyPercentDone; }
            set
            {
                if (verifyPercentDone != value)
                {
                    _verifyPercentDone = value;
                    // The program bar mirrors the verify percentage whenever the verify value
                    // changes.
                    programPercentDone = _verifyPercentDone;
                    notifyPropertyChanged("verifyPercentDone");
                }
            }
        }
        public Visibility eraseVisibility {
            get { return _eraseVisibility; }
            protected set
            {
                if (eraseVisibility != value)
                {
                    _eraseVisibility = value;
                    notifyPropertyChanged("eraseVisibility");
                }
            }
        }
        public bool Idle{
            get { return _Idle; }
            set
            {
                if (Idle != value)
                {
                    _Idle = value;
                    notifyPropertyChanged("Idle");
                }
            }
        }
        public Visibility programVisibility {
            get { return _programVisibility; }
            protected set
            {
                if (programVisibility != value)
                {
                    _programVisibility = value;
                    notifyPropertyChanged("programVisibility");
                }
            }
        }
        public Visibility verifyVisibility {
            get { return _verifyVisibility; }
            protected set
            {
                if (verifyVisibility != value)
                {
                    _verifyVisibility = value;
                    notifyPropertyChanged("verifyVisibility");
                }
            }
        }



        #endregion
    }
}
