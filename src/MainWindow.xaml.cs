/*
 * Loads a firmware image onto a networked instrument, either over TCP/IP through a built-in TFTP
 * server or over a serial port, for three controller kinds chosen by radio buttons. Connect sends
 * an identification query over TCP, checks the reply and enables the update button. The update
 * handler checks the chosen file with a bundled file-type utility, then dispatches on the
 * controller and link radios. The TCP paths copy the image into the application folder, start the
 * TFTP server and send a command that makes the unit fetch it; transfer events drive the progress
 * bar, and a fixed wait ends the update. The serial paths hand the file to ZModem or flash-loader
 * objects, two of them on BackgroundWorker threads whose completion handlers read the shared
 * Errors and Cancel flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Tftp.Net;
using ZModem_Protocol;
using Microsoft.Win32;
using System.IO.Ports;

namespace MisaRel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Declarations

        /// <summary>
        /// Worker for the slave serial path; TransferSlaveFirmwareOnSerial replaces it with a new
        /// instance on every run.
        /// </summary>
        BackgroundWorker serialSlaveProgrammingTask { get; set; }

        /// <summary>
        /// Written by the worker catch blocks and read by the RunWorkerCompleted handlers of both
        /// serial slave paths; each of those paths sets it to false before starting its worker.
        /// </summary>
        bool Errors { get; set; }
        /// <summary>
        /// Set only when the flash loader throws cancellationException; when true, the slave
        /// completion handler shows no message at all.
        /// </summary>
        bool Cancel { get; set; }

        /// <summary>
        /// Worker for the GPIB slave serial path, recreated by TransferGPIBSlaveFirmwareOnSerial on
        /// each run.
        /// </summary>
        BackgroundWorker _SerialPortProgrammer;

        xtrFlashUpdater _flashUpdater;
        /// <summary>
        /// The setter raises PropertyChanged so bindings against the window (it is its own
        /// DataContext) pick up each new updater instance.
        /// </summary>
        public xtrFlashUpdater _FlashUpdater
        {
            get { return _flashUpdater; }
            set 
            {
                _flashUpdater = value;
                RaisePropertyChanged(nameof(_FlashUpdater));
            }
        }

        ZModem zModemMaster;
        /// <summary>
        /// Raises PropertyChanged on assignment, so bindings see the ZModem instance created for
        /// each master serial transfer.
        /// </summary>
        public ZModem ZModemMaster
        {
            get { return zModemMaster; }
            set 
            {
                zModemMaster = value;
                RaisePropertyChanged(nameof(ZModemMaster));

            }
        }

        FlashLoader flashUpdater;
        /// <summary>
        /// Same notifying pattern as the other updater properties; the else branch of
        /// TransferSlaveFirmwareOnSerial reads the backing field directly, which holds the same
        /// object.
        /// </summary>
        public FlashLoader FlashUpdater
        {
            get { return flashUpdater; }
            set 
            {
                flashUpdater = value;
                RaisePropertyChanged(nameof(FlashUpdater));
            }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        /// <summary>
        /// Root folder the TFTP server serves from and the destination the firmware file is copied
        /// into; it is the application base directory, which ends in a separator, so concatenating
        /// a bare file name onto it yields a valid path.
        /// </summary>
        private static string ServerDirectory;
        /// <summary>
        /// Assigned on each successful identification from the assembly location.
        /// </summary>
        private static string FileDirectory;

        /// <summary>
        /// Created and wired to the read and write handlers in the constructor, but started only
        /// inside TransferFirmwareFileOnTFTP.
        /// </summary>
        private TftpServer server;
        /// <summary>
        /// Holds the stream of the latest accepted TFTP read; the finish and error handlers close
        /// it.
        /// </summary>
        private FileStream firmwareFile;

        /// <summary>
        /// Record counters that UpdateFirmwareProgress turns into a percentage.
        /// </summary>
        private double totalNumLines = 0;
        private double numLines = 0;
        /// <summary>
        /// Restarted when an update begins and stopped after the TCP paths finish their fixed wait,
        /// to report elapsed minutes.
        /// </summary>
        Stopwatch stopwatch;
        /// <summary>
        /// Set by the developer window; while true, identification skips parsing the reply and
        /// setting the controller label.
        /// </summary>
        private Boolean devOptions;
        /// <summary>
        /// Builds the initial UI state, restores the saved IP address, port and last chosen file,
        /// and wires the TFTP server events.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            DataContext = this;

            MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;

            txtFWFileName.Visibility = Visibility.Visible;
            btnFileBrowse.Visibility = Visibility.Visible;
            lblFileName.Visibility = Visibility.Visible;
            btnFirmwareUpdate.Visibility = Visibility.Visible;
            lblControllerName.Visibility = Visibility.Hidden;

            // The update button stays disabled until a successful identification enables it.
            btnFirmwareUpdate.IsEnabled = false;

            lblVersionDisplay.Text = @"Ver-1.3.3";
            
            radMaster.IsChecked = true;
            // Offers COM1 through COM100; the loop runs for i from 1 to 100 inclusive.
            for (int i = 1; i < 101; i++)
            {
                this.cmbComPort.Items.Add("COM" + i);
            }
            this.cmbComPort.SelectedIndex = 0;

            this.cmbBaudRate.Text = "115200";

            ServerDirectory = AppDomain.CurrentDomain.BaseDirectory;
            txtRootPath.Text = ServerDirectory;

            // These values were stored by TCPConnectAndIdentifyDevice on a previous connection.
            txtIPAddress.Text = Properties.Settings.Default.IpAddress;
            txtPort.Text = Properties.Settings.Default.PortNumber.ToString();

            // The path file is written by btnBrowse_Click each time the browse dialog closes.
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "LastSelectedPath.txt"))
                txtFWFileName.Text = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "LastSelectedPath.txt");
            else
                txtFWFileName.Text = string.Empty;

            server = new TftpServer();
            server.OnReadRequest += new TftpServerEventHandler(server_OnReadRequest);
            server.OnWriteRequest += new TftpServerEventHandler(server_OnWriteRequest);

            stopwatch = new Stopwatch();
        }



        /// <summary>
        /// Opens a TCP connection, sends the identification query, reads one reply and closes the
        /// socket, so no connection stays open afterwards. Returns true only for a reply containing
        /// the expected identification text; socket and null-argument errors return false, while
        /// any other exception propagates to the caller.
        /// </summary>
        private bool TCPConnectAndIdentifyDevice()
        {
            try
            {
                int port = 5025;
                int.TryParse(txtPort.Text, out port);
                TcpClient serverClient = new TcpClient(txtIPAddress.Text, port);

                // Settings are saved as soon as the socket connects, before the reply is checked,
                // so an address that connects but fails identification is still remembered.
                Properties.Settings.Default.IpAddress = txtIPAddress.Text;
                int portNumber = 0;
                int.TryParse(txtPort.Text, out portNumber);
                Properties.Settings.Default.PortNumber = portNumber;
                Properties.Settings.Default.Save();

                // Sends the standard "*IDN?" identification query, terminated with CR LF.
                byte[] tmpReadBuffer = Encoding.ASCII.GetBytes("*IDN?\r\n");

                NetworkStream stream = serverClient.GetStream();
                stream.Write(tmpReadBuffer, 0, tmpReadBuffer.Length);

                tmpReadBuffer = new byte[256];
                String monitorString = String.Empty;
                // A single Read returns whatever has arrived, up to 256 bytes; a reply split
                // across packets is only partly seen.
                Int32 bytes = stream.Read(tmpReadBuffer, 0, tmpReadBuffer.Length);
                monitorString = System.Text.Encoding.ASCII.GetString(tmpReadBuffer, 0, bytes);

                stream.Close();
                serverClient.Close();
                // The device counts as identified only if its reply contains "valdaza" in any case.
                // Any other reply returns false without an exception.
                if (monitorString.ToLower().Contains("valdaza"))
                {
                    System.Windows.MessageBox.Show("Connection successful: Device Id: " + monitorString, "VALDAZA Master Firmware Loader");
                    btnFirmwareUpdate.IsEnabled = true;
                    //for determing the file path either dbg or rel
                    FileDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
                    FileDirectory = FileDirectory.Substring(6);

                    if(!devOptions)
                    {
                        // The reply is split on commas and the fourth field on '-'; for a reply
                        // such as "A,B,C,3.20-1.10" deviceVersion is 3.20. Fewer than four fields,
                        // no '-', or non-numeric parts throw here, and those exceptions reach the
                        // caller rather than the catch blocks below.
                        string[] splits = monitorString.Split(',');
                        double deviceVersion = 0;

                        NewLableWindow lablewin = new NewLableWindow();

                        string manufacturer = splits[0];
                        string model = splits[1];
                        string serialNo = splits[2];
                        string rev = splits[3];
                        string[] hardware_rev = rev.Split('-');
                        //for hardware difference-setting label name
                        string lable = hardware_rev[0];
                        string firmware_no = hardware_rev[1].TrimEnd();
                        //for software image version(5.01-1.56)
                        deviceVersion = Convert.ToDouble(hardware_rev[0], System.Globalization.CultureInfo.InvariantCulture);
                        var firmware_no1 = Convert.ToDouble(hardware_rev[1].TrimEnd(), System.Globalization.CultureInfo.InvariantCulture);
                        //justify label appearing on device package
                        if (deviceVersion < 5 && deviceVersion > 1)
                        {
                            lblControllerName.Content = "K70";
                            lblControllerName.Visibility = Visibility.Visible;
                        }
                        else if (deviceVersion >= 5 && deviceVersion < 7)
                        {
                            lblControllerName.Content = "STM";
                            lblControllerName.Visibility = Visibility.Visible;                           
                        }
                        else
                            System.Windows.MessageBox.Show("This is Incompatible Version Please Check Once !", "Warning", MessageBoxButton.OK);

                        lablewin.Close();
                    }
                    return true;
                }
                else
                    return false;
            }
            catch (ArgumentNullException e)
            {
                return false;
            }
            catch (SocketException e)
            {
                return false;
            }
        }

        /// <summary>
        /// Toggles between connecting and disconnecting based on the button caption. Connecting
        /// runs identification and locks the address fields on success; disconnecting only resets
        /// the UI, since identification has already closed its socket.
        /// </summary>
        private void CheckForDeviceConnection()
        {
            if (btnConnect.Content.ToString() == "Connect")
            {
                try
                {
                    if (TCPConnectAndIdentifyDevice())
                    {
                        txtIPAddress.IsEnabled = false;
                        txtPort.IsEnabled = false;
                        btnFirmwareUpdate.IsEnabled = true;
                        btnConnect.Content = "Disconnect";
                    }
                    else
                    {
                        txtIPAddress.IsEnabled = true;
                        txtPort.IsEnabled = true;
                        btnFirmwareUpdate.IsEnabled = false;
                        lblControllerName.Visibility = Visibility.Hidden;                        
                        btnConnect.Content = "Connect";
                        // Both a false return and a thrown exception end in the same reset state
                        // and error message.
                        System.Windows.MessageBox.Show("Device connection failed", "VALDAZA Master Firmware Loader", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception eCheck)
                {
                    txtIPAddress.IsEnabled = true;
                    txtPort.IsEnabled = true;
                    btnFirmwareUpdate.IsEnabled = false;
                    btnConnect.Content = "Connect";
                    lblControllerName.Visibility = Visibility.Hidden;                   
                    System.Windows.MessageBox.Show("Device connection failed", "VALDAZA Master Firmware Loader", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Disconnect also clears the progress bar, its label and the warning shown during
                // a TCP update.
                Warning_msg.Visibility = System.Windows.Visibility.Hidden;
                Warning_img.Visibility = System.Windows.Visibility.Hidden;
                btnConnect.Content = "Connect";
                btnFirmwareUpdate.IsEnabled = false;
                MasterTFTPFirmwareUpdateProgress.Value = 0;
                lblMasterTFTPFWUpdateProgress.Text = string.Empty;
                lblControllerName.Visibility = Visibility.Hidden;
                txtIPAddress.IsEnabled = true;
                txtPort.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs the same controller and link dispatch as btnFirmwareUpdate_Click, without the
        /// helper-file setup and file-type check.
        /// </summary>
        private async void fnFirmwareUpdate()
        {
            try
            {
                System.Windows.MessageBox.Show("Please make sure that power to VALDAZA device is not interrupted, till the firmware update is complete", "VALDAZA Master Firmware Loader");
                MasterTFTPFirmwareUpdateProgress.IsIndeterminate = true;

                stopwatch.Restart();
                // The serial branches are not awaited, so the finally block clears the
                // indeterminate bar as soon as they return; the TCP branches are awaited, so their
                // exceptions reach the catch below.
                if (radMaster.IsChecked == true)
                {
                    if (radSerial.IsChecked == true)
                    {
                        TransferMasterFirmwareOnSerial();
                    }
                    else if (radTCPIP.IsChecked == true)
                    {
                        await TransferMasterFirmwareOnTCP();
                    }
                }
                else if (radSlave.IsChecked == true)
                {
                    if (radSerial.IsChecked == true)
                    {
                        TransferSlaveFirmwareOnSerial();
                    }
                    else if (radTCPIP.IsChecked == true)
                    {
                        await TransferSlaveFirmwareOnTCP();
                    }
                }
                else if (radGPIBSlave.IsChecked == true)
                {
                    if (radSerial.IsChecked == true)
                    {
                        TransferGPIBSlaveFirmwareOnSerial();
                    }
                    else if (radTCPIP.IsChecked == true)
                    {
                        await TransferGPIBSlaveFirmwareOnTCP();
                    }
                }
                else
                {
                    // Reached only when none of the three controller radios is checked.
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                    System.Windows.MessageBox.Show("Invalid IP Address", "VALDAZA Master Firmware Loader");
                }
            }
            catch (Exception exFlashing)
            {
                System.Windows.MessageBox.Show(exFlashing.Message, "VALDAZA Master Firmware Loader");
                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Error in Flashing";
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                });
            }
            finally
            {
                MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Opens the password dialog, then the developer dialog; its two radio buttons show or hide
        /// the file controls and set devOptions, which changes how identification treats the reply.
        /// </summary>
        private void btnForceUpdate_Click(object sender, RoutedEventArgs e)
        {
            PasswordWindow passwordWindow = new PasswordWindow();
            if (passwordWindow.ShowDialog()== true)
            {
                DeveloperWindow devwindow = new DeveloperWindow();

                if (devwindow.ShowDialog()==true)
                {
                    if (devwindow.DevOnRadiobtn.IsChecked==true)
                    {
                        txtFWFileName.Visibility = Visibility.Visible;
                        btnFileBrowse.Visibility = Visibility.Visible;
                        lblFileName.Visibility = Visibility.Visible;
                        btnFirmwareUpdate.Visibility = Visibility.Visible;
                        devOptions = true;
                    }
                        
                    else if(devwindow.DevOffRadiobtn.IsChecked==true)
                    {
                        txtFWFileName.Visibility = Visibility.Hidden;
                        btnFileBrowse.Visibility = Visibility.Hidden;
                        lblFileName.Visibility = Visibility.Hidden;
                        btnFirmwareUpdate.Visibility = Visibility.Hidden;
                        devOptions = false;
                    }


                }
                else
                {
                    devwindow.Close();
                }
            }
            else
            {
                passwordWindow.Close();
            }
        }

        /// <summary>
        /// Fills the about dialog with fixed text and shows it modally.
        /// </summary>
        private void btnAboutVer_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow aboutwin = new AboutWindow();
            aboutwin.TxtAbtCurrentVersion.Text = "Image 1.56 Available For K70";
            aboutwin.TxtAbtOldVersion.Text = "Image 5.01 Available For STM32";
            aboutwin.TxtAbtGUI.Text = "VALDAZA Master Tool Version is 1.3.1";
            aboutwin.ShowDialog();
        }

        /// <summary>
        /// Starts an update: unpacks the file-type helper files if needed, rejects an image whose
        /// detected type belongs to the other controller label, then runs the transfer chosen by
        /// the radios. Awaited TCP transfers report failures to the catch, which restores the
        /// controls a TCP update disabled.
        /// </summary>
        private async void btnFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each helper is written from embedded resources only when missing beside the
                // executable, so later runs reuse the existing files.
                string exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string fileUtilityPath = exeLocation+"\\file.exe";
                if (!File.Exists(fileUtilityPath))
                {
                    File.WriteAllBytes(fileUtilityPath, Properties.Resources.file);
                }

                string libgnurxPath = exeLocation + "\\libgnurx-0.dll";
                if (!File.Exists(libgnurxPath))
                {
                    File.WriteAllBytes(libgnurxPath, Properties.Resources.libgnurx_0);
                }

                string libmagicPath = exeLocation + "\\libmagic-1.dll";
                if (!File.Exists(libmagicPath))
                {
                    File.WriteAllBytes(libmagicPath, Properties.Resources.libmagic_1);
                }

                string magicDatabasePath = exeLocation + "\\magic.mgc";
                if (!File.Exists(magicDatabasePath))
                {
                    File.WriteAllBytes(magicDatabasePath, Properties.Resources.magic);
                }

                Process cmd = new Process();
                // The path is quoted so a file name with spaces reaches the utility as one
                // argument.
                string filename = "\"" + txtFWFileName.Text + "\"";
                ProcessStartInfo startInfo = new ProcessStartInfo("file.exe", filename)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                cmd.StartInfo = startInfo;
                cmd.Start();

                // ReadToEnd blocks until the utility closes its output, so the whole description
                // is available before the checks below.
                string output = cmd.StandardOutput.ReadToEnd();
                cmd.Dispose();

                // Each check rejects an image only when its description matches the type meant for
                // the other label; any other output, including a file that matches neither
                // description, passes through.
                if (output.Contains("Linux-2.6.33, Linux/ARM, OS Kernel Image") && lblControllerName.Content.ToString() == "STM")
                {
                    System.Windows.MessageBox.Show("Please select the appropriate STM firmware file");
                    return;
                }

                if (output.Contains("Linux-4.2.0, Linux/ARM, Multi-File Image") && lblControllerName.Content.ToString() == "K70")
                {
                    System.Windows.MessageBox.Show("Please select the appropriate K70 firmware file");
                    return;
                }

                System.Windows.MessageBox.Show("Please make sure that power to VALDAZA device is not interrupted, till the firmware update is complete", "VALDAZA Master Firmware Loader");
                MasterTFTPFirmwareUpdateProgress.IsIndeterminate = true;
                
                // The elapsed-minutes text at the end of a TCP transfer is measured from this
                // restart.
                stopwatch.Restart();
                if (radMaster.IsChecked == true)
                {
                    if (radSerial.IsChecked == true)
                    {
                        TransferMasterFirmwareOnSerial();
                    }
                    else if (radTCPIP.IsChecked == true)
                    {
                        await TransferMasterFirmwareOnTCP();
                    }
                }
                else if (radSlave.IsChecked == true)
                {
                    if (radSerial.IsChecked == true)
                    {
                        TransferSlaveFirmwareOnSerial();
                    }
                    else if (radTCPIP.IsChecked == true)
                    {
                        await TransferSlaveFirmwareOnTCP();
                    }
                }
                else if (radGPIBSlave.IsChecked == true)
                {
                    if (radSerial.IsChecked == true)
                    {
                        TransferGPIBSlaveFirmwareOnSerial();
                    }
                    else if (radTCPIP.IsChecked == true)
                    {
                        await TransferGPIBSlaveFirmwareOnTCP();
                    }
                }
                else
                {
                    // Unlike the TCP paths, this fallback re-enables the update button itself.
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                    btnFirmwareUpdate.IsEnabled = true;
                    System.Windows.MessageBox.Show("Invalid IP Address", "VALDAZA Master Firmware Loader");
                }
            }
            catch (Exception exFlashing)
            {
                System.Windows.MessageBox.Show(exFlashing.Message, "VALDAZA Master Firmware Loader");
                // Dispatcher.Invoke runs the delegate on the UI thread; this resets the window
                // height and warning that TransferMasterFirmwareOnTCP set.
                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Error in Flashing";
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                    btnFirmwareUpdate.IsEnabled = true;
                    txtFWFileName.IsEnabled = true;
                    btnFileBrowse.IsEnabled = true;
                    this.Height = 500;
                    Warning_msg.Visibility = System.Windows.Visibility.Hidden;
                    Warning_img.Visibility = System.Windows.Visibility.Hidden;

                });
            }
            finally
            {
                MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
            }

        }

        /// <summary>
        /// Opens a ZModem transfer over a serial port built from the selected COM port and baud
        /// rate; a non-numeric baud rate throws FormatException from GetBaudRate, which the calling
        /// handler's catch reports.
        /// </summary>
        private void TransferMasterFirmwareOnSerial()
        {
            SerialPort serialPort=new SerialPort(GetPortName(), GetBaudRate());
            ZModemMaster = new ZModem(serialPort);
            ZModemMaster.BytesTransferedEvent += zModem_BytesTransferedEvent;
            ZModemMaster.ZModemTransfert(txtFWFileName.Text, 10);
        }

        /// <summary>
        /// Callers await this method, so their catch reports its errors and their finally clears
        /// the indeterminate bar when the update ends.
        /// </summary>
        private async Task TransferMasterFirmwareOnTCP()
        {
            if (IsValidIp(txtIPAddress.Text))
            {
                txtFWFileName.IsEnabled = false;
                btnFileBrowse.IsEnabled = false;                
                this.Height = 550;
                Warning_msg.Visibility = System.Windows.Visibility.Visible;
                Warning_img.Visibility = System.Windows.Visibility.Visible;
                lblMasterTFTPFWUpdateProgress.Text = "Transferring Firmware File. Please wait...";

                // TransferFirmwareFileOnTFTP marshals its whole body back onto the UI thread, so
                // this pool thread only waits; exceptions from that body pass back through Invoke
                // and are rethrown at this await.
                await Task.Run(() =>
                {
                    TransferFirmwareFileOnTFTP();
                });

                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Programming flash. Please wait...";
                });

                // 70000 milliseconds, a fixed wait of 70 seconds after the hand-off; progress
                // events may already have reset the window while this wait runs.
                await PutTaskDelay(70000);
                stopwatch.Stop();
                // Integer division yields whole minutes: 95000 ms gives 95 seconds and then 1
                // minute; anything under 60 seconds prints 0.
                lblMasterTFTPFWUpdateProgress.Text = "Firmware Update Complete. Total time taken for programming: " + (stopwatch.ElapsedMilliseconds / 1000 / 60) + " minute(s)";
                MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Creates a flash loader for the chosen file and port and, if its pre-checks pass, runs
        /// programming on a BackgroundWorker; otherwise it shows the loader's error text without
        /// starting anything.
        /// </summary>
        private void TransferSlaveFirmwareOnSerial()
        {
            FlashUpdater = new FlashLoader(txtFWFileName.Text,GetPortName());
            FlashUpdater.comPort = cmbComPort.Text;

            if (FlashUpdater.okToStart())
            {
                FlashUpdater.Idle = false;
                Errors = false;
                Cancel = false;
       
                // A new worker is created each run, so handlers from earlier runs are never
                // attached to it.
                serialSlaveProgrammingTask = new BackgroundWorker();
                serialSlaveProgrammingTask.DoWork +=
                    new DoWorkEventHandler((object s, DoWorkEventArgs args) =>
                    {
                        // IOException is caught before SystemException because it derives from it;
                        // C# rejects a catch clause placed after one that already covers its type.
                        try
                        {
                            this.FlashUpdater.programFlash();
                        }
                        catch (IOException)
                        {
                            System.Windows.MessageBox.Show("The COM port could not be found", "Programming error", MessageBoxButton.OK, MessageBoxImage.Error);
                            this.Errors = true;
                        }
                        catch (UpdaterException e)
                        {

                            e.displayError();
                            this.Errors = true;
                        }
                        catch (cancellationException)
                        {

                            this.Cancel = true;
                        }
                        catch (SystemException e)
                        {
                             System.Windows.MessageBox.Show(e.Message, "Programming error", MessageBoxButton.OK, MessageBoxImage.Error);
                            this.Errors = true;
                        }
                    });
                serialSlaveProgrammingTask.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                                    (object s, RunWorkerCompletedEventArgs args) =>
                                    { // note that there is a ref to form here
                                        // Runs on the UI thread once the worker ends. With no
                                        // caught error it shows args.Error if an uncaught
                                        // exception escaped, otherwise a success message unless
                                        // cancelled; with a caught error it calls cleanUp. The
                                        // Idle reset after it runs for every outcome.
                                        if (!this.Errors)
                                        {
                                            if (args.Error != null)
                                            {
                                                System.Windows.MessageBox.Show(args.Error.Message, "Programming Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                            }
                                            else if (!this.Cancel)
                                            {
                                                string msg = "Please wait for SG to boot back into the main menu. Update Complete.";
                                                // The success message depends on the loader's
                                                // programmingSlave flag.
                                                if (this.FlashUpdater.programmingSlave)
                                                {
                                                    msg = "Update Complete.  Please cycle power on the unit.";
                                                }

                                                System.Windows.MessageBox.Show(msg, "Update Complete", MessageBoxButton.OK, MessageBoxImage.None);
                                            }
                                        }
                                        else
                                            this.FlashUpdater.cleanUp();
                                            this.FlashUpdater.Idle = true;
                                    });
                // Returns at once; results arrive only through the completion handler.
                serialSlaveProgrammingTask.RunWorkerAsync();
            }
            else
                System.Windows.MessageBox.Show(flashUpdater.getErrorText(), "Programmer Errors", MessageBoxButton.OK, MessageBoxImage.Error);

        }

        /// <summary>
        /// Re-runs identification, then checks that the bootloader reports a revision of at least 2
        /// before using the same TFTP hand-off and fixed wait as the master path; identification's
        /// result is not checked here.
        /// </summary>
        private async Task TransferSlaveFirmwareOnTCP()
        {
            TCPConnectAndIdentifyDevice();    //Check the device is connected via TCP/IP

            if (IsValidIp(txtIPAddress.Text))
            {
                if (CheckIfDeviceSupportsTFTPTransfer())
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Transferring Firmware File. Please wait...";

                    await Task.Run(() =>
                    {
                        TransferFirmwareFileOnTFTP();
                    });

                    System.Windows.Application.Current.Dispatcher.Invoke(delegate
                    {
                        lblMasterTFTPFWUpdateProgress.Text = "Programming flash. Please wait...";
                    });

                    await PutTaskDelay(70000);
                    stopwatch.Stop();
                    lblMasterTFTPFWUpdateProgress.Text = "Firmware Update Complete. Total time taken for programming: " + (stopwatch.ElapsedMilliseconds / 1000 / 60) + " minute(s)";
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                }
                else
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Bootloader version doesn't support TFTP transfer. Only Bootloader Version greater than equal to 2.0 support TFTP transfer.";
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                    System.Windows.MessageBox.Show("Bootloader version doesn't support TFTP transfer. Only Bootloader Version greater than equal to 2.0 support TFTP transfer.");
                }


            }


        }

        /// <summary>
        /// Erases, programs and verifies flash in that order on a BackgroundWorker, posting a
        /// status line to the UI before each step. Any exception stops the sequence, closes the
        /// updater's serial port if open and sets Errors.
        /// </summary>
        private void TransferGPIBSlaveFirmwareOnSerial()
        {
            lblSlaveGPIBSerialFWUpdateProgress.Text = string.Empty;
                       
                // The first constructor argument is an empty string; the hex file name is assigned
                // separately on the next lines.
                _FlashUpdater = new xtrFlashUpdater("",GetBaudRate(),GetPortName());
                Errors = false;
                _FlashUpdater.Idle = false;
                _FlashUpdater.hexFileName = txtFWFileName.Text;

                //worker thread
                _SerialPortProgrammer = new BackgroundWorker();
                _SerialPortProgrammer.DoWork +=
                 new DoWorkEventHandler((object s, DoWorkEventArgs args) =>
                 {
                     try
                     {
                         // Label updates go through the dispatcher because this delegate runs on a
                         // worker thread.
                         System.Windows.Application.Current.Dispatcher.Invoke(delegate
                         {
                             lblSlaveGPIBSerialFWUpdateProgress.Text = "Erasing flash in progress...";
                         });
                         _FlashUpdater.eraseFlash();

                         System.Windows.Application.Current.Dispatcher.Invoke(delegate
                         {
                             lblSlaveGPIBSerialFWUpdateProgress.Text = "Programming flash in progress...";
                         });
                         _FlashUpdater.programFlash();
                         System.Windows.Application.Current.Dispatcher.Invoke(delegate
                         {
                             lblSlaveGPIBSerialFWUpdateProgress.Text = "Verifying flash in progress...";
                         });
                         _FlashUpdater.verifyFlash();
                         System.Windows.Application.Current.Dispatcher.Invoke(delegate
                         {
                             lblSlaveGPIBSerialFWUpdateProgress.Text = "Programming completed.";
                         });
                     }
                     catch (Exception ex)
                     {
                         // The catch takes every exception type, so failures inside the three
                         // steps end here rather than in args.Error.
                         System.Windows.MessageBox.Show(ex.Message, "Programming error", MessageBoxButton.OK, MessageBoxImage.Error);
                         if (_FlashUpdater.sp.IsOpen)
                             _FlashUpdater.sp.Close();
                         Errors = true;
                         System.Windows.Application.Current.Dispatcher.Invoke(delegate
                         {
                             lblSlaveGPIBSerialFWUpdateProgress.Text = "Programming error";
                             SlaveGPIBSerialFirmwareUpdateProgress.IsIndeterminate = false;
                         });
                     }
                 });

                // Shows the success message only when no error was recorded, then clears Errors so
                // the next run starts fresh and marks the updater idle.
                _SerialPortProgrammer.RunWorkerCompleted +=
                                    new RunWorkerCompletedEventHandler((object s, RunWorkerCompletedEventArgs args) =>
                                    { // note that there is a ref to form here
                                        if (!Errors)
                                        {
                                            if (args.Error != null)
                                            {
                                                System.Windows.MessageBox.Show(args.Error.Message, "Programming Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                            }
                                            else
                                                System.Windows.MessageBox.Show("Programming complete.  Please cycle power on the unit.", "Update Complete", MessageBoxButton.OK, MessageBoxImage.None);
                                        }
                                        Errors = false;
                                        _FlashUpdater.Idle = true;
                                    });

                _SerialPortProgrammer.RunWorkerAsync();
        }

        /// <summary>
        /// Same sequence as TransferSlaveFirmwareOnTCP: identification, address and bootloader
        /// checks, the TFTP hand-off, then the fixed wait.
        /// </summary>
        private async Task TransferGPIBSlaveFirmwareOnTCP()
        {
            TCPConnectAndIdentifyDevice();    //Check the device is connected via TCP/IP

            if (IsValidIp(txtIPAddress.Text))
            {
                if (CheckIfDeviceSupportsTFTPTransfer())
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Transferring Firmware File. Please wait...";

                    await Task.Run(() =>
                    {
                        TransferFirmwareFileOnTFTP();
                    });

                    System.Windows.Application.Current.Dispatcher.Invoke(delegate
                    {
                        lblMasterTFTPFWUpdateProgress.Text = "Programming flash. Please wait...";
                    });

                    await PutTaskDelay(70000);
                    stopwatch.Stop();
                    lblMasterTFTPFWUpdateProgress.Text = "Firmware Update Complete. Total time taken for programming: " + (stopwatch.ElapsedMilliseconds / 1000 / 60) +" minute(s)";
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                }
                else
                {
                    lblMasterTFTPFWUpdateProgress.Text = "Bootloader version doesn't support TFTP transfer. Only Bootloader Version greater than equal to 2.0 support TFTP transfer.";
                    MasterTFTPFirmwareUpdateProgress.IsIndeterminate = false;
                    System.Windows.MessageBox.Show("Bootloader version doesn't support TFTP transfer. Only Bootloader Version greater than equal to 2.0 support TFTP transfer.");
                }
            }
        }

        private void server_OnWriteRequest(ITftpTransfer transfer, EndPoint client)
        {
            try
            {
                // The server only serves firmware images to the unit; uploads into the
                // application folder are not accepted.
                OutputTransferStatus(transfer, "Rejecting write request from " + (client == null ? null : client.ToString()));
                // Any exception raised while rejecting is swallowed by the empty catch.
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Serves files the unit asks for from ServerDirectory. A name resolving outside that
        /// folder gets no reply at all, a missing file is cancelled as not found, and an existing
        /// file is opened and streamed.
        /// </summary>
        private void server_OnReadRequest(ITftpTransfer transfer, EndPoint client)
        {
            try
            {
                var path = new FileInfo(Path.Combine(ServerDirectory, transfer.Filename));

                // Guards against names escaping the folder: with a base of "C:\App\" the name
                // "..\x.bin" resolves to "C:\x.bin", which fails StartsWith and is ignored;
                // Path.Combine also returns a rooted name unchanged, which this check catches as
                // well.
                if (path.FullName.StartsWith(ServerDirectory, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!path.Exists)
                    {
                        CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
                    }
                    else
                    {
                        OutputTransferStatus(transfer, "Accepting request from " + (client == null ? null : client.ToString()));
                        // Only the most recent stream is held in this field, and
                        // transfer_OnFinished or transfer_OnError closes it.
                        firmwareFile = new FileStream(path.FullName, FileMode.Open, FileAccess.Read);
                        StartTransfer(transfer, firmwareFile);
                    }
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Attaches progress, error and finish handlers before Start, so no event raised by Start
        /// itself is missed; exceptions from Start are swallowed.
        /// </summary>
        private void StartTransfer(ITftpTransfer transfer, Stream stream)
        {
            try
            {
                transfer.OnProgress += new TftpProgressHandler(transfer_OnProgress);
                transfer.OnError += new TftpErrorHandler(transfer_OnError);
                transfer.OnFinished += new TftpEventHandler(transfer_OnFinished);
                transfer.Start(stream);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sends the given TFTP error packet to the client through Cancel.
        /// </summary>
        private void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
        {
            OutputTransferStatus(transfer, "Cancelling transfer: " + reason.ErrorMessage);
            transfer.Cancel(reason);
        }

        /// <summary>
        /// Closes the shared firmware stream on a failed transfer so the copied file is released.
        /// </summary>
        private void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            OutputTransferStatus(transfer, "Error: " + error);
            if (firmwareFile != null)
                firmwareFile.Close();
        }

        /// <summary>
        /// Closes the shared stream and posts the reboot notice through the dispatcher, which runs
        /// it on the UI thread whichever thread raises the event.
        /// </summary>
        private void transfer_OnFinished(ITftpTransfer transfer)
        {
            OutputTransferStatus(transfer, "Finished");
            if (firmwareFile != null)
                firmwareFile.Close();
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                lblMasterTFTPFWUpdateProgress.Text = "Firmware Update Completed. Please wait till the unit reboots(it will take 2 to 3 min)";
            });

        }

        /// <summary>
        /// Moves the progress bar from the progress text; reaching 100 triggers the reset in
        /// FirmwareUpdateProgress_ValueChanged.
        /// </summary>
        private void transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            OutputTransferStatus(transfer, "Progress " + progress);
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                int tmpProgress;
                // Takes the text before the first '%' as an integer: a text starting "42%" gives
                // 42. If anything else precedes the number TryParse fails and the bar gets 0, and
                // a text with no '%' makes Substring throw.
                int.TryParse(progress.ToString().Substring(0, progress.ToString().IndexOf('%')), out tmpProgress);
                MasterTFTPFirmwareUpdateProgress.Value = tmpProgress;
                lblMasterTFTPFWUpdateProgress.Text = progress.ToString();
            });
        }

        private void OutputTransferStatus(ITftpTransfer transfer, string message)
        {
        }


        private void zModem_BytesTransferedEvent(object sender, ZModem_Protocol.ZModem.BytesTransferedEventArgs e)
        {

        }

        /// <summary>
        /// Null or empty text returns false; otherwise IPAddress.TryParse decides, which also
        /// accepts IPv6 text and short IPv4 forms.
        /// </summary>
        public bool IsValidIp(string addr)
        {
            //check to make sure an ip address was provided
            if (string.IsNullOrEmpty(addr))
            {
                //no address provided so return false
                return false;
            }
            else
            {
                IPAddress address;
                return IPAddress.TryParse(addr, out address);
            }
        }

        /// <summary>
        /// Queries identification on fixed port 5025, ignoring the port box, and returns true only
        /// when the fourth comma field holds a bootloader revision of 2 or more. Connection errors
        /// are not caught here and propagate to the update handler.
        /// </summary>
        private bool CheckIfDeviceSupportsTFTPTransfer()
        {
            TcpClient serverClient = new TcpClient();
            bool returnValue = false;

            serverClient.Connect(txtIPAddress.Text, 5025);
            NetworkStream serverStream = serverClient.GetStream();
            byte[] outStream = System.Text.Encoding.ASCII.GetBytes("*IDN?\n");
            serverStream.Write(outStream, 0, outStream.Length);
            serverStream.Flush();
            byte[] inStream = new byte[1024];
            // The 1024-byte buffer is decoded whole, so unused bytes become NUL characters;
            // cutting at the first newline removes them when the reply ends with one.
            serverStream.Read(inStream, 0, inStream.Length);
            string returndata = System.Text.Encoding.ASCII.GetString(inStream);
            var nextLinePos = returndata.IndexOf("\n");
            if (nextLinePos >= 0)
            {
                returndata = returndata.Substring(0, nextLinePos);
            }
            string[] idnSplits = returndata.Split(',');
            // Any reply without exactly four fields leaves the result false.
            if (idnSplits.Length == 4)
            {
                // For a fourth field " Rev 2.10-1.56": trimming and lowercasing give "rev
                // 2.10-1.56", removing "rev" gives " 2.10-1.56", cutting at '-' gives " 2.10",
                // which parses as 2.10 and passes. A field with no '-' makes Substring throw;
                // unparsable text leaves version 0.
                string bootLoaderRevision = idnSplits[3].Trim(' ').ToLower().Replace("rev", "");
                bootLoaderRevision = bootLoaderRevision.Substring(0, bootLoaderRevision.IndexOf('-'));
                double version = 0;
                double.TryParse(bootLoaderRevision.Trim(' '), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out version);
                if (version >= 2)
                    returnValue = true;
                else
                    returnValue = false;
            }

            serverStream.Close();
            serverClient.Close();

            return returnValue;
        }

        /// <summary>
        /// Awaiting the delay frees the UI thread for the whole wait instead of blocking it.
        /// </summary>
        private async Task PutTaskDelay(int milliSeconds)
        {
            await Task.Delay(milliSeconds);
        }

        /// <summary>
        /// Copies the chosen image into ServerDirectory, starts the TFTP server and sends the unit
        /// a command naming this PC's address and the file name, so the unit requests the file and
        /// server_OnReadRequest serves it. All of it runs on the UI thread through the dispatcher
        /// because it reads text boxes and may show a dialog.
        /// </summary>
        private void TransferFirmwareFileOnTFTP()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                server.Start();
                // Blocks the UI thread for half a second after starting the server, before the
                // command is sent.
                Thread.Sleep(500);

                try
                {
                    int port = 5025;
                    int.TryParse(txtPort.Text, out port);
                    TcpClient serverClient = new TcpClient(txtIPAddress.Text, port);

                    string hostName = Dns.GetHostName();
                    string strHostIP = string.Empty;
                    // With several local addresses the user picks one from a dialog; with exactly
                    // one it is used directly.
                    if (Dns.GetHostByName(hostName).AddressList != null)
                    {
                        // With several local addresses the user picks the one the unit should
                        // fetch from. Cancelling the list ends the update before any file is copied
                        // or command sent, but the TFTP server has already been started.
                        if (Dns.GetHostByName(hostName).AddressList.Length > 1)
                        {
                            IPListWindow ipListWindow = new IPListWindow();
                            ipListWindow.IPListBox.Items.Clear();
                            foreach (var item in Dns.GetHostByName(hostName).AddressList)
                            {
                                ipListWindow.IPListBox.Items.Add(item);
                            }
                            ipListWindow.IPListBox.SelectedIndex = 0;
                            if (ipListWindow.ShowDialog() == true)
                                strHostIP = ipListWindow.IPAddressSelected;
                            else
                            {
                                serverClient.Close();
                                throw new OperationCanceledException("No host address was chosen, so the firmware update was cancelled");
                            }
                        }
                        else
                        {
                            strHostIP = Dns.GetHostByName(hostName).AddressList[0].ToString();
                        }
                    }

                    // The file name is the text after the last backslash: "D:\fw\image.uImage" is
                    // copied as "image.uImage" into ServerDirectory, overwriting any earlier copy.
                    string[] fileNameSplits = txtFWFileName.Text.Split('\\');
                    File.Copy(txtFWFileName.Text, ServerDirectory + fileNameSplits[fileNameSplits.Length - 1], true);
                    // The address and file name are each wrapped in double quotes, and the command
                    // ends in CR LF.
                    string tmpCmd = "syst:fwupdate \"" + strHostIP + "\" \"" + fileNameSplits[fileNameSplits.Length - 1] + "\"\r\n";

                    // Translate the passed message into ASCII and store it as a Byte array.
                    byte[] tmpWriteBuffer = Encoding.ASCII.GetBytes(tmpCmd);

                    // Get a client stream for reading and writing. 
                    NetworkStream stream = serverClient.GetStream();

                    // Send the message to the connected TcpServer. 
                    stream.Write(tmpWriteBuffer, 0, tmpWriteBuffer.Length);
                    stream.Flush();

                    // Close everything.
                    stream.Close();
                }
                catch (ArgumentNullException e)
                {
                    throw new ArgumentNullException("The IP address of the device is empty", e);
                }
                catch (SocketException e)
                {
                    throw new IOException("Could not connect to the device to start the firmware update", e);
                }
            });
        }

        /// <summary>
        /// Shows records sent against the total and sets the bar to their ratio times 100: 250 of
        /// 1000 gives 25. Both counters are doubles, so a zero total produces NaN or infinity
        /// rather than an exception.
        /// </summary>
        private void UpdateFirmwareProgress()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                lblMasterTFTPFWUpdateProgress.Text = "Programming flash. Records " + numLines + " transferred, out of " + totalNumLines + " records";
                MasterTFTPFirmwareUpdateProgress.Value = (numLines / totalNumLines * 100);
            });
        }

        /// <summary>
        /// Lets the user pick an image, defaulting to the .uImage filter. The current path is saved
        /// to LastSelectedPath.txt even when the dialog is cancelled, for the constructor to
        /// restore next time.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = "Image files (*.uImage)|*.uImage|All files (*.*)|*.*";
            if (fileDialog.ShowDialog() == true)
            {
                txtFWFileName.Text = fileDialog.FileName;
            }
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "LastSelectedPath.txt", txtFWFileName.Text);
        }

        /// <summary>
        /// Serial mode enables the port and baud selectors and disables the network fields.
        /// </summary>
        private void radSerial_Checked(object sender, RoutedEventArgs e)
        {

            this.cmbComPort.IsEnabled = true;
            this.cmbBaudRate.IsEnabled = true;
            txtIPAddress.IsEnabled = false;
            txtPort.IsEnabled = false;
            txtRootPath.IsEnabled = false;
        }

        /// <summary>
        /// TCP/IP mode is the reverse of serial mode.
        /// </summary>
        private void radTCPIP_Checked(object sender, RoutedEventArgs e)
        {
            this.cmbComPort.IsEnabled = false;
            this.cmbBaudRate.IsEnabled = false;
            txtIPAddress.IsEnabled = true;
            txtPort.IsEnabled = true;
            txtRootPath.IsEnabled = true;
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the bundled help file at the operation topic.
            Help.ShowHelp(null, "VALDAZA_Master_Flash_Loader.chm", HelpNavigator.Topic, "Operation.htm");
        }

        private void masterController_Checked(object sender, RoutedEventArgs e)
        {
            EnableControls("Master");
        }

        private void slaveController_Checked(object sender, RoutedEventArgs e)
        {
            EnableControls("Slave");
        }

        private void slaveGPIBController_Checked(object sender, RoutedEventArgs e)
        {
            EnableControls("SlaveGPIB");
        }

        /// <summary>
        /// Hides all three progress bars and labels and disables both link radios, then shows the
        /// chosen controller's bar and sets its baud rate and allowed link. Only the master allows
        /// TCP/IP and preselects it; both slave kinds are locked to serial. An unknown name leaves
        /// everything hidden and disabled.
        /// </summary>
        private void EnableControls(string controller)
        {

            MasterTFTPFirmwareUpdateProgress.Visibility = Visibility.Hidden;
            lblMasterTFTPFWUpdateProgress.Visibility = Visibility.Hidden;

            SlaveSerialFirmwareUpdateProgress.Visibility = Visibility.Hidden;
            lblSlaveSerialFWUpdateProgress.Visibility = Visibility.Hidden;

            SlaveGPIBSerialFirmwareUpdateProgress.Visibility = Visibility.Hidden;
            lblSlaveGPIBSerialFWUpdateProgress.Visibility = Visibility.Hidden;

            radSerial.IsEnabled = false;
            radTCPIP.IsEnabled = false;

            switch (controller)
            {
                case "Master":
                    cmbBaudRate.Text = "115200";
                    MasterTFTPFirmwareUpdateProgress.Visibility = Visibility.Visible;
                    lblMasterTFTPFWUpdateProgress.Visibility = Visibility.Visible;

                    radTCPIP.IsChecked = true;
                    radTCPIP.IsEnabled = true;
                    radSerial.IsEnabled = true;

                    break;
                case "Slave":
                    cmbBaudRate.Text = "19200";
                    SlaveSerialFirmwareUpdateProgress.Visibility = Visibility.Visible;
                    lblSlaveSerialFWUpdateProgress.Visibility = Visibility.Visible;

                    radSerial.IsChecked = true;
                    radSerial.IsEnabled = true;

                    break;
                case "SlaveGPIB":
                    cmbBaudRate.Text = "9600";
                    SlaveGPIBSerialFirmwareUpdateProgress.Visibility = Visibility.Visible;
                    lblSlaveGPIBSerialFWUpdateProgress.Visibility = Visibility.Visible;

                    radSerial.IsChecked = true;
                    radSerial.IsEnabled = true;

                    break;
            }
        }

        /// <summary>
        /// The combo always holds 100 entries after construction, so this returns the selected
        /// text; the empty string is returned only if the list is empty.
        /// </summary>
        public string GetPortName()
        {
            if (!cmbComPort.Items.IsEmpty)
                return cmbComPort.Text;
            else
                return string.Empty;
        }

        /// <summary>
        /// Parses the baud combo text; non-numeric or empty text throws FormatException.
        /// </summary>
        public int GetBaudRate()
        {
            return Convert.ToInt32(cmbBaudRate.Text);
        }

        #region Private Functions
        /// <summary>
        /// Copies nothing; checks for subscribers first so raising with no bindings attached does
        /// nothing.
        /// </summary>
        private void RaisePropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        /// <summary>
        /// The button caption decides whether this connects or disconnects.
        /// </summary>
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            CheckForDeviceConnection();
        }

        /// <summary>
        /// Strictly between 0 and 100 the update button stays disabled. At 0, 100 or outside that
        /// range the window returns to the disconnected state: height, warning, controls and
        /// caption are reset, so another update needs a fresh Connect.
        /// </summary>
        private void FirmwareUpdateProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (e.NewValue > 0 && e.NewValue < 100)
                btnFirmwareUpdate.IsEnabled = false;
            else
            {
                this.Height = 500;
                Warning_msg.Visibility = System.Windows.Visibility.Hidden;
                Warning_img.Visibility = System.Windows.Visibility.Hidden;
                btnConnect.Content = "Connect";
                btnFirmwareUpdate.IsEnabled = false;
                // Setting Value to 0 inside the handler can raise ValueChanged again with 0, which
                // takes this same branch and leaves the state unchanged.
                MasterTFTPFirmwareUpdateProgress.Value = 0;
                lblMasterTFTPFWUpdateProgress.Text = string.Empty;
                lblControllerName.Visibility = Visibility.Hidden;
                txtIPAddress.IsEnabled = true;
                txtPort.IsEnabled = true;
                txtFWFileName.IsEnabled = true;
                btnFileBrowse.IsEnabled = true;
            }
        }
    }
}
