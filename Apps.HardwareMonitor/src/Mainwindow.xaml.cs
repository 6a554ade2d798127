/*
 * Shows CPU and GPU temperatures and fan speeds from a backend Windows service, and sends a
 * firmware file to a USB HID device. A background thread running RunChat owns a local named pipe
 * to the service: it sends the requests that the UI thread has flagged in shared fields, then
 * reads 128-byte packets into AllSensors, ListSensors and the four name queues. A 250 ms
 * DispatcherTimer on the UI thread reads the same fields, fills the comboboxes, turns the user's
 * choices into SelectedSensors, shows live values and pulls new log lines. The integer fields
 * UpdatingSensor and IsApplyingSensors act as small state machines that pass work between the two
 * threads. For a firmware update, Update_Click runs ApRomUpdate on a task: it stops the service,
 * opens the device, streams the file in 48-byte chunks through ContinueAPUpdate with a running
 * checksum, sends a closing packet and restarts the service.
 */
using Belvitec.Library;
using Apps.HardwareMonitor.Properties;
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO.Pipes;
using Library.HID;

namespace Apps.HardwareMonitor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        LibreHardwareMonitor.Hardware.Computer computer;
        List<SensorComboItem> CpuList = new List<SensorComboItem>();
        List<SensorComboItem> GpuList = new List<SensorComboItem>();
        List<SensorComboItem> CpuFanList = new List<SensorComboItem>();
        List<SensorComboItem> GpuFanList = new List<SensorComboItem>();
        bool IsClosing = false;
        /// <summary>
        /// Set to true here and never changed in the shown code, so the constructor always
        /// collapses the GPU temperature and GPU fan panels, zeroes the second grid column and
        /// makes the window 500 units narrower.
        /// </summary>
        bool GpuMode = true;
        /// <summary>
        /// Handshake value. The UI sets 1 to ask for the sensor list. The pipe thread resets it to
        /// 0 once the request is written. The pipe thread sets 3 after the selected-sensor packet
        /// arrives, and the timer then builds the comboboxes and sets it back to 0.
        /// </summary>
        int UpdatingSensor = 0;

        /// <summary>
        /// Sensor names in the order the backend sent them. The pipe thread adds to these queues
        /// and the timer enumerates them at state 3. Refresh_Click replaces all four with new empty
        /// queues.
        /// </summary>
        ConcurrentQueue<string> CpuSensors = new ConcurrentQueue<string>();
        ConcurrentQueue<string> GpuSensors = new ConcurrentQueue<string>();
        ConcurrentQueue<string> CpuFans = new ConcurrentQueue<string>();
        ConcurrentQueue<string> GpuFans = new ConcurrentQueue<string>();
        /// <summary>
        /// Maps a sensor name to its slot in AllSensors, taken from byte 3 of each name packet. A
        /// name sent again, even in another category, overwrites the earlier slot.
        /// </summary>
        Dictionary<string, int> ListSensors = new Dictionary<string, int>();
        /// <summary>
        /// Padded to 256 entries in the constructor, so any byte-sized index from the backend can
        /// be used for a lookup. Each data packet overwrites only slots 0 to 61, so the higher
        /// slots stay 0.
        /// </summary>
        List<int> AllSensors = new List<int>();

        /// <summary>
        /// Tick countdown for refreshing the cached service status. Starting at 1, the first
        /// refresh happens on the second tick. After that the counter runs from 20 down to 0, so a
        /// refresh happens every 21 ticks, about 5.25 s at 250 ms per tick.
        /// </summary>
        int service_refresh_timer = 1;

        /// <summary>
        /// Eight values sent as bytes 3 to 10 of the apply packet. Slots 0 to 3 hold the sensor
        /// indices for the CPU temperature, GPU temperature, CPU fan and GPU fan. Slots 4 and 5
        /// hold the temperature and fan display choice: 201 means CPU and 202 means GPU. Slots 6
        /// and 7 are passed through unchanged.
        /// </summary>
        List<int> SelectedSensors = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// The last choices sent to or received from the backend. Cancel copies these back into
        /// SelectedSensors.
        /// </summary>
        List<int> DefaultSelectedSensors = new List<int>() { 0, 0, 0, 0, 0, 0, 0, 0 };

        int FillTestPassed = -1;
        int FillTestTotal = -1;

        /// <summary>
        /// Loaded from or written to config.ini in the constructor. It holds the vendor and product
        /// IDs used to open the device.
        /// </summary>
        UserSettings Settings;
        /// <summary>
        /// Set by RequestReport_Click and cleared by the pipe thread just before it writes the
        /// report request.
        /// </summary>
        bool _requestingReport = false;

        Belvitec.Library.LogFeeder logger;
        /// <summary>
        /// Marks the last log entry already pulled by the timer, so each tick fetches only newer
        /// entries.
        /// </summary>
        LinkedListNode<LogItem> lognode;
        RichTextBox uxLogMini = new RichTextBox();

        /// <summary>
        /// True while the Run or Update task is in progress. It blocks a second click, and it stops
        /// the timer from overwriting uxNotice with the backend status.
        /// </summary>
        bool busy = false;

        int _cols;
        int _rows;
        DispatcherTimer MainLoopTimer = new DispatcherTimer();

        /// <summary>
        /// When true, Write scrambles each report before sending it. Update_Click forces this to
        /// false for the whole update and restores the earlier value afterwards.
        /// </summary>
        bool IsEncrypted;
        bool IsRunLoop;
        /// <summary>
        /// Set by Refresh_Click. The pipe thread sends a version request and clears it.
        /// </summary>
        bool IsToggleRefresh;
        bool IsToggleRandom = true;
        /// <summary>
        /// Handshake value. Apply sets 1, and the timer then copies the UI choices into
        /// SelectedSensors and sets 2. At 2 the pipe thread sends them and sets 0. Cancel sets 10,
        /// and the timer then restores the defaults and sets 0.
        /// </summary>
        int IsApplyingSensors = 0;

        //relating to HID attributes
        USBDevice ConnectedDevice;

        /// <summary>
        /// Status is a cached value that changes only when Refresh is called. The timer and the
        /// update routine both read it.
        /// </summary>
        ServiceController backendservice = new ServiceController("HWMonitor");

        /// <summary>
        /// State for streaming the firmware. _chcksum adds up every payload byte sent, including
        /// padding. _fileidx is the next file position and moves past the end while padding is
        /// added. _initval is the seed passed to Scrambler.
        /// </summary>
        int _chcksum;
        byte[] _file;
        int _fileidx;
        byte _initval;

        UInt64 HidPktIndex = 1;
        UInt16 HidChecksum = 1;

        CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Written from byte 3 of each data packet. The timer shows the connected indicator only
        /// when this value is 3.
        /// </summary>
        int ConnectionState;
        double TempCPU;
        double TempGPU;
        double TempRAM;
        double SpeedFan;
        double MaxCPU;
        double MaxGPU;
        double MaxRAM;
        double MaxFan;
        /// <summary>
        /// Holds the text of the last version reply from the backend.
        /// </summary>
        string FwVer = "";

        /// <summary>
        /// Runs on the thread that the constructor starts, and keeps one pipe client for its whole
        /// life. Each pass of the inner loop first writes any request the UI has flagged, then
        /// blocks on Read for one 128-byte packet and dispatches it on its header bytes. A failed
        /// write or a zero-byte read breaks out to the outer loop, which reconnects only if the
        /// pipe reports that it is disconnected.
        /// </summary>
        private void RunChat()
        {
            // "." is the local machine. WriteThrough is set so that writes are not buffered before
            // they reach the backend.
            using (var pipeClient = new NamedPipeClientStream(".", "HWMPipe", PipeDirection.InOut, PipeOptions.WriteThrough))
            {
                // The loop ends only through the IsClosing check. Any other exception is logged by
                // the outer catch and the loop tries again.
                while (true)
                {
                    if (IsClosing)
                        return;
                    try
                    {
                        logger.Info("Connecting to backend");
                        try {
                            // Waits up to 3 seconds. On failure the loop checks IsClosing and
                            // tries again. A pipe still connected after an error is read again.
                            if (!pipeClient.IsConnected) pipeClient.Connect(3000);
                        }
                        catch (Exception ex)
                        {
                            logger.Info("Pipe connectoin failed: " + ex.Message);
                            continue;
                        }
                        logger.Info("Connected to backend");
                        logger.Info("Reading system stats");

                        // IsClosing is checked only after a Read returns, so a blocking Read can
                        // hold this thread until the backend sends something or closes the pipe.
                        do
                        {
                            // A new zeroed buffer each pass means bytes past bytesRead are never
                            // left over from an earlier packet.
                            byte[] readBuff = new byte[128];

                            if (UpdatingSensor==1)
                            {
                                logger.Info("Sending request for sensors");

                                // Cleared before the write, so a failed request is not resent
                                // automatically. The user has to press Refresh again.
                                UpdatingSensor = 0;
                                try
                                {
                                    byte[] buff = new byte[128];
                                    buff[0] = 0x03;
                                    buff[1] = 0x21;
                                    buff[2] = 0xf1;
                                    pipeClient.Write(buff, 0, 128);
                                }
                                catch (Exception ex)
                                {
                                    logger.Info("Reading Error:" + ex.Message);
                                    break;
                                }
                            }
                            // Acts only on state 2, which the timer sets after it has copied every
                            // UI choice. This keeps the thread from sending a half-updated set.
                            if (IsApplyingSensors == 2)
                            {

                                logger.Info("Applying sensor choices");
                                IsApplyingSensors = 0;
                                try
                                {
                                    byte[] buff = new byte[128];
                                    buff[0] = 0x03;
                                    buff[1] = 0x21;
                                    buff[2] = 0xf2;
                                    // Each value is cut to a byte and placed at offset 3 plus its
                                    // slot, so the eight slots fill bytes 3 to 10.
                                    // DefaultSelectedSensors is updated to match, so Cancel later
                                    // restores what was last sent.
                                    for (int i = 0; i < SelectedSensors.Count; i++)
                                    {
                                        Console.WriteLine("SelectedSensor: " + SelectedSensors[i].ToString());
                                        buff[3 + i] = (byte)SelectedSensors[i];

                                        if (DefaultSelectedSensors.Count > i)
                                        {
                                            DefaultSelectedSensors[i] = SelectedSensors[i];
                                        }
                                        else
                                        {
                                            DefaultSelectedSensors.Add(SelectedSensors[i]);

                                        }
                                    }
                                    pipeClient.Write(buff, 0, 128);
                                }
                                catch (Exception ex)
                                {
                                    logger.Info("Reading Error:" + ex.Message);
                                    break;
                                }
                            }
                            if (_requestingReport)
                            {
                                logger.Info("Sending request for report");
                                 _requestingReport = false;
                                try
                                {
                                    byte[] buff = new byte[128];
                                    buff[0] = 0x03;
                                    buff[1] = 0x81;
                                    buff[2] = 0xf3;
                                    pipeClient.Write(buff, 0, 128);
                                }
                                catch (Exception ex)
                                {
                                    logger.Info("Reading Error:" + ex.Message);
                                    break;
                                }
                            }
                            if (IsToggleRefresh)
                            {
                                logger.Info("Sending request for version");
                                 IsToggleRefresh = false;
                                try
                                {
                                    byte[] buff = new byte[128];
                                    buff[0] = 0x03;
                                    buff[1] = 0x81;
                                    buff[2] = 0xf4;
                                    pipeClient.Write(buff, 0, 128);
                                }
                                catch (Exception ex)
                                {
                                    logger.Info("Reading Error:" + ex.Message);

                                    break;
                                }
                            }

                            // Blocks until the backend writes. A result of 0 means the server end
                            // has closed.
                            int bytesRead = pipeClient.Read(readBuff, 0, 128);
                            if (bytesRead <= 0)
                            {
                                logger.Info("No data read, conection lost");
                                break;
                            }
                            // Data packet with header 0x01 and byte 2 equal to 0xe0. Fan values
                            // are big-endian byte pairs; for example, bytes 4 and 5 of 0x04 and
                            // 0xB0 give 1200. Byte 3 feeds both TempCPU and ConnectionState.
                            if (readBuff[0] ==0x01 && readBuff[2] == 0xe0)
                            {
                                TempCPU = readBuff[3];
                                TempGPU = readBuff[8];
                                TempRAM = readBuff[11];
                                SpeedFan = (readBuff[4] << 8) | readBuff[5];
                                MaxFan = (readBuff[9] << 8) | readBuff[10];
                                ConnectionState = readBuff[3];

                                // Reads 62 big-endian pairs starting at offset 4. The last pair is
                                // at bytes 126 and 127, which exactly fills the 128-byte buffer.
                                // Slot i is readBuff[4+2i] shifted left 8, OR readBuff[5+2i], so
                                // slot 0 reads the same two bytes as SpeedFan.
                                for (int i = 0; i < 62; i++)
                                {
                                    AllSensors[i] = (readBuff[4 + i * 2] << 8) | readBuff[4 + i * 2 + 1];
                                }
                            }
                            if (readBuff[0] == 0x02 && readBuff[2] == 0xf0)
                            {
                                // In text packets the length is byte 1 minus 128 and the text
                                // starts at byte 3. For example, byte 1 equal to 0x85 (133) gives
                                // 5 ASCII characters from bytes 3 to 7.
                                string name = System.Text.Encoding.ASCII.GetString(readBuff, 3, readBuff[1] - 128);
                                logger.Info(name);
                            }
                            // The reply to the version request sent when IsToggleRefresh is set.
                            // Its text is kept in FwVer.
                            if (readBuff[0] == 0x02 && readBuff[2] == 0xf1)
                            {
                                string name = System.Text.Encoding.ASCII.GetString(readBuff, 3, readBuff[1] - 128);
                                FwVer = name;
                                logger.Info("FW Ver: " + name);
                            }
                            if (readBuff[0] == 0x02 && readBuff[2] == 0xf1)
                            {
                                string name = System.Text.Encoding.ASCII.GetString(readBuff, 3, readBuff[1] - 128);
                                FwVer = name;
                                logger.Info("FW Ver: " + name);
                            }
                            // Sensor-list packets start with 0x03. Byte 2 gives the category, byte
                            // 3 gives the AllSensors slot, and the name starts at byte 4 with a
                            // length of byte 1 minus 128. A per-packet catch logs a malformed
                            // packet without dropping the connection.
                            if (readBuff[0] == 0x03)
                            {
                                try
                                { 
                                if (readBuff[0] == 0x03 && readBuff[2] == 0x01)
                                {
                                    Console.WriteLine("CPU Temps");
                                    string name = System.Text.Encoding.ASCII.GetString(readBuff, 4, readBuff[1] - 128);
                                    logger.Info("CPU Sensor: " + name + " - " + readBuff[3].ToString());
                                    ListSensors[name] = readBuff[3];
                                    CpuSensors.Enqueue(name);
                                }
                                if (readBuff[0] == 0x03 && readBuff[2] == 0x02)
                                {
                                    Console.WriteLine("GPU Temps");
                                    string name = System.Text.Encoding.ASCII.GetString(readBuff, 4, readBuff[1] - 128);
                                    logger.Info("GPU Sensor: " + name + " - " + readBuff[3].ToString());
                                    ListSensors[name] = readBuff[3];
                                    GpuSensors.Enqueue(name);
                                }
                                if (readBuff[0] == 0x03 && readBuff[2] == 0x03)
                                {
                                    Console.WriteLine("CPU Fans");
                                    string name = System.Text.Encoding.ASCII.GetString(readBuff, 4, readBuff[1] - 128);
                                    logger.Info("CPU Fan: " + name + " - " + readBuff[3].ToString());
                                    ListSensors[name] = readBuff[3];
                                    CpuFans.Enqueue(name);
                                }
                                if (readBuff[0] == 0x03 && readBuff[2] == 0x04)
                                {
                                    Console.WriteLine("GPU Fans");

                                    string name = System.Text.Encoding.ASCII.GetString(readBuff, 4, readBuff[1] - 128);
                                    logger.Info("GPU Fan: " + name + " - " + readBuff[3].ToString());
                                    // A GPU fan reported with slot 0 is still queued but not added
                                    // to the map. Unless the name was mapped earlier, its combobox
                                    // item gets index -1.
                                    if (readBuff[3] > 0)
                                    {
                                        ListSensors[name] = readBuff[3];
                                    }
                                    GpuFans.Enqueue(name);
                                }
                                // Byte 1 equal to 0xff marks the end of the list. This branch only
                                // logs every name-to-slot mapping gathered so far.
                                if (readBuff[0] == 0x03 && readBuff[1] == 0xff && readBuff[2] == 0x05)
                                {
                                    Console.WriteLine("Retrieved sensor info");

                                    logger.Info("Sensors updated.");
                                    foreach(var x in ListSensors.Keys)
                                    {
                                        logger.Info(x + ": " + ListSensors[x].ToString());
                                    }

                                }
                                // Loads the backend's stored choices from bytes 3 to 10 into both
                                // lists. It then sets UpdatingSensor to 3 so the timer builds the
                                // comboboxes from the queues, which means names must arrive before
                                // this packet to be listed.
                                if (readBuff[0] == 0x03 && readBuff[1] == 0xff && readBuff[2] == 0x06)
                                {
                                    Console.WriteLine("Retrieved selected sensor info");

                                    logger.Info("Selected sensors updating.");
                                    for (int i = 0; i < SelectedSensors.Count; i++)
                                    {
                                        SelectedSensors[i] = readBuff[3 + i];

                                        DefaultSelectedSensors[i] = readBuff[3 + i];

                                    }

                                    UpdatingSensor = 3;

                                }
                                }
                                catch (Exception ex)
                                {
                                    logger.Exception(ex);
                                }

                            }
                        }
                        while (!IsClosing);
                    }
                    catch (Exception ex)
                    {
                        // Reached for errors outside the inner handlers. The message goes to the
                        // console only, and the outer loop tries to connect again.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Sets up logging and the sensor table, initialises the UI and the HID library, and starts
        /// the 250 ms timer. It then loads the default patch file and settings, hides the GPU
        /// column and starts the pipe thread. It finally flags a sensor-list request for the pipe
        /// thread's first pass.
        /// </summary>
        public MainWindow()
        {
            logger = new Belvitec.Library.LogFeeder("GUI", Belvitec.Library.LogMode.ConsolePlusFile);

            // Indices come from a single packet byte (0 to 255), so 256 slots keep every
            // AllSensors[index] lookup in range.
            for (int i=0; i< 256; i++)
            {
                AllSensors.Add(0);            
            }

            // A failure here is logged and construction continues. Later lines still use the
            // controls.
            try
            {
             
                InitializeComponent();
                uxDisplayCPU.IsChecked = true;
                Library.HID.HidApi.hid_init();
                logger.NewFile(Belvitec.Library.Helper.GetLogFile(""));
            }
            catch (Exception ex)
            {
                logger.Critical("UI Creation Failed.");
                logger.Exception(ex);
            }
            MainLoopTimer.Tick += MainLoopTimer_Tick;
            MainLoopTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
            MainLoopTimer.Start();

            // Relative path, so the file is looked for in the current working directory. It is the
            // same file that Save_Click writes.
            if (File.Exists("patch.dat"))
            {
                _file = File.ReadAllBytes("patch.dat");
                uxNotice.Content = "Ready!";
                uxStatus.Text = "Patch file loaded.";
            }
            else
            {
                uxStatus.Text = "No patch file.";
            }

            Settings = new UserSettings();

            // If the file exists its values are read; otherwise the defaults are written out so
            // the file exists on the next start.
            if (File.Exists("config.ini"))
            {
                Settings = Settings.Read("config.ini");

            }
            else
            {
                Settings.Save("config.ini");

            }

            Title = "Hardware Monitor v" + getRunningVersion();

            uxLogMini = null;

            if (GpuMode)
            {
                ucGpuTemp.Visibility = Visibility.Collapsed;
                ucGpuFans.Visibility = Visibility.Collapsed;

                ucGridCol2.Width = new GridLength(0);

                Width -= 500;
            }

            // A plain Thread is a foreground thread, so the process stays alive until RunChat
            // returns after seeing IsClosing. The one-second sleep delays the first pipe
            // connection attempt.
            Thread runChatThread = new Thread(() =>
            {
                Thread.Sleep(1000);

                RunChat();
            }
            );
            runChatThread.Start();

            // Set after Start, but the thread sleeps for a second first, so the flag is already in
            // place for its first pass.
            UpdatingSensor = 1;

        }

        /// <summary>
        /// Returns 0 when no settings are loaded. The setter rewrites config.ini only when the
        /// value really changes, so repeated text events with the same number do not write the file
        /// again.
        /// </summary>
        public int PidVal
        {
            get
            {
                if (Settings == null) return 0;
                return Settings.PidVal;
            }
            set
            {
                if (null == Settings) return;
                if (Settings.PidVal == value) return;
                Settings.PidVal = value;
                Settings.Save("config.ini");
            }
        }

        public int VidVal
        {
            get
            {
                if (Settings == null) return 0;
                return Settings.VidVal;
            }
            set
            {
                if (null == Settings) return;
                if (Settings.VidVal == value) return;
                Settings.VidVal = value;
                Settings.Save("config.ini");
            }
        }

        /// <summary>
        /// Uses the ClickOnce deployment version when there is one. Reading CurrentDeployment
        /// throws when the application is not network-deployed, and the executing assembly's
        /// version is used instead.
        /// </summary>
        private Version getRunningVersion()
        {
            try
            {
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            catch (Exception)
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        
        }

        

        /// <summary>
        /// Each tick runs these steps in order: the connection indicator, combobox filling at state
        /// 3, a service status refresh, Cancel (10), Apply (1), live values for the four panels,
        /// and new log lines.
        /// </summary>
        private void MainLoopTimer_Tick(object sender, EventArgs e)
        {
            if (ConnectionState == 3)
            {
                uxConnectedStatus.Visibility = Visibility.Visible;
                uxDisconnectedStatus.Visibility = Visibility.Collapsed;
            }
            else
            {
                uxConnectedStatus.Visibility = Visibility.Collapsed;
                uxDisconnectedStatus.Visibility = Visibility.Visible;
            }

            // One item per queued name. The item's index comes from ListSensors, or is -1 when the
            // name has no slot, and its value is read from AllSensors at that moment.
            if (UpdatingSensor == 3)
            {
                
                Console.WriteLine("Populating comboboxes");

                logger.Info("Populating comboboxes");

                foreach (string s in CpuSensors)
                {

                    SensorComboItem newItem = new SensorComboItem();
                    newItem.Name = s;
                    newItem.Display = s;

                    if (ListSensors.ContainsKey(s))
                        newItem.Index = ListSensors[s];
                    else
                        newItem.Index = -1;
                    if (newItem.Index >= 0)
                        newItem.Value = AllSensors[newItem.Index];
                    else
                        newItem.Value = 0;

                    uxCpuList.Items.Add(newItem);
                    CpuList.Add(newItem);
                    uxCpuList.DisplayMemberPath = "Display";

                    // The last matching name wins. For a queue of "CPU Package" then "Core
                    // (Tdie)", the second is selected. The saved choice applied below can still
                    // replace this.
                    if (s.Contains("Package"))
                        uxCpuList.SelectedIndex = uxCpuList.Items.Count - 1;

                    if (s.Contains("Cores"))
                        uxCpuList.SelectedIndex = uxCpuList.Items.Count - 1;

                    if (s.Contains("Tdie"))
                        uxCpuList.SelectedIndex = uxCpuList.Items.Count - 1;
                }


                foreach (string s in GpuSensors)
                {

                    SensorComboItem newItem = new SensorComboItem();
                    newItem.Name = s;
                    newItem.Display = s;
                    if (ListSensors.ContainsKey(s))
                        newItem.Index = ListSensors[s];
                    else
                        newItem.Index = -1;

                    if (newItem.Index >= 0)
                        newItem.Value = AllSensors[newItem.Index];
                    else
                        newItem.Value = 0;
                    uxGpuList.Items.Add(newItem);
                    GpuList.Add(newItem);
                    uxGpuList.DisplayMemberPath = "Display";
                }

                foreach (string s in CpuFans)
                {
                    SensorComboItem newItem = new SensorComboItem();
                    newItem.Name = s;
                    newItem.Display = s;
                    if (ListSensors.ContainsKey(s))
                        newItem.Index = ListSensors[s];
                    else
                        newItem.Index = -1;

                    if (newItem.Index >= 0)
                        newItem.Value = AllSensors[newItem.Index];
                    else
                        newItem.Value = 0;

                    uxCpuFanList.Items.Add(newItem);
                    CpuFanList.Add(newItem);
                    uxCpuFanList.DisplayMemberPath = "Display";
                    // The first fan is selected when nothing is selected. Any later name
                    // containing "CPU" then takes over, and the last such name wins.
                    if (uxCpuFanList.SelectedItem==null)
                        uxCpuFanList.SelectedIndex = uxCpuFanList.Items.Count - 1;

                    if (s.Contains("CPU"))
                        uxCpuFanList.SelectedIndex = uxCpuFanList.Items.Count - 1;
                }

                foreach (string s in GpuFans)
                {
                    SensorComboItem newItem = new SensorComboItem();
                    newItem.Name = s;
                    newItem.Display = s;
                    if (ListSensors.ContainsKey(s))
                        newItem.Index = ListSensors[s];
                    else
                        newItem.Index = -1;
                    if (newItem.Index >= 0)
                        newItem.Value = AllSensors[newItem.Index];
                    else
                        newItem.Value = 0;

                    uxGpuFanList.Items.Add(newItem);
                    GpuFanList.Add(newItem);
                    uxGpuFanList.DisplayMemberPath = "Display";
                    // Every name without "Hot Spot" is selected in turn, so the last one of them
                    // stays selected.
                    if (!s.Contains("Hot Spot"))
                        uxGpuFanList.SelectedIndex = uxGpuFanList.Items.Count - 1;
                }

                Console.WriteLine("Setting comboboxes");

                logger.Info("Setting comboboxes");

                // The backend's saved indices replace the name-based choices. When several items
                // share an index the last one wins, and when none matches the earlier choice
                // stays. Display slots use 201 for CPU and 202 for GPU; any other value falls back
                // to CPU.
                try
                {
                    for (int i = 0; i < uxCpuList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxCpuList.Items[i]).Index == SelectedSensors[0])
                            uxCpuList.SelectedIndex = i;
                    }

                    for (int i = 0; i < uxGpuList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxGpuList.Items[i]).Index == SelectedSensors[1])
                            uxGpuList.SelectedIndex = i;
                    }

                    for (int i = 0; i < uxCpuFanList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxCpuFanList.Items[i]).Index == SelectedSensors[2])
                            uxCpuFanList.SelectedIndex = i;
                    }

                    for (int i = 0; i < uxGpuFanList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxGpuFanList.Items[i]).Index == SelectedSensors[3])
                            uxGpuFanList.SelectedIndex = i;
                    }
                    if (SelectedSensors[4] == 201)
                        uxDisplayCPU.IsChecked = true;
                    else if (SelectedSensors[4] == 202)
                        uxDisplayGPU.IsChecked = true;
                    else
                    {
                        logger.Error("Selected display not found, defaulting to CPU");
                        uxDisplayCPU.IsChecked = true;
                    }
                    if (SelectedSensors[5] == 201)
                        uxDisplayCPUFan.IsChecked = true;
                    else if (SelectedSensors[5] == 202)
                        uxDisplayGPUFan.IsChecked = true;
                    else
                    {
                        logger.Error("Selected display not found, defaulting to CPU fan");
                        uxDisplayCPUFan.IsChecked = true;
                    }

                }
                catch (Exception ex)
                {
                    logger.Exception(ex);
                }
                UpdatingSensor = 0;
            }

            // Post-decrement: the comparison uses the old value, as traced in the field's comment.
            if (service_refresh_timer-- < 1)
            {
                backendservice.Refresh();
                service_refresh_timer = 20;
            }

            // While a task is running the notice keeps the task's own messages.
            if (!busy)
            { 
                uxNotice.Content = "Backend: " + backendservice.Status.ToString();
            }
            // Cancel only restores the last sent or received choices in the UI. Nothing is sent to
            // the backend.
            if (IsApplyingSensors == 10)
            {
                try
                {
                    for (int i = 0; i < SelectedSensors.Count; i++)
                    {
                        SelectedSensors[i] = DefaultSelectedSensors[i];
                    }

                }
                catch (Exception ex)
                {
                    logger.Exception(ex);
                    logger.Error("Error applying defaults");
                }

                try
                {
                    for (int i = 0; i < uxCpuList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxCpuList.Items[i]).Index == SelectedSensors[0])
                            uxCpuList.SelectedIndex = i;
                    }

                    for (int i = 0; i < uxGpuList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxGpuList.Items[i]).Index == SelectedSensors[1])
                            uxGpuList.SelectedIndex = i;
                    }

                    for (int i = 0; i < uxCpuFanList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxCpuFanList.Items[i]).Index == SelectedSensors[2])
                            uxCpuFanList.SelectedIndex = i;
                    }

                    for (int i = 0; i < uxGpuFanList.Items.Count; i++)
                    {
                        if (((SensorComboItem)uxGpuFanList.Items[i]).Index == SelectedSensors[3])
                            uxGpuFanList.SelectedIndex = i;
                    }
                    if (SelectedSensors[4] == 201)
                        uxDisplayCPU.IsChecked = true;
                    else if (SelectedSensors[4] == 202)
                        uxDisplayGPU.IsChecked = true;
                    else
                    {
                        logger.Error("Selected display not found, defaulting to CPU");
                        uxDisplayCPU.IsChecked = true;
                    }
                    if (SelectedSensors[5] == 201)
                        uxDisplayCPUFan.IsChecked = true;
                    else if (SelectedSensors[5] == 202)
                        uxDisplayGPUFan.IsChecked = true;
                    else
                    {
                        logger.Error("Selected display not found, defaulting to CPU fan");
                        uxDisplayCPUFan.IsChecked = true;
                    }

                }
                catch (Exception ex)
                {
                    logger.Exception(ex);
                }
                IsApplyingSensors = 0;
            }

                // Items with index -1 are stored as 0. Slot 4 is set to 201 and then to 202 if the
                // GPU box is checked, and slot 5 works the same way for the fans. Setting state 2
                // hands the values to the pipe thread.
                if (IsApplyingSensors == 1)
            {
                SensorComboItem cpuitem = uxCpuList.SelectedItem as SensorComboItem;

                if (cpuitem != null)
                {
                    SelectedSensors[0] = cpuitem.Index > -1 ? cpuitem.Index : 0 ;
                }
                if (uxDisplayCPU.IsChecked == true)
                    SelectedSensors[4] = 201;

                SensorComboItem gpuitem = uxGpuList.SelectedItem as SensorComboItem;

                if (gpuitem != null)
                {
                    SelectedSensors[1] = gpuitem.Index > -1 ?  gpuitem.Index : 0 ;
                }
                if (uxDisplayGPU.IsChecked == true)
                    SelectedSensors[4] = 202;


                SensorComboItem cpufanitem = uxCpuFanList.SelectedItem as SensorComboItem;

                if (cpufanitem != null)
                {
                    SelectedSensors[2] = cpufanitem.Index > -1 ? cpufanitem.Index : 0;
                }
                if (uxDisplayCPUFan.IsChecked == true)
                    SelectedSensors[5] = 201;

                SensorComboItem gpufanitem = uxGpuFanList.SelectedItem as SensorComboItem;

                if (gpufanitem != null)
                {
                    SelectedSensors[3] = gpufanitem.Index >-1? gpufanitem.Index :0;
                }
                if (uxDisplayGPUFan.IsChecked == true)
                    SelectedSensors[5] = 202;

                IsApplyingSensors = 2;
            }




            // Shows the live value of the selected sensor from AllSensors. An item with index -1
            // shows only the unit, and no selection shows an empty field.
            SensorComboItem cpuitemdata = uxCpuList.SelectedItem as SensorComboItem;

            if (cpuitemdata != null)
            {
                if (cpuitemdata.Index > -1)
                    uxCpuTemp.Text = AllSensors[cpuitemdata.Index].ToString() + " °C";
                else
                    uxCpuTemp.Text = "°C";

            }
            else
                uxCpuTemp.Text = "";

            SensorComboItem gpuitemdata = uxGpuList.SelectedItem as SensorComboItem;

            if (gpuitemdata != null)
            {
                if (gpuitemdata.Index > -1)
                    uxGpuTemp.Text = AllSensors[gpuitemdata.Index].ToString() + " °C";
                else
                    uxGpuTemp.Text = "°C";

            }
            else
                uxGpuTemp.Text = "";


            SensorComboItem cpufanitemdata = uxCpuFanList.SelectedItem as SensorComboItem;

            if (cpufanitemdata != null)
            {
                if (cpufanitemdata.Index > -1)
                    uxCpuFan.Text = AllSensors[cpufanitemdata.Index].ToString() + " RPM";
                else
                    uxCpuFan.Text = "RPM";

            }
            else
                uxCpuFan.Text = "";


            SensorComboItem gpufanitemdata = uxGpuFanList.SelectedItem as SensorComboItem;

            if (gpufanitemdata != null)
            {
                if (gpufanitemdata.Index > -1)
                    uxGpuFan.Text = AllSensors[gpufanitemdata.Index].ToString() + " RPM";
                else
                    uxGpuFan.Text = "RPM";

            }
            else
                uxGpuFan.Text = "";

            // updating log
            logger.Flush();
            // The first call takes the latest 10 entries. Later calls take only entries after
            // lognode, and each result's node becomes the new lognode.
            Tuple<List<LogItem>, LinkedListNode<LogItem>> newLogItems;
            if (lognode == null) // first item
            {
                newLogItems = logger.Get(10);
            }
            else
            {
                newLogItems = logger.GetUpdates(lognode);
            }
            lognode = newLogItems.Item2;
            if (newLogItems.Item1.Count > 0)
            {
                foreach (LogItem item in newLogItems.Item1)
                {
                    WriteLog(item.Time.ToString("HH:mm:ss:ffff"), Brushes.DimGray);
                    if (!string.IsNullOrWhiteSpace(item.Source))
                    {
                        string sourceString = "  [" + item.Source + "]";
                        WriteLog(sourceString.PadRight(11, ' '), Brushes.Blue);
                    }
                    WriteLog(item.Value + Environment.NewLine, Brushes.Black);
                }
            }


            if (FillTestPassed >= 0)
                uxNotice.Content = FillTestPassed.ToString() + "/" + FillTestTotal.ToString() + " passed.";
        }

        // logging helpers //
        void Log(string text)
        {
            Log(text, DateTime.Now);
        }
        void Log(string text, DateTime dt)
        {
        }
        void WriteLog(string text, Brush b)
        {
        }
        // async - completes when the task is finished
        async void uxRun_Click(object sender, RoutedEventArgs e)
        {
            // Checked and set on the UI thread, so a second click while the task runs returns at
            // once.
            if (busy) return;

            busy = true;
            logger.Info("Clicked 'Run'");
            
            try
            { 

            uxNotice.Content = "Connecting...";
            // The Progress object is created on the UI thread, so its callback runs there and may
            // touch uxProgress.
            var progress = new Progress<int>(progressPercent =>
            {
                // *** Perform a UI update on the UI Thread
                uxProgress.Value = progressPercent;
            });
            // Connect runs on a thread-pool thread. "Connected." is shown only for NoErrors; on
            // failure "Connecting..." stays until the timer shows the backend status again.
            if ( await Task.Run(()=>Connect(progress)) == Belvitec.Library.RetCode.NoErrors)
            {
                uxNotice.Content = "Connected.";
            }
            }
            catch (Exception ex)
            {
                logger.Critical("Unrecoverable error encountered.");
                logger.Exception(ex);
                uxNotice.Content = Belvitec.Library.RetCode.RuntimeError.ToString();
            }

            // Reached after both success and a caught exception, so the window never stays stuck
            // in the busy state.
            busy = false;

        }

        private  void Write(USBDevice dev, byte[] data)
        {
            // When scrambled, the first three bytes of the report are sent unchanged and the rest
            // are transformed by Scrambler.
            if (IsEncrypted)
            {
                dev.Write(Scrambler(_initval, data).ToArray());
            }
            else
            dev.Write(data);
        }

        // this code runs on the background task (thread), doesnt block UI thread
        private Belvitec.Library.RetCode Connect(IProgress<int> progress)
        {


            logger.Info("Connecting to device...");

            cts = new CancellationTokenSource();
            USBDevice dev;
            // Up to 10 attempts with the configured IDs and no pause between them. On success the
            // device is stored in ConnectedDevice, which ApRomUpdate reuses.
            int i = 10;
            while(i-->0)
            {
                dev = MultiVidPidOpen();
                // A zero handle means the device could not be opened.
                if (dev.Handle != IntPtr.Zero)
                {
                    logger.Info(dev.GetProductString());

                    logger.Info("Device found!");

                    ConnectedDevice = dev;
                    return Belvitec.Library.RetCode.NoErrors;

                }
                else
                    logger.Info("Device not found, retrying...");

            }

            return Belvitec.Library.RetCode.HidDeviceNotFound;
        }

        /// <summary>
        /// Tries two fixed vendor and product pairs in turn. ToString on these int constants logs
        /// them as decimal numbers. When neither opens it returns a default USBDevice, and the
        /// caller tests its Handle.
        /// </summary>
        private USBDevice FanMultiVidPidOpen()
        {
            USBDevice dev;
            logger.Info("Try opening set1: " + 0x416.ToString() + "/" + 0x1100.ToString());

            dev = new USBDevice(0x416, 0x1100);
            if (dev.Handle != IntPtr.Zero)
            {
                return dev;
            }
            Thread.Sleep(100);

            logger.Info("Try opening set1: " + 0x416.ToString() + "/" + 0x1102.ToString());

            dev = new USBDevice(0x416, 0x1102);
            if (dev.Handle != IntPtr.Zero)
            {
                return dev;
            }
            Thread.Sleep(10);

            return new USBDevice();
        }
        /// <summary>
        /// The configured IDs are cast to ushort, which keeps only the low 16 bits; for example,
        /// 0x12345 becomes 0x2345.
        /// </summary>
        private USBDevice MultiVidPidOpen()
        {
            logger.Info("Try opening set1: " + VidVal.ToString() + "/" + PidVal.ToString());

            USBDevice dev;
            dev = new USBDevice((ushort)VidVal, (ushort)PidVal);


            if (dev.Handle != IntPtr.Zero)
            {
                return dev;
            }
            return new  USBDevice();
        }

        /// <summary>
        /// Writes the loaded firmware to patch.dat so the constructor loads it on the next start. A
        /// null or empty buffer is refused with a log entry.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {

            logger.Info("Clicked 'Save'");
            if (_file == null)
            {
                logger.Error("Error, no file loaded.");
                return;
            }
            if (_file.Length == 0)
            {
                logger.Error("Error, no file loaded.");
                return;
            }
            try
            {
                File.WriteAllBytes("patch.dat", _file);
                logger.Info("Saved default patch file.");
                uxNotice.Content = "Saved!";
            }
            catch
            {
                logger.Error("Saving file error.");
            }


        }

        async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            busy = true;
            // Saved so the scramble setting can be restored after the update, whether it succeeds
            // or fails.
            bool wasEncrypted = IsEncrypted;
            logger.Info("Clicked 'Update', updating begun...");
            uxNotice.Content = "Updating...";

            var progress = new Progress<int>(progressPercent =>
            {
                uxProgress.Value = progressPercent;
            });

            try
            {
                IsEncrypted = false;
                // Runs on a thread-pool thread. The returned code's name is shown as the notice.
                Belvitec.Library.RetCode ret = await Task.Run(() => ApRomUpdate(progress));
                uxNotice.Content = ret.ToString();
            }
            catch (Exception ex)
            {
                logger.Critical("Unrecoverable error encountered.");
                logger.Exception(ex);
                uxNotice.Content = Belvitec.Library.RetCode.RuntimeError.ToString();
            }
            IsEncrypted = wasEncrypted;
            busy = false;

        }


        // this code runs in a background thread, so the UI is still responsive
        private Belvitec.Library.RetCode ApRomUpdate(IProgress<int> progress)
        {
            // Needs a loaded, non-empty _file. The backend service is stopped before the device is
            // used and started again on every exit path after that point.
            try
            {
                if (_file == null)
                {
                    logger.Error("Error, no file loaded.");
                    return Belvitec.Library.RetCode.FileIOError;
                }
                if (_file.Length == 0)
                {
                    logger.Error("Error, no file loaded.");
                    return Belvitec.Library.RetCode.FileIOError;
                }

                try
                {
                    // A file shorter than this offset plus 16 bytes throws here. The catch only
                    // logs a warning and the update goes on.
                    logger.Info("Loaded patch file: " + Encoding.ASCII.GetString(_file, 0x2F018, 16));
                }
                catch
                {
                    logger.Warn("Loaded patch file version not readable, proceeding anyway.");
                }

                HidApi.hid_init();

                USBDevice Dev;

                byte[] contbuffH = new byte[65];
                byte[] contbuffL = new byte[64];

                // Stops the backend service and waits one second before the device is opened. If
                // Stop throws, only the message is logged.
                try
                {
                    backendservice.Stop();
                    logger.Info("Stopping service...");
                    Thread.Sleep(1000);


                }
                catch (Exception ex)
                {
                    logger.Info(ex.Message);
                }

                // Reuses the device opened by Run. Otherwise it tries the fixed pairs once, then
                // the configured IDs up to 4 times; the fourth attempt is tested only by the null
                // and handle check that follows.
                if (ConnectedDevice != null && ConnectedDevice.Handle != IntPtr.Zero)
                {
                    logger.Info("Connected device found!");
                    Dev = ConnectedDevice;
                }
                else
                {
                    logger.Info("Connecting to AP device...");
                    int ctr = 4;
                    Dev = FanMultiVidPidOpen();
                    while(ctr-->0)
                    { 
                        if (Dev.Handle != IntPtr.Zero)
                        {
                            logger.Info("Device found!");
                            break;
                        }
                        logger.Info("Device not found, retrying...");
                        Dev = MultiVidPidOpen();
                    }
                }

                if (Dev == null || Dev.Handle == IntPtr.Zero)
                {
                    logger.Critical("No valid device found, terminated.");
                    backendservice.Start();
                    return Belvitec.Library.RetCode.DeviceNotFound;
                }

                // Reset here so a second update starts again from byte 0 with a zero checksum.
                _fileidx = 0;
                _chcksum = 0;
                logger.Critical("Downloading file started.");
                while (_fileidx < _file.Length)
                {
                    if (progress != null)
                    {
                        // Integer percentage; for example, 96 bytes of a 4800-byte file gives 2.
                        progress.Report((_fileidx * 100) / (_file.Length));
                    }
                    // Each call sends one 48-byte chunk and waits for its reply. Any result other
                    // than NoErrors ends the update and restarts the service.
                    if (ContinueAPUpdate(Dev) != Belvitec.Library.RetCode.NoErrors)
                    {
                        logger.Critical("Communication error!.");
                        logger.Critical("Firmware update failed.");
                        HidApi.hid_exit();
                        backendservice.Start();
                        return Belvitec.Library.RetCode.RuntimeError;
                    }
                }


                // end of write, send out checksum //

                int size = _fileidx;

                // The bitwise complement of the running sum is sent little-endian in bytes 5 to 8.
                _chcksum= ~_chcksum;
                contbuffH[0] = 1;
                contbuffH[1] = 0x88;
                contbuffH[2] = 0xe2;
                contbuffH[3] = (byte)(size & 0xFF);
                contbuffH[4] = (byte)((size) >> 8);
                contbuffH[5] = (byte)(_chcksum & 0xFF);
                contbuffH[6] = (byte)((_chcksum >> 8) & 0xFF);
                contbuffH[7] = (byte)((_chcksum >> 16) & 0xFF);
                contbuffH[8] = (byte)((_chcksum >> 24) & 0xFF);
                Write(Dev, contbuffH);
                // Success requires 0xe2 then 0x00 at bytes 1 and 2 of the reply. Both branches
                // then close HID, wait, and restart the service.
                contbuffL = Dev.Read(65);
                if (contbuffL[1] == 0xe2 && contbuffL[2] == 0x00)
                {
                    logger.Info("FW Update completed sucessfully.");
                    HidApi.hid_exit();

                    Thread.Sleep(1000);
                    backendservice.Start();
                    // No timeout, so this thread waits as long as the service takes to reach
                    // Running.
                    backendservice.WaitForStatus(ServiceControllerStatus.Running);
                    logger.Info("Restarting service...");
                    return Belvitec.Library.RetCode.NoErrors;
                }
                else
                {
                    logger.Error("Received " + Belvitec.Library.Helper.PrintBytes(contbuffL));
                    logger.Critical("Firmware update failed.");
                    HidApi.hid_exit();
                    Thread.Sleep(1000);
                    backendservice.Start();
                    backendservice.WaitForStatus(ServiceControllerStatus.Running);

                    logger.Info("Restarting service...");

                    return Belvitec.Library.RetCode.RuntimeError;
                }
            }
                


            catch (Exception ex)
            {
                // _fileidx shows how far the stream had got when the exception was thrown.
                logger.Critical("Critical error at idx: " + _fileidx.ToString());

                logger.Exception(ex);
                logger.Critical("Firmware update failed.");
                    HidApi.hid_exit();
                    try { backendservice.Start(); } catch (Exception startex) { logger.Info(startex.Message); }
                    return Belvitec.Library.RetCode.RuntimeError;
            }

           }

        /// <summary>
        /// Sends the next 48 file bytes as one 65-byte report and checks the reply. It advances
        /// _fileidx and _chcksum, which ApRomUpdate reads for the final packet.
        /// </summary>
        public Belvitec.Library.RetCode ContinueAPUpdate(USBDevice dev)
        {
                byte[] buffH = new byte[65];
                byte[] buffL = new byte[64];
                buffH[0] = 1;
                buffH[1] = 0xbe;
                buffH[2] = 0xe1;
                // Byte 3 is 0 for the first chunk and 1 for later chunks. It becomes 2 once any
                // padding is added. For example, with a 50-byte file the second chunk carries 2
                // data bytes, 46 padding bytes and flag 2, and _fileidx ends at 96.
                buffH[3] = 0;
                if (_fileidx > 0)
                    buffH[3] = 1;

                for (int i = 4; i < 52; i++)
                {
                    if (_fileidx < _file.Length)
                    {
                        buffH[i] = _file[_fileidx++];
                    }
                    else
                    {
                        _fileidx++;
                        buffH[3] = 2;
                        buffH[i] = 0x1A; // end of file marker
                    }
                    // The checksum adds each byte placed in bytes 4 to 51, padding included.
                    _chcksum += buffH[i];
                }

                Write(dev, buffH);



                buffH[0] = 1;
                buffH[1] = 0x88;
                buffH[2] = 0xe4;
                buffH[3] = 0;
                buffH[4] = 0;
                buffH[5] = (byte)(_chcksum & 0xFF);
                buffH[6] = (byte)((_chcksum >> 8) & 0xFF);
                buffH[7] = (byte)((_chcksum >> 16) & 0xFF);
                buffH[8] = (byte)((_chcksum >> 24) & 0xFF);
                // Up to 65 bytes are read. The ack pair 0xe1, 0x00 is accepted at offset 0 or at
                // offset 1.
                buffL = dev.Read(65);

                if (buffL.Length == 0)
                {
                    logger.Error("Did not receive a response.");

                    return Belvitec.Library.RetCode.RuntimeError;
                }
                if (buffL.Length < 2)
                {
                    logger.Error("Malformed response.");
                    return Belvitec.Library.RetCode.RuntimeError;
                }


                if (buffL[0] == 0xe1 && buffL[1] == 0x00)
                {

                return Belvitec.Library.RetCode.NoErrors;
                }
                if (buffL[1] == 0xe1 && buffL[2] == 0x00)
                {

                    return Belvitec.Library.RetCode.NoErrors;
                }

                logger.Error("Received " + Belvitec.Library.Helper.PrintBytes(buffL));
                return Belvitec.Library.RetCode.RuntimeError;
         

        }

        /// <summary>
        /// Replaces the buffer in memory only. It is written to patch.dat only when Save is
        /// clicked.
        /// </summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("Clicked 'Open'");

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // set options for file dialogue //
            dlg.DefaultExt = ".bin"; // Default file extension
            dlg.Filter = "Firmware Files (*.bin)|*.bin"; // Filter files by extension

            // Show open file dialog box
            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // Open document
                logger.Info("Filename " + dlg.FileName + " loaded.");
                _file = File.ReadAllBytes(dlg.FileName);
                uxNotice.Content = "Ready!";
            }

        }

        /// <summary>
        /// Starts the service only when its cached status is Stopped or StopPending, then waits for
        /// Running with no timeout.
        /// </summary>
        private void StartService_Click(object sender, RoutedEventArgs e)
        { 
            logger.Info("Starting service...");
            if (backendservice.Status.Equals(ServiceControllerStatus.Stopped) || backendservice.Status.Equals(ServiceControllerStatus.StopPending))
            {
                backendservice.Start();
                backendservice.WaitForStatus(ServiceControllerStatus.Running);

                logger.Info("Service is now running!");
            }
            else
                logger.Info("Service is already started!");
        }

        /// <summary>
        /// The pipe thread picks this up on its next pass, after its current Read returns.
        /// </summary>
        private void RequestReport_Click(object sender, RoutedEventArgs e)
        {
            _requestingReport = true;

        }

        /// <summary>
        /// Copies the first three bytes and transforms each later byte bit by bit, from the top bit
        /// down, using an 8-bit register seeded with init.
        /// </summary>
        List<byte> Scrambler(byte init, byte[] src)
        {

            byte scrambler = init;
            byte bits, bitIndex, byteIndex;

            List<byte> out_data = new List<byte> ();
                out_data.Add(src[0]); 
            out_data.Add(src[1]);
            out_data.Add(src[2]);

            for (byteIndex = 3; byteIndex < src.Length; byteIndex++)
            {

                out_data.Add(0);
                /* transpose from 7 to 0 */

                for (bitIndex = 0; bitIndex < 8; bitIndex++)
                {
                    // Adding three 0x80 terms and cutting the sum to a byte leaves bit 7 as the
                    // XOR of register bit 7, register bit 4 and the input bit; for example, 0x80 +
                    // 0x80 = 0x100, which becomes 0x00.
                    bits = (byte)((scrambler & 0x80) + ((scrambler << 3) & 0x80) + ((src[byteIndex] << bitIndex) & 0x80));
                    // The result bit is shifted back to the position it came from, so eight passes
                    // rebuild a full output byte.
                    out_data[byteIndex] += (byte)(bits >> bitIndex);
                    // The register shifts left and adds bits >> 6, which is 2 when the output bit
                    // was 1 and 0 otherwise.
                    scrambler = (byte)((scrambler << 1) + (bits >> 6));
                }
            }
            return out_data;
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            // The pipe thread sees this flag only at its loop checks. HID is closed and the log
            // file flushed before the window goes away.
            IsClosing = true;
            HidApi.hid_exit();
            logger.Info("Shutting down...");
            logger.Flush();
            logger.CloseFile();

        }

        private void uxPid_TextChanged(object sender, TextChangedEventArgs e)
        {
            int val = 0;
            // Parsed as hex, so "1a2B" gives 6699. Anything that fails to parse, including an
            // empty box, is undone.
            if (Int32.TryParse(uxPid.Text, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val))
            {
                PidVal = val;
            }

            else
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued on the dispatcher, so the undo runs after the current text change has
                    // finished.
                    uxPid.Undo();
                }));

        }

        private void uxVid_TextChanged(object sender, TextChangedEventArgs e)
        {
            int val = 0;
            if (Int32.TryParse(uxVid.Text, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val))
            {
                VidVal = val;
            }

            else
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    uxVid.Undo();
                }));

        }

        private void uxNumInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            int val = 0;
            if (Int32.TryParse((sender as TextBox).Text, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
            {
                VidVal = val;
            }

            else
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    (sender as TextBox).Undo();
                }));

        }

        private async void Button3_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Asks the pipe thread for a new sensor list and a version reply on its next pass.
            UpdatingSensor = 1;
            IsToggleRefresh = true;

            if (UpdatingSensor == 1)
            {
                // Empties the comboboxes, queues and name map so the list sent back by the backend
                // is built from scratch.
                uxCpuList.Items.Clear();
                uxGpuList.Items.Clear();

                uxCpuFanList.Items.Clear();
                uxGpuFanList.Items.Clear();

                CpuSensors = new ConcurrentQueue<string>();
                GpuSensors = new ConcurrentQueue<string>();
                CpuFans = new ConcurrentQueue<string>();
                GpuFans = new ConcurrentQueue<string>();

                ListSensors = new Dictionary<string, int>();

                

            }
        }

        /// <summary>
        /// These handlers keep each pair of checkboxes exclusive. Checking one unchecks the other,
        /// and unchecking one checks the other, so exactly one of each pair stays checked.
        /// </summary>
        private void uxDisplayCPU_Checked(object sender, RoutedEventArgs e)
        {
            uxDisplayGPU.IsChecked = false;
        }

        private void uxDisplayGPU_Checked(object sender, RoutedEventArgs e)
        {
            uxDisplayCPU.IsChecked = false;
        }

        private void uxDisplayGPU_Unchecked(object sender, RoutedEventArgs e)
        {
            uxDisplayCPU.IsChecked = true;
        }

        private void uxDisplayCPU_Unchecked(object sender, RoutedEventArgs e)
        {
               uxDisplayGPU.IsChecked = true;
        }

        /// <summary>
        /// Same rule as the temperature pair, applied to the CPU and GPU fan checkboxes.
        /// </summary>
        private void uxDisplayCPUFan_Unchecked(object sender, RoutedEventArgs e)
        {
            uxDisplayGPUFan.IsChecked = true;

        }

        private void uxDisplayCPUFan_Checked(object sender, RoutedEventArgs e)
        {
            uxDisplayGPUFan.IsChecked = false;

        }

        private void uxDisplayGPUFan_Checked(object sender, RoutedEventArgs e)
        {
            uxDisplayCPUFan.IsChecked = false;

        }

        private void uxDisplayGPUFan_Unchecked(object sender, RoutedEventArgs e)
        {
            uxDisplayCPUFan.IsChecked = true;

        }

        private void uxApply_Click(object sender, RoutedEventArgs e)
        {
            // Handled by the next timer tick, which copies the UI choices into SelectedSensors.
            IsApplyingSensors = 1;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Handled by the next timer tick, which puts the last sent choices back into the
            // comboboxes.
            IsApplyingSensors =10;
        }

        private void uxCpuList_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }


        private void uxCpuList_DropDownClosed(object sender, EventArgs e)
        {
            // The closed box shows the plain name, and the open list shows the value text built
            // when it opens.
            uxCpuList.DisplayMemberPath = "Name";
        }

        private void uxCpuList_DropDownOpened(object sender, EventArgs e)
        {
            // Fills each item's Display with its current value, such as "CPU Package: 54°C". Items
            // with index -1 keep the value 0 they were created with.
            uxCpuList.DisplayMemberPath = "Display";
            foreach (var a in CpuList)
            {
                if (a.Index > -1)
                    a.Value = AllSensors[a.Index];
                a.Display = a.Name + ": " + a.Value.ToString() + "°C";
            }
        }

        private void uxGpuList_DropDownClosed(object sender, EventArgs e)
        {
            uxGpuList.DisplayMemberPath = "Name";
        }

        private void uxGpuList_DropDownOpened(object sender, EventArgs e)
        {
            uxGpuList.DisplayMemberPath = "Display";
            foreach (var a in GpuList)
            {
                if (a.Index > -1)
                a.Value = AllSensors[a.Index];
                a.Display = a.Name + ": " + a.Value.ToString() + "°C" ;
            }
        }

        private void uxCpuFanList_DropDownClosed(object sender, EventArgs e)
        {
            uxCpuFanList.DisplayMemberPath = "Name";
        }

        private void uxCpuFanList_DropDownOpened(object sender, EventArgs e)
        {
            // Same refresh as for the temperature lists, shown with an RPM suffix.
            uxCpuFanList.DisplayMemberPath = "Display";
            foreach (var a in CpuFanList)
            {
                if (a.Index > -1)
                    a.Value = AllSensors[a.Index];
                a.Display = a.Name + ": " + a.Value.ToString() + " RPM";
            }
        }

        private void uxGpuFanList_DropDownClosed(object sender, EventArgs e)
        {
            uxGpuFanList.DisplayMemberPath = "Name";
        }

        private void uxGpuFanList_DropDownOpened(object sender, EventArgs e)
        {
            uxGpuFanList.DisplayMemberPath = "Display";
            foreach (var a in GpuFanList)
            {
                if (a.Index > -1)
                a.Value = AllSensors[a.Index];
                a.Display = a.Name + ": " + a.Value.ToString() + " RPM";

            }
        }
    }



}
