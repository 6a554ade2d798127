/*
 * Runs as a Windows service that polls hardware sensors through LibreHardwareMonitor's Computer
 * object and forwards chosen readings to a USB HID device. OnStart builds the sensor tables, in
 * which ListSensors maps each sensor name to a slot in AllSensors. It then connects to the device,
 * compares its firmware version with patch.bin and may stream new firmware, and finally starts the
 * timer and the pipe thread. Each timer tick (OnElapsedTime) refreshes the readings, sends a
 * 65-byte packet whose bytes after the first three are scrambled with a seed the device supplied,
 * and checks that the ack echoes pktidx. RunChat serves a named pipe to a GUI: it answers 128-byte
 * commands and streams log lines plus a snapshot of every slot. USB exchanges from the timer and
 * the pipe reader are serialised on usbsema, and log lines flow through QueueLog into a file queue
 * and a pipe queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using LibreHardwareMonitor.Hardware;
using Library.HID;

namespace Serv.HWMonitor
{
    /// <summary>
    /// Service host whose timer thread, pipe threads and power callbacks all share the fields
    /// below, so USB and pipe access goes through the lock objects declared here.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Holds log lines waiting for the GUI. QueueLog adds to it only while a pipe client is
        /// connected, and RunChat's writer loop drains it in 125-character chunks.
        /// </summary>
        private ConcurrentQueue<string> MessageQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds every log line until FlushLog appends it to the dated file in the Log folder.
        /// </summary>
        private ConcurrentQueue<string> LogQueue = new ConcurrentQueue<string>();

        private System.Timers.Timer timer = new System.Timers.Timer();
        private object _timerLock = new object();
        /// <summary>
        /// Tick work time: set to 2000 ms while no device is connected and 500 ms once one is.
        /// OnElapsedTime sleeps for it before reconnecting, and RunChat's writer loop sleeps for it
        /// between status packets. The timer interval itself stays at 1000 ms.
        /// </summary>
        private int UPDATESPEED = 1000;

        public Computer computer;
        /// <summary>
        /// Latest summary readings written by OnElapsedTime. Values are truncated to a byte or to
        /// 16 bits when packed into a packet.
        /// </summary>
        private double TempCPU, TempGPU, TempRAM, SpeedGPUFan;
        private double MaxCPU, MaxGPU, MaxRAM, SpeedCPUFan;

        private object pipesema = new object();
        private object usbsema = new object();

        /// <summary>
        /// Sequence number written to byte 3 of each sensor packet; the device must echo it in byte
        /// 2 of its ack. As a byte it wraps from 255 to 0.
        /// </summary>
        private byte pktidx;
        /// <summary>
        /// Guards against overlapping ticks. System.Timers.Timer raises Elapsed on pool threads,
        /// and a tick can run several seconds (a 2 s reconnect sleep, a 5 s ResetUsb), so later
        /// ticks return at once while this is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set by OnStop and polled by RunChat's loops. Exceptions raised while the pipe is being
        /// closed then end those loops instead of restarting them.
        /// </summary>
        private bool _stopping;

        /// <summary>
        /// Name lists sent to the GUI in four categories (1 CPU temperatures, 2 GPU temperatures, 3
        /// CpuFans, 4 GpuFans). CpuFans also receives every control sensor found on sub-hardware.
        /// </summary>
        private List<string> CpuSensors = new List<string>();
        private List<string> GpuSensors = new List<string>();
        private List<string> CpuFans = new List<string>();
        private List<string> GpuFans = new List<string>();

        /// <summary>
        /// Slot table of the latest integer value of each registered sensor, indexed through
        /// ListSensors. OnStart numbers slots from 1, so slot 0 stays 0 and serves as the "no
        /// sensor" value.
        /// </summary>
        private List<int> AllSensors = new List<int>();
        /// <summary>
        /// Maps a sensor name to its slot. A repeated name is re-pointed to the newest slot by the
        /// indexer assignment, so updates by that name land only in the last slot registered for
        /// it.
        /// </summary>
        private Dictionary<string, int> ListSensors = new Dictionary<string, int>();
        /// <summary>
        /// Selection bytes. Indexes 0 to 3 are slots for the two temperature candidates and the two
        /// fan candidates. Index 4 picks the temperature source (201 uses [0], 202 uses [1]) and
        /// index 5 picks the fan source (201 uses [2], 202 uses [3]). Any other value sends 0xFF.
        /// The whole list is persisted as raw bytes in ServiceInit.cfg.
        /// </summary>
        private List<byte> SelectedSensors = new List<byte> (new byte[]{
            0,0,0,0,0,0,0,0});

        /// <summary>
        /// Null while no device is open. ConnectUSB sets it, and it is disposed and cleared after
        /// USB exceptions and on resume from suspend, so the next tick reconnects.
        /// </summary>
        private USBDevice ConnectedDevice;

        /// <summary>
        /// Scrambler seed obtained by GetEncryptSeed. It keeps its previous value when a seed reply
        /// cannot be parsed.
        /// </summary>
        private byte _initval = 0;

        /// <summary>
        /// Single-instance server created in RunChat and closed and disposed by OnStop to unblock
        /// its waits and reads.
        /// </summary>
        private NamedPipeServerStream pipeServer;

        private int freqlimiter = 0;

        /// <summary>
        /// True once the selection came from ServiceInit.cfg or from the GUI. OnStart then leaves
        /// SelectedSensors untouched instead of choosing defaults.
        /// </summary>
        private bool SelectedSensorsFlag; 

        /// <summary>
        /// Held while FlushLog appends to an existing log file.
        /// </summary>
        private object filesema = new object();
        /// <summary>
        /// Firmware streaming state shared by ApRomUpdate and ContinueAPUpdate: the read position
        /// in patchdata (advanced past the end by padding) and a running byte sum.
        /// </summary>
        private int _fileidx;
        private int _chcksum;
        /// <summary>
        /// Contents of patch.bin loaded by ReadBin, or null when the file could not be read.
        /// </summary>
        private byte[] patchdata;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Initialises the HID library and sets CanHandlePowerEvent so that OnPowerEvent receives
        /// suspend and resume notifications. It also makes sure the Log folder exists and is
        /// hidden.
        /// </summary>
        public Service1()
        {
            InitializeComponent();

            HidApi.hid_init();

            CanHandlePowerEvent = true;

            string b = AppDomain.CurrentDomain.BaseDirectory + "\\Log";
            if ((!System.IO.Directory.Exists(b)))
            {
                System.IO.Directory.CreateDirectory(b);
                // CreateDirectory returns the DirectoryInfo of an existing folder without error,
                // so this second call is used to set the Hidden attribute on the folder just made.
                System.IO.Directory.CreateDirectory(b).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
            else
            {
                System.IO.DirectoryInfo di = new DirectoryInfo(b);
                di.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }
        }

        /// <summary>
        /// Timer handler that does the periodic work. It refreshes every registered slot and the
        /// summary fields from LibreHardwareMonitor, then either tries to connect the USB device or
        /// sends one sensor packet and checks its ack. A failure while reading hardware rebuilds
        /// the Computer object. Logs are flushed at the start and end of each tick.
        /// </summary>
        private void OnElapsedTime(object sender, ElapsedEventArgs e)
        {
            WriteLog("Loop prechecking... " + _busy.ToString());

            if (_busy) { return; }

            _busy = true;

            // Writes out lines queued by the pipe threads since the previous tick.
            FlushLog();
            try
            {
                WriteLog("Loop execing...");

                if (computer != null)
                {
                    try
                    {
                        // Per-tick scratch values. SpeedBoardFan is declared outside the hardware
                        // loop, so a value found on one hardware item's sub-hardware carries over
                        // to later items.
                        float SpeedBoardFan = 0;
                        float TempCPUFallback = 0;
                        bool mainFound = false;

                        foreach (IHardware hw in computer.Hardware)
                        {
                            try
                            {
                                // Update must run before the sensors are read; otherwise their
                                // values are those of the previous refresh.
                                hw.Update();
                                foreach (IHardware subhw in hw.SubHardware)
                                {
                                    subhw.Update();

                                    // Sub-hardware controls and "CPU"-named temperatures are
                                    // stored here because OnStart registered exactly these, and
                                    // lookups go by name.
                                    foreach (ISensor sensor in subhw.Sensors)
                                    {   
                                       if (sensor.SensorType == SensorType.Control)
                                        {
                                            float v = sensor.Value ?? 0;
                                            if (ListSensors.ContainsKey(sensor.Name))
                                            {
                                                AllSensors[ListSensors[sensor.Name]] = ((int)v);
                                            }
                                            // SpeedBoardFan takes the first positive control
                                            // value, but any control whose name contains "CPU"
                                            // overrides it, even with 0. For example, controls
                                            // reading 0, 40 and then "CPU Fan" 55 leave it at 55.
                                            if ((v) > 0 && SpeedBoardFan == 0)
                                            {
                                                SpeedBoardFan = v;
                                            }
                                            if (sensor.Name.Contains("CPU"))
                                            {
                                                SpeedBoardFan = v;
                                                SpeedCPUFan = v;
                                            }
                                        }
                                        if (sensor.SensorType == SensorType.Temperature)
                                        {
                                            if (sensor.Name.Contains("CPU"))
                                            {
                                                float t = sensor.Value ?? 0;
                                                if (ListSensors.ContainsKey(sensor.Name))
                                                {
                                                    AllSensors[ListSensors[sensor.Name]] = ((int)t);
                                                }
                                            }
                                           
                                        }

                                    }

                                }

                                // Resets the CPU fan summary to the board value after each
                                // hardware item's sub-hardware. A CPU-level control read below can
                                // still override it.
                                SpeedCPUFan = SpeedBoardFan;

                                foreach (ISensor sensor in hw.Sensors)
                                {
                                    try
                                    {
                                        // CPU main

                                        if (sensor.SensorType == SensorType.Temperature)
                                        {
                                            // Store all sensors

                                            float v = sensor.Value ?? 0;
                                            if(ListSensors.ContainsKey(sensor.Name))
                                            {
                                                AllSensors[ListSensors[sensor.Name]] = ((int)v);
                                            }


                                            // Picks the CPU temperature. "Package", "Cores" or
                                            // "Tdie" set TempCPU directly and mark mainFound. Any
                                            // other non-zero reading only updates the fallback.
                                            // Among several matches the last one read wins, and
                                            // MaxCPU follows whichever sensor was taken last.
                                            if (hw.HardwareType == HardwareType.Cpu)
                                            {
                                                if(sensor.Name.Contains("Package"))
                                                {
                                                    TempCPUFallback = v;
                                                    TempCPU = v;
                                                    MaxCPU = sensor.Max ?? 0;
                                                    mainFound = true;
                                                }
                                                else if (sensor.Name.Contains("Cores"))
                                                {
                                                    TempCPUFallback = v;
                                                    TempCPU = v;
                                                    MaxCPU = sensor.Max ?? 0;
                                                    mainFound = true;
                                                }
                                                else if (sensor.Name.Contains("Tdie"))
                                                {
                                                    TempCPUFallback = v;
                                                    TempCPU = v;
                                                    MaxCPU = sensor.Max ?? 0;                                                   
                                                    mainFound = true;
                                                }
                                                else if(v != 0)
                                                {
                                                    TempCPUFallback = v;
                                                    MaxCPU = sensor.Max ?? 0;
                                                }
                                                
                                            }

                                            // GPU
                                            if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAti || hw.HardwareType == HardwareType.GpuIntel)
                                            {
                                                // A GPU "Hot Spot" reading goes into MaxGPU. Every
                                                // other GPU temperature overwrites TempGPU, so the
                                                // last non-hot-spot sensor in the list wins.
                                                if (sensor.Name.Contains("Hot Spot"))
                                                {
                                                    MaxGPU = sensor.Value ?? 0;
                                                    
                                                }
                                                else
                                                {
                                                    TempGPU = sensor.Value ?? 0;
                                                    
                                                }                                              
                                            }

                                            // RAM Disk?
                                            if (hw.HardwareType == HardwareType.Memory)
                                            {
                                                // Takes the last temperature listed under memory
                                                // hardware.
                                                TempRAM = sensor.Value ?? 0;
                                            }
                                        }

                                        if (sensor.SensorType == SensorType.Control)
                                        {
                                            // Store all sensors

                                            float v = sensor.Value ?? 0;
                                            if (ListSensors.ContainsKey(sensor.Name))
                                            {
                                                AllSensors[ListSensors[sensor.Name]] = ((int)v);
                                            }

                                            // Values are truncated to whole numbers. On several
                                            // CPU or GPU controls the last one read wins.
                                            if (hw.HardwareType == HardwareType.Cpu)
                                            {SpeedCPUFan = (int)v;}

                                            if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAti || hw.HardwareType == HardwareType.GpuIntel)
                                            {SpeedGPUFan = (int)v;}
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure on one sensor is logged, and the loop moves on
                                        // to the next sensor of the same hardware.
                                        WriteLog("Update1 Error: "+ex.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in Update or in the sub-hardware scan rebuilds the
                                // Computer object with the same flags as OnStart. The slot table
                                // from OnStart stays in place, and readings keep landing by sensor
                                // name.
                                WriteLog("Update2 Error: " + ex.Message);
                                WriteLog("Update sensors failed");
                                WriteLog("Restarting computer class");
                                try
                                {
                                    computer.Reset();
                                    computer.Close();
                                    computer = new Computer { IsMotherboardEnabled = true, IsCpuEnabled = true, IsMemoryEnabled = true, IsGpuEnabled = true };
                                    computer.Open();
                                    UpdateVisitor updateVisitor = new UpdateVisitor();
                                    computer.Traverse(updateVisitor);
                                    WriteLog("Computer class restarted");
                                }
                                catch
                                {
                                    WriteLog("Restarting object error");
                                }
                            }
                        }

                        // With no Package/Cores/Tdie sensor, the last non-zero CPU temperature
                        // read stands in for TempCPU.
                        if (mainFound == false)
                        {
                            TempCPU = TempCPUFallback;
                        }
                    }
                    catch (Exception)
                    {
                        WriteLog("Update sensors failed");
                        WriteLog("Restarting computer class");
                        try
                        {
                            computer.Reset();
                            computer.Close();
                            computer = new Computer { IsMotherboardEnabled = true, IsCpuEnabled = true, IsMemoryEnabled = true, IsGpuEnabled = true };
                            computer.Open();
                            UpdateVisitor updateVisitor = new UpdateVisitor();
                            computer.Traverse(updateVisitor);
                            WriteLog("Computer class restarted");
                        }
                        catch
                        {
                            WriteLog("Restarting object error");
                        }
                    }



                }
                else { WriteLog("Computer object not found!"); }
            
               

                // Serial port or USB
                lock (usbsema)
                if (ConnectedDevice == null)
                {
                    // The whole device exchange below runs under usbsema, so the pipe thread's
                    // version requests cannot interleave their write and read with this packet and
                    // its ack.
                    WriteLog("Device not connected...");
                    UPDATESPEED = 2000;
                    // This sleep and ConnectUSB's own 2 s delay keep the tick busy; ticks raised
                    // meanwhile return at once on _busy.
                    Thread.Sleep(UPDATESPEED);
                    ConnectUSB();
                }
                else
                {
                    UPDATESPEED = 500;

                    WriteLog(TempCPU.ToString() + " " + MaxCPU.ToString());

                    // Packet layout: bytes 0 to 2 are a fixed header that Scrambler passes through
                    // unchanged, byte 3 is pktidx, byte 4 is a temperature and bytes 5 and 6 are a
                    // fan value, high byte first.
                    byte[] outbuf = new byte[65];
                    outbuf[0] = 0x01;
                    outbuf[1] = 0x85;
                    outbuf[2] = 0xE0;
                    outbuf[3] = pktidx;
                    
                    outbuf[4] = (byte)TempCPU;                 
                    outbuf[5] = (byte)((int)SpeedCPUFan>>8);
                    outbuf[6] = (byte)((int)SpeedCPUFan);

                    

                    // Each branch of this chain assigns byte 4, and the next chain assigns bytes 5
                    // and 6, so the selection decides what is sent. Example: with SelectedSensors
                    // {5, 9, 3, 12, 201, 202}, byte 4 is slot 5 cast to a byte, and a slot 12
                    // value of 1350 (0x546) gives bytes 5 and 6 of 0x05 and 0x46.
                    if (SelectedSensors[4] == 201)
                    {
                        outbuf[4] = (byte)SensorValue(SelectedSensors[0]);
                        // The cast keeps only the low 8 bits, so 300 would be sent as 44.
                        if(SelectedSensors[0] == 0)
                        {
                            // Slot 0 means no sensor is chosen, and the field is sent as 0.
                            outbuf[4] = 0;
                        }
                    }
                    else if (SelectedSensors[4] == 202)
                    {
                        outbuf[4] = (byte)SensorValue(SelectedSensors[1]);
                        if (SelectedSensors[1] == 0)
                        {
                            outbuf[4] = 0;
                        }

                    }
                    else
                    {
                        // Reached when the selector is neither 201 nor 202, including the zero
                        // default that OnStart leaves in place.
                        outbuf[4] = 0xFF;
                    }

                    if (SelectedSensors[5] == 201)
                    {
                        int v = SensorValue(SelectedSensors[2]);
                        outbuf[5] = (byte)(v >> 8);
                        outbuf[6] = (byte)(v);
                        if (SelectedSensors[2] == 0)
                        {
                            outbuf[5] = 0;
                            outbuf[6] = 0;
                        }

                    }
                    else if (SelectedSensors[5] == 202)
                    {
                        int w = SensorValue(SelectedSensors[3]);
                        outbuf[5] = (byte)(w >> 8);
                        outbuf[6] = (byte)(w);
                        if (SelectedSensors[3] == 0)
                        {
                            outbuf[5] = 0;
                            outbuf[6] = 0;
                        }

                    }
                    else
                    {
                        outbuf[5] = 0xFF;
                        outbuf[6] = 0xFF;
                    }

                    // WriteUsb returns 0 on success, 1 when the handle is zero, 2 after a write
                    // exception and 3 when no device object exists.
                    int status = WriteUsb(outbuf);

                    if (status != 0)
                    {
                        // On a failed write no ack is read and pktidx is not advanced.
                        QueueLog("Write error: " + status.ToString());
                    }
                    else
                    {
                    byte[] buf = ReadUsb();
     


                        if (buf != null)
                        {
                            if (buf.Length > 3)
                            {
                                // The ack must carry the packet's index in byte 2. A mismatch, a
                                // reply of 3 bytes or fewer, or no reply triggers ResetUsb, which
                                // also holds this tick for 5 seconds.
                                if (buf[2] != pktidx)
                                {
                                    WriteLog("mismatch, ack received: " + buf[1].ToString() + " " + buf[2].ToString() + " | idx: " + pktidx.ToString());
                                    ResetUsb();
                                }

                            }
                            else
                            {
                                WriteLog("malformed ack");
                                ResetUsb();
                            }
                        }
                        else
                        {
                            WriteLog("no ack");
                            ResetUsb();
                        }

                        // Advances after every successful write, whether or not the ack matched.
                        pktidx++;

                    }

                }
            }
            catch(Exception ex)
            {
                WriteLog("Exec error");
                WriteLog(ex.Message);
                WriteLog(ex.StackTrace);
            }
            finally
            {
                // Runs on every exit path, so _busy is cleared even after an exception and the
                // next tick can run.
                FlushLog();
                _busy = false;
            }
        }


        /// <summary>
        /// Reads a slot for a selection byte. Selection bytes come from the GUI or from
        /// ServiceInit.cfg and may point past the table; for example, 40 with 30 slots returns 0
        /// instead of throwing.
        /// </summary>
        private int SensorValue(byte idx)
        {
            return idx < AllSensors.Count ? AllSensors[idx] : 0;
        }

        /// <summary>
        /// Performs one read of up to 128 bytes from the pipe. When more than 3 bytes arrive and
        /// the first three match the report command, it logs LibreHardwareMonitor's full text
        /// report. Any exception is logged and swallowed.
        /// </summary>
        private void ReadChat(NamedPipeServerStream pipeServer)
        {
            try
            {
                byte[] data = new byte[128];

                int read = pipeServer.Read(data, 0, 128);
                WriteLog("Read: "+read.ToString());

                
                if(read > 3)
                {
                    if (data[0] == 0x03 && data[1] == 0x81 && data[2] == 0xF3)
                    {
                        WriteLog("Generating Report");
                        WriteLog(computer.GetReport());
                    }
                    
                }
            }
            catch(Exception e)
            {
                WriteLog("Reading Error:" + e.Message);
                return;
            }
        }




        /// <summary>
        /// Runs on its own thread for the life of the service. It creates the pipe, waits for one
        /// client and starts a reader thread for that client's commands. The calling thread then
        /// loops, sending queued log lines and a status packet. A write failure disconnects the
        /// client and returns to waiting, and the method exits only when _stopping is seen or an
        /// exception escapes.
        /// </summary>
        private void RunChat()
        {
            // Allow everyone to connect
            PipeSecurity pipeSecurity = new PipeSecurity();
            // WorldSid is the Everyone group, which gets read and write rights on the pipe through
            // this rule.
            var id = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var pipeAccessRule = new PipeAccessRule(id, PipeAccessRights.ReadWrite, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(pipeAccessRule);

            // A maximum of one server instance means a second GUI cannot connect while one is
            // attached. The security object is passed only on Windows NT platforms.
            pipeServer = new NamedPipeServerStream("HWMPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.WriteThrough | PipeOptions.Asynchronous, 2048, 2048, Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);

 
            try
            {
                while (true)
                {
                    if (_stopping) { return; }
                    // Wait for a connection
                    try
                    {
                        QueueLog("Waiting for GUI connection");
                        // Blocks until a client connects. When OnStop closes the pipe this throws,
                        // and the continue below reaches the _stopping check and returns.
                        pipeServer.WaitForConnection();
                        QueueLog("Connected");
                    }
                    catch(Exception e)
                    {
                        QueueLog("Connection Error: " + e.Message);
                        continue;
                    }
                    

                    // A new reader thread is started for each connection. It ends on a read or
                    // reply exception, or when _stopping is set.
                    if (pipeServer.CanRead)
                    {
                        QueueLog("Starting read thread from GUI");
                        new Thread(() => {

                            while (true)
                            {
                                if (_stopping) { return; }
                                try
                                {

                                    byte[] data = new byte[128];

                                    // Blocks until the client writes. Only the first read bytes of
                                    // data are fresh; the logged bytes 0 to 2 may be zeros from
                                    // the new buffer.
                                    int read = pipeServer.Read(data, 0, 128);

                                    QueueLog("Read: " + read.ToString()+" "+data[0].ToString()+"/"+data[1].ToString() + "/" + data[2].ToString());

                                    // Commands are recognised by their first three bytes, and more
                                    // than 3 bytes must have arrived.
                                    if (read > 3)
                                    {
                                        if (data[0] == 0x03 && data[1] == 0x81 && data[2] == 0xF5)
                                        {
                                                QueueLog("FW Update Pass Through");
                                            lock (usbsema)
                                            {

                                                // Sends the same version request used by the F4
                                                // branch and by OnStart. It goes through WriteUsb,
                                                // so its bytes are scrambled like any other packet.
                                                byte[] verbuf = new byte[65];
                                                verbuf[0] = 0x01;
                                                verbuf[1] = 0x81;
                                                verbuf[2] = 0xE4;

                                                WriteUsb(verbuf);

                                                byte[] buf = ReadUsb();
                                                if (buf != null)
                                                {
                                                    byte[] passth = new byte[64];
                                                    System.Buffer.BlockCopy(buf, 2, passth, 0, 60);
                                                }
                                            }


                                        }
                                        
                                        if (data[0] == 0x03 && data[1] == 0x81 && data[2] == 0xF3)
                                        {
                                            QueueLog("Generating Report");
                                            // Builds LibreHardwareMonitor's full text report and
                                            // queues it as a log line, which sends it both to the
                                            // file and to the GUI.
                                            QueueLog(computer.GetReport());
                                        }
           
                                        
                                        if (data[0] == 0x03 && data[1] == 0x81 && data[2] == 0xF4)
                                        {
                                            QueueLog("Requesting Version");
                                            // Takes usbsema and then pipesema. The timer tick only
                                            // takes usbsema and the writer loop only takes
                                            // pipesema, so the order cannot deadlock with them.
                                            lock (usbsema)
                                            {

                                                byte[] verbuf = new byte[65];
                                                verbuf[0] = 0x01;
                                                verbuf[1] = 0x81;
                                                verbuf[2] = 0xE4;

                                                WriteUsb(verbuf);

                                                byte[] buf = ReadUsb();
                                                if (buf != null)
                                                {
                                                    byte[] vbuf = new byte[128];
                                                    vbuf[0] = 0x02;
                                                    vbuf[1] = 0x8B;
                                                    vbuf[2] = 0xF1;

                                                    // Copies 11 version bytes from offset 2 of the
                                                    // device reply into offset 3 of the reply to the
                                                    // GUI. A reply shorter than 13 bytes throws here and
                                                    // ends the reader thread through the outer catch.
                                                    System.Buffer.BlockCopy(buf, 2, vbuf, 3, 11);

                                                    lock (pipesema)
                                                    {
                                                        pipeServer.Write(vbuf, 0, 128);
                                                    }

                                                }
                                            }

                                        }
                                        
                                        if (data[0] == 0x03 && data[1] == 0x21 && data[2] == 0xF2)
                                        {
                                            QueueLog("Applying sensor choices: "+data[3].ToString()+"/" + data[4].ToString() + "/" + data[5].ToString() + "/" + data[6].ToString());

                                            // Command bytes 3 to 8 become selection entries 0 to
                                            // 5. Bytes 6 and 7 of the list are not changed, and
                                            // WriteIni saves the whole list.
                                            SelectedSensors[0] = data[3];
                                            SelectedSensors[1] = data[4];
                                            SelectedSensors[2] = data[5];
                                            SelectedSensors[3] = data[6];

                                            SelectedSensors[4] = data[7];
                                            SelectedSensors[5] = data[8];

                                            SelectedSensorsFlag = true;

                                            QueueLog("Saving choices");
                                            // WriteIni is not guarded, so a failed save ends the
                                            // reader thread through the outer catch.
                                            WriteIni();



                                        }
                                        
                                        
                                        if (data[0] == 0x03 && data[1] == 0x21 && data[2] == 0xF1)
                                        {
                                            // The four name lists go out under one pipesema hold,
                                            // so the writer loop's log chunks cannot interleave
                                            // with them.
                                            QueueLog("Sending sensor names");

                                            lock (pipesema)
                                            {

                                                try
                                                {

                                                    foreach (string sensor in CpuSensors)
                                                    {
                                                        if (!string.IsNullOrEmpty(sensor))
                                                        {
                                                        // Each name message has byte 0 = 0x03, byte 1 = name
                                                        // length (at most 125) plus 128, byte 2 = category,
                                                        // byte 3 = slot, and the ASCII name from byte 4. For
                                                        // example, "CPU Package" has 11 bytes, so byte 1 is
                                                        // 139.
                                                        QueueLog(sensor+": #"+ListSensors[sensor].ToString()); 

                                                            byte[] sbytes = System.Text.Encoding.ASCII.GetBytes(sensor);
                                                            byte[] opbytes = new byte[128];
                                                            opbytes[0] = 0x03;
                                                            opbytes[1] = (byte)((Math.Min(125, sbytes.Length)) + 128);
                                                            opbytes[2] = 0x01;
                                                            if (ListSensors.ContainsKey(sensor))
                                                            {
                                                                // The slot is cast to a byte, so slots above 255
                                                                // would wrap.
                                                                opbytes[3] = (byte)ListSensors[sensor];
                                                            }
                                                            

                                                            System.Buffer.BlockCopy(sbytes, 0, opbytes, 4, Math.Min(125, sbytes.Length));

                                                        pipeServer.Write(opbytes, 0, 128);
                                                        }
                                                    }
                                                    foreach (string sensor in GpuSensors)
                                                    {
                                                        if (!string.IsNullOrEmpty(sensor))
                                                        {
                                                            QueueLog(sensor + ": #" + ListSensors[sensor].ToString());
                                                            byte[] sbytes = System.Text.Encoding.ASCII.GetBytes(sensor);
                                                            byte[] opbytes = new byte[128];
                                                            opbytes[0] = 0x03;
                                                            opbytes[1] = (byte)((Math.Min(125, sbytes.Length)) + 128);
                                                            opbytes[2] = 0x02;
                                                            if (ListSensors.ContainsKey(sensor))
                                                            {
                                                                opbytes[3] = (byte)ListSensors[sensor];
                                                            }

                                                            System.Buffer.BlockCopy(sbytes, 0, opbytes, 4, Math.Min(125, sbytes.Length));

                                                            pipeServer.Write(opbytes, 0, 128);
                                                        }
                                                    }
                                                    foreach (string sensor in CpuFans)
                                                    {
                                                        if (!string.IsNullOrEmpty(sensor))
                                                        {
                                                            QueueLog(sensor + ": #" + ListSensors[sensor].ToString());
                                                            byte[] sbytes = System.Text.Encoding.ASCII.GetBytes(sensor);
                                                            byte[] opbytes = new byte[128];
                                                            opbytes[0] = 0x03;
                                                            opbytes[1] = (byte)((Math.Min(125, sbytes.Length)) + 128);
                                                            // Category 3 covers CpuFans, which also holds every
                                                            // control sensor found on sub-hardware.
                                                            opbytes[2] = 0x03;
                                                            if (ListSensors.ContainsKey(sensor))
                                                            {
                                                                opbytes[3] = (byte)ListSensors[sensor];
                                                            }

                                                            System.Buffer.BlockCopy(sbytes, 0, opbytes, 4, Math.Min(125, sbytes.Length));

                                                            pipeServer.Write(opbytes, 0, 128);
                                                        }
                                                    }
                                                    foreach (string sensor in GpuFans)
                                                    {
                                                        if (!string.IsNullOrEmpty(sensor))
                                                        {
                                                            QueueLog(sensor + ": #" + ListSensors[sensor].ToString());
                                                            byte[] sbytes = System.Text.Encoding.ASCII.GetBytes(sensor);
                                                            byte[] opbytes = new byte[128];
                                                            opbytes[0] = 0x03;
                                                            opbytes[1] = (byte)((Math.Min(125, sbytes.Length)) + 128);
                                                            opbytes[2] = 0x04;
                                                            if (ListSensors.ContainsKey(sensor))
                                                            {
                                                                opbytes[3] = (byte)ListSensors[sensor];
                                                            }

                                                            System.Buffer.BlockCopy(sbytes, 0, opbytes, 4, Math.Min(125, sbytes.Length));

                                                            pipeServer.Write(opbytes, 0, 128);
                                                        }
                                                    }

                                                    QueueLog("Sending update signal");
                                                    // End-of-list marker: 255 in byte 1 separates it
                                                    // from name messages, whose byte 1 is a length plus
                                                    // 128 of at most 253.
                                                    byte[] optupbytes = new byte[128];
                                                    optupbytes[0] = 0x03;
                                                    optupbytes[1] = 255;
                                                    optupbytes[2] = 0x05;
                                                    pipeServer.Write(optupbytes, 0, 128);

                                                    QueueLog("Sending selection");
                                                    // Sends the first six selection bytes from offset 3,
                                                    // so the GUI can show the current choice after the
                                                    // names.
                                                    byte[] optselbytes = new byte[128];
                                                    optselbytes[0] = 0x03;
                                                    optselbytes[1] = 255;
                                                    optselbytes[2] = 0x06;

                                                    System.Buffer.BlockCopy(SelectedSensors.ToArray(), 0, optselbytes, 3, 6);

                                                    pipeServer.Write(optselbytes, 0, 128);
                                                
                                                
                                                }
                                                catch (Exception e)
                                                {
                                                    QueueLog("Sensor Update Error:" + e.Message);
                                                    // Leaves the reader loop, so no more commands are
                                                    // read on this connection until a client reconnects.
                                                    break;
                                                }


                                            }
                                        }
                                        
                                    }

                                }
                                catch (Exception e)
                                {
                                    QueueLog("Reading Error:" + e.Message);
                                    break;
                                }
                                // Pauses between reads so a client that sends nothing, or a read
                                // returning 0 bytes, does not spin the thread.
                                System.Threading.Thread.Sleep(250);
                            }

                        }).Start();
                    }

                    QueueLog("Sending messages to GUI");

                    // Writer loop for the connected client. It drains queued log lines and then
                    // sends one status packet per UPDATESPEED interval.
                    while (true)
                    {
                        if (_stopping) { return; }
                        try
                        {

                            string msg;
                            // Each message is split into chunks of at most 125 characters, and
                            // each chunk goes out as a 128-byte packet: 0x02, length plus 128,
                            // 0xF0, then the text from byte 3. For example, a 300-character line
                            // gives chunks of 125, 125 and 50 characters, with byte 1 of 253, 253
                            // and 178.
                            while (MessageQueue.TryDequeue(out msg))
                            {
                                // The buffer is shared by all chunks of one message. Bytes after a
                                // shorter final chunk still hold the previous chunk's text, and
                                // byte 1 tells the reader how many bytes are valid.
                                byte[] _outp = new byte[128];

                                List<string> split = new List<string>();
                                for (int i = 0; i < msg.Length; i += 125)
                                    split.Add(msg.Substring(i, Math.Min(125, msg.Length - i)));

                                foreach (string str in split)
                                {
                                    // ASCII encoding yields one byte per character (non-ASCII
                                    // characters become '?'), so the byte count matches the chunk
                                    // length.
                                    byte[] buffer = System.Text.Encoding.ASCII.GetBytes(str);

                                    _outp[0] = 0x02;
                                    _outp[1] = (byte)((Math.Min(125, buffer.Length))+128);
                                    _outp[2] = 0xF0;
                                    System.Buffer.BlockCopy(buffer, 0, _outp, 3, Math.Min(125, buffer.Length));

                                    lock (pipesema)
                                    {
                                        pipeServer.Write(_outp, 0, 128);
                                    }
                                }




                            }

                        }
                        catch (Exception e)
                        {
                            QueueLog("Writing Error:" + e.Message);
                            // Disconnecting lets the outer loop wait for a new client. This is
                            // skipped while stopping because OnStop has already closed the pipe.
                            if (!_stopping) { pipeServer.Disconnect(); }
                            break;
                        }
                        


                        // Also send update
                        try
                        {
                            // Status packet with bytes 0x01, 0x8A, 0xE0 and a device state in byte
                            // 3: 1 = no device object, 2 = object with a zero handle, 3 = open.
                            // The state is read without usbsema, so it reflects whatever the timer
                            // thread last stored.
                            byte[] params_out = new byte[128];

                            params_out[0] = 0x01;
                            params_out[1] = 0x8A;
                            params_out[2] = 0xE0;

                            params_out[3] = 0x00;
                            if (ConnectedDevice == null)
                            {
                                params_out[3] = 0x01;
                            }
                            else
                            {
                                if (ConnectedDevice.Handle == IntPtr.Zero)
                                {
                                    params_out[3] = 0x02;
                                }
                                else
                                {
                                    params_out[3] = 0x03;
                                }
                            }

                            // Sends slots 0 to 61 as 16-bit values, high byte first, in bytes 4 to
                            // 127; 4 + 62 × 2 fills the 128-byte packet exactly. Slot 61 lands in
                            // bytes 126 and 127, and larger values keep only their low 16 bits.
                            for (int i = 0; i < Math.Min(AllSensors.Count, 62); i++)
                            {
                                params_out[4 + i * 2] = (byte)(AllSensors[i] >> 8);
                                params_out[4 + i * 2 + 1] = (byte)(AllSensors[i]);


                            }


                            pipeServer.Write(params_out, 0, 128);   



                        }
                        catch (Exception e)
                        {
                            QueueLog("Writing Error:" + e.Message);
                            if (!_stopping) { pipeServer.Disconnect(); }
                            break;
                        }


                        // Until the first tick adjusts it, UPDATESPEED is 1000 ms.
                        Thread.Sleep(UPDATESPEED);

                    }

                }
            }
            finally
            {
                // Reached when a loop returns because of _stopping or when an exception escapes.
                // Disconnect is skipped while stopping because the pipe has already been closed.
                if (!_stopping && pipeServer.IsConnected)
                {
                    pipeServer.Disconnect();
                }
            }
        }




        /// <summary>
        /// Reads one 65-byte report from the device object captured at entry. It calls ConnectUSB
        /// when that object is missing or has a zero handle, and returns null in those cases. A
        /// read exception disposes and clears ConnectedDevice so the next tick reconnects, then
        /// returns null.
        /// </summary>
        private byte[] ReadUsb()
        {
            var connection = ConnectedDevice;

            if (connection == null)
            {
                WriteLog("[R] Device not connected!");
                ConnectUSB();
            }

            if (connection != null)
            {
                if (connection.Handle == IntPtr.Zero)
                {
                    WriteLog("[R] Device not connected!!");
                    ConnectUSB();
                }

                if (connection == null || connection.Handle == System.IntPtr.Zero) { return null; }

                try
                {
                    return connection.Read(65);
                }
                catch (Exception e)
                {
                    WriteLog("USB Read error");
                    WriteLog(e.Message);
                    ConnectedDevice.Dispose();
                    ConnectedDevice = null;
                    return null;
                }
            }
            else { return null; }
        }

        /// <summary>
        /// Sends the reset command through WriteUsb, so its zero payload bytes are scrambled, and
        /// then waits 5 seconds. When called from the tick, usbsema is held for the whole wait.
        /// </summary>
        private void ResetUsb()
        {
            WriteLog("Sending USB reset command...");

            byte[] buf = new byte[65];
            buf[0] = 0x01;
            buf[1] = 0x81;
            buf[2] = 0xE5;

            WriteUsb(buf);

            Thread.Sleep(5000);
        }

        /// <summary>
        /// Same connection checks and return codes as WriteUsb, but the data goes out unscrambled.
        /// The firmware transfer in ApRomUpdate and ContinueAPUpdate writes through it.
        /// </summary>
        private int DirectWriteUsb(byte[] data)
        {
            var connection = ConnectedDevice;

            if (connection == null)
            {
                WriteLog("[W] Device not connected!");
                ConnectUSB();
            }

            if (connection != null)
            {
                if (connection.Handle == IntPtr.Zero)
                {
                    WriteLog("[W] Device not connected!!");
                    ConnectUSB();
                }

                if (connection == null || connection.Handle == System.IntPtr.Zero) { return 1; }

                try
                {
                    connection.Write(data);
                    return 0;
                }
                catch (Exception e)
                {
                    WriteLog("USB Write error");
                    WriteLog(e.Message);
                    ConnectedDevice.Dispose();
                    ConnectedDevice = null;
                    return 2;
                }
            }

            return 3;
        }

        /// <summary>
        /// Writes one report after passing it through Scrambler with the current seed. It returns 0
        /// on success, 1 when the handle is zero, 2 on a write exception (which also drops the
        /// device) and 3 when no device object exists.
        /// </summary>
        private int WriteUsb(byte[] data)
        {
            var connection = ConnectedDevice;

            if (connection == null)
            {
                WriteLog("[W] Device not connected!");
                ConnectUSB();
            }

            if (connection != null)
            {
                if (connection.Handle == IntPtr.Zero)
                {
                    WriteLog("[W] Device not connected!!");
                    ConnectUSB();
                }

                if (connection == null || connection.Handle == System.IntPtr.Zero) { return 1; }

                try
                {
                    connection.Write(Scrambler(_initval, data).ToArray());
                    return 0;
                }
                catch (Exception e)
                {
                    WriteLog("USB Write error");
                    WriteLog(e.Message);
                    ConnectedDevice.Dispose();
                    ConnectedDevice = null;
                    return 2;
                }
            }

            return 3;
        }

        /// <summary>
        /// Copies bytes 0 to 2 unchanged and rebuilds each later byte bit by bit, most significant
        /// bit first. An 8-bit register seeded with init runs on across bytes, so every output byte
        /// depends on the seed and on all earlier bits. The device must use the matching seed from
        /// GetEncryptSeed to undo it.
        /// </summary>
        private List<byte> Scrambler(byte init, byte[] src)
        {
            byte shift = init;
            byte t;
            List<byte> ret = new List<byte>();

            ret.Add(src[0]);
            ret.Add(src[1]);
            ret.Add(src[2]);
            for (byte x = 3; x < src.Length; x++)
            {
                ret.Add(0);
                for (byte b = 0; b < 8; b++)
                {
                    // The three terms are each 0 or 0x80, and truncating their sum to a byte
                    // leaves 0x80 only when an odd number of them are set. The result is therefore
                    // the XOR of register bit 7, register bit 4 (moved up by the shift of 3) and
                    // the current source bit.
                    t = (byte)((shift & 0x80) + ((shift << 3) & 0x80) + ((src[x] << b) & 0x80));
                    // t >> b places the result at bit position 7 - b of the output byte, keeping
                    // the most-significant-first order.
                    ret[x] += (byte)(t >> b);
                    // The register shifts left, and t >> 6 is 2 when the result bit is set, so the
                    // new bit enters at bit 1. Example: seed 0 and source byte 0x80 at position 3
                    // give output 0x89 and leave the register at 0x12.
                    shift = (byte)((shift << 1) + (t >> 6));
                }
            }
            return ret;
        }

        /// <summary>
        /// Drops the current device reference and opens the device by its fixed vendor and product
        /// IDs. A zero handle means no device was found, and ConnectedDevice stays null. On success
        /// it waits 2 s before asking for the scrambler seed, and any exception leaves the device
        /// unset.
        /// </summary>
        private void ConnectUSB()
        {
            ConnectedDevice = null;
            try
            {
                WriteLog("Connecting...");
                USBDevice t = new USBDevice(0x0416, 0x1100);

                if (t.Handle != IntPtr.Zero)
                {
                    WriteLog("Device found, connected");
                    ConnectedDevice = t;

                    Thread.Sleep(2000);
                    WriteLog("setting seed");

                    GetEncryptSeed();
                }
            }
            catch (Exception e)
            {
                WriteLog("Usb error");
                WriteLog(e.Message);
                return;
            }
        }

        /// <summary>
        /// Requests the scrambler seed with a raw, unscrambled write and a 65-byte read. A read
        /// failure drops the device. The reply marker may sit at byte 0 (seed in byte 1) or at byte
        /// 1 (seed in byte 2). Any other reply is logged, and _initval keeps its previous value.
        /// </summary>
        private void GetEncryptSeed()
        {
            USBDevice connection = ConnectedDevice;
            byte[] _outp = new byte[65];
            byte[] _inputs = new byte[64];

            _outp[0] = 0x01;
            _outp[1] = 0x81;
            _outp[2] = 0xE3;
            connection.Write(_outp);
            try
            {
                _inputs = connection.Read(65);
            }
            catch (Exception e)
            {
                WriteLog("Read error");
                WriteLog(e.Message);
                ConnectedDevice.Dispose();
                ConnectedDevice = null;
                return;
            }

            if (_inputs.Length == 0)
            {
                WriteLog("Did not receive a response.");
            }
            else

            if (_inputs.Length < 2)
            {
                WriteLog("Malformed response.");
            }
            else
            if (_inputs[0] == 0xE3)
            {
                _initval = _inputs[1];
                WriteLog("Init Seed: " + _initval.ToString());
            }
            else
            if (_inputs[1] == 0xE3)
            {
                _initval = _inputs[2];
                WriteLog("Init Seed: " + _initval.ToString());
            }
            else
            {
                WriteLog("Malformed response.");
                WriteLog("Received " + Belvitec.Library.Helper.PrintBytes(_inputs));
            }
        }

        /// <summary>
        /// On suspend it stops the timer, although a tick already running still finishes. On resume
        /// it disposes the device under usbsema and clears it, so the next tick reconnects and
        /// fetches a fresh seed, and then restarts the timer. The timer is restarted even if the
        /// resume steps throw.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            WriteLog("Power event: " + powerStatus.ToString() + " " + powerStatus.ToString());

            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                WriteLog("Power suspending");
                timer.Stop();
            }

            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                try
                {

                    WriteLog("Power resuming " + _busy.ToString());

                    lock (usbsema)
                    {
                        if (ConnectedDevice != null){ConnectedDevice.Dispose();}

                        System.Threading.Thread.Sleep(500);

                        ConnectedDevice = null;
                    }

                    System.Threading.Thread.Sleep(500);

                    timer.Start();

                    WriteLog("Timer resumed");

                }

                catch(Exception e)
                {
                    WriteLog("Resume failure");
                    WriteLog(e.Message);
                    WriteLog("Force restart timer");
                    timer.Start();
                    FlushLog();
                }
            }

            FlushLog();
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Loads any saved selection first, so SelectedSensorsFlag can stop the defaults below from
        /// overwriting it. It then opens the Computer, writes its report straight to the log file
        /// and numbers every sensor of interest into slots. Next it connects the device, checks its
        /// firmware against patch.bin and updates it when they differ. It starts the timer and the
        /// pipe thread last; an exception earlier in the sequence is logged and those later steps
        /// are skipped.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Stops in the debugger when one is attached, so service start-up can be stepped
            // through.
            if (Debugger.IsAttached) { Debugger.Break(); }

            try
            {

                _stopping = false;
                // Stays false only when ReadIni cannot read the saved file, letting the loop below
                // choose default sensors.
                SelectedSensorsFlag = false;
                ReadIni();

                WriteLog("Starting service");
                WriteLog("Version 20220830 1600");

                computer = new Computer
                {
                    IsMotherboardEnabled = true,
                    IsCpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsGpuEnabled = true
                };

                WriteLog("Setting up computer class");
                computer.Open();
                UpdateVisitor updateVisitor = new UpdateVisitor();
                computer.Traverse(updateVisitor);
                WriteLog("Generating Report");
                // The report is written directly instead of through the queue, so this possibly
                // very long text reaches the file but not the pipe.
                WriteLocalLog(computer.GetReport());

                CpuSensors = new List<string>();
                GpuSensors = new List<string>();
                CpuFans = new List<string>();
                GpuFans = new List<string>();

                AllSensors = new List<int>();

                ListSensors = new Dictionary<string, int>();

                // Slot 0 is reserved for "no sensor", so the first sensor gets slot 1. For each
                // hardware item the order is sub-hardware controls and "CPU"-named temperatures,
                // then the item's own CPU temperatures, GPU temperatures, CPU controls and GPU
                // controls. OnElapsedTime looks values up through the same names.
                int nextIndex = 1;
                AllSensors.Add(0);

                foreach (IHardware hw in computer.Hardware)
                {
                    foreach (IHardware subhw in hw.SubHardware)
                    {

                        foreach (ISensor sensor in subhw.Sensors)
                        {
                           if (sensor.SensorType == SensorType.Control)
                            {
                                CpuFans.Add(sensor.Name);
                                AllSensors.Add(0);
                                ListSensors[sensor.Name] = nextIndex++;
                            }

                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                if (sensor.Name.Contains("CPU"))
                                {
                                    CpuSensors.Add(sensor.Name);
                                    AllSensors.Add(0);
                                    ListSensors[sensor.Name] = nextIndex++;
                                }
                            }
                        }
                    }

                    foreach (ISensor sensor in hw.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Temperature)
                        {

                            if (hw.HardwareType == HardwareType.Cpu)
                            {
                                if (sensor.Name.Contains("Package"))
                                {
                                    // nextIndex is the slot this sensor is about to receive. When
                                    // several names match, the last one registered becomes the
                                    // default CPU temperature.
                                    if (!SelectedSensorsFlag) { SelectedSensors[0] = (byte)nextIndex; }
                                }
                                else
                                if (sensor.Name.Contains("Cores"))
                                {
                                    if (!SelectedSensorsFlag) { SelectedSensors[0] = (byte)nextIndex; }
                                }
                                else
                                if (sensor.Name.Contains("Tdie"))
                                {
                                    if (!SelectedSensorsFlag) { SelectedSensors[0] = (byte)nextIndex; }
                                }
                                

                                // Every CPU temperature is registered, not only the three names
                                // that can become the default.
                                CpuSensors.Add(sensor.Name);
                                AllSensors.Add(0);
                                ListSensors[sensor.Name] = nextIndex++;                               
                            }

                            if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAti || hw.HardwareType == HardwareType.GpuIntel)
                            {
                                GpuSensors.Add(sensor.Name);
                                AllSensors.Add(0);
                                // The default GPU temperature is the last GPU temperature whose
                                // name lacks "Hot Spot".
                                if (!SelectedSensorsFlag && !sensor.Name.Contains("Hot Spot"))
                                {
                                    SelectedSensors[1] = (byte)nextIndex;
                                }
                                ListSensors[sensor.Name] = nextIndex++;
                            }

                        }
                        if (sensor.SensorType == SensorType.Control)
                        {
                            if (hw.HardwareType == HardwareType.Cpu)
                            {
                                CpuFans.Add(sensor.Name);
                                AllSensors.Add(0);
                                // The fan defaults use only hardware-level controls; sub-hardware
                                // controls are listed but never chosen here. Selector entries 4
                                // and 5 are not set, so packets carry 0xFF in bytes 4 to 6 until
                                // the GUI or the saved file supplies 201 or 202.
                                if (!SelectedSensorsFlag) { SelectedSensors[2] = (byte)nextIndex; }
                                ListSensors[sensor.Name] = nextIndex++;

                               
                            }

                            if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAti || hw.HardwareType == HardwareType.GpuIntel)
                            {
                                GpuFans.Add(sensor.Name);
                                AllSensors.Add(0);
                                if (!SelectedSensorsFlag) { SelectedSensors[3] = (byte)nextIndex; }
                                ListSensors[sensor.Name] = nextIndex++;
                            }
                        }
                    }



                }



                WriteLog("Try to connect");
                ConnectUSB();
                // The version check runs before the timer exists, so it does not need usbsema.
                Thread.Sleep(100);

                if (ConnectedDevice != null)
                {
                    WriteLog("Requesting Version");
                    System.Threading.Thread.Sleep(100);
                    byte[] verbuf = new byte[65];
                    verbuf[0] = 0x01;
                    verbuf[1] = 0x81;
                    verbuf[2] = 0xE4;

                    WriteUsb(verbuf);

                    byte[] buf = ReadUsb();
                    if (buf != null)
                    {
                        // More than 13 bytes are needed because the version text occupies bytes 2
                        // to 12, and TestBin compares bytes 2 to 13.
                        if (buf.Length > 13)
                        {
                            string ver1 = System.Text.Encoding.ASCII.GetString(buf, 2, 11);
                            WriteLog("device version: " + ver1);

                            // The firmware check runs only when patch.bin loads. A TestBin result
                            // of 1 streams the file at once, before the timer and pipe start; 2 or
                            // 3 only log.
                            if (ReadBin())
                            {
                                int test = TestBin(buf);
                                if (test == 1)
                                {
                                    WriteLog("Version mismatch!");
                                    var writeResult = ApRomUpdate();
                                    WriteLog("Firmware Update: " + writeResult.ToString());

                                }
                                else if (test == 0)
                                {
                                    WriteLog("Version match!");
                                }
                                else
                                {
                                    WriteLog("Default patch error " + test.ToString());
                                }
                            }
                            else
                            {
                                WriteLog("No default patch!");
                            }
                        }
                        else
                        {
                            WriteLog("Version response malformed.!");
                        }

                    }
                    else
                    {
                        WriteLog("Version response malformed.!");
                    }
                }
                else { WriteLog("No device found."); }

                WriteLog("Spawn timers");

                
                // The handler runs on thread-pool threads every 1000 ms. The _busy flag in the
                // handler makes overlapping ticks return at once.
                timer.Elapsed += new ElapsedEventHandler(OnElapsedTime);
                timer.Interval = 1000;
                timer.Enabled = true;
                

                // Also spawn Pipe Server
                WriteLog("Spawn pipe");
                // RunChat blocks for the service's lifetime, so it gets a dedicated thread.
                new Thread(() =>
                {

                    RunChat();


                }).Start();

                FlushLog();
            }
            catch(Exception e)
            {
                WriteLog("Start error");
                WriteLog(e.Message);
            }


        }
        /// <summary>
        /// Streams patchdata to the device in 48-byte chunks through ContinueAPUpdate, then sends a
        /// closing packet with the transferred size and the inverted byte sum. It reports success
        /// only when the reply has 0xE2 in byte 1 and 0 in byte 2. All transfer packets are
        /// unscrambled, and a null reply throws and is reported as a failure by the catch.
        /// </summary>
        private Belvitec.Library.RetCode ApRomUpdate()
        {
            try
            {
                //Binary file
                if (patchdata == null)
                {
                    WriteLog("Error, no file loaded.");
                    return Belvitec.Library.RetCode.fail;
                }
                if (patchdata.Length == 0)
                {
                    WriteLog("Error, no file loaded.");
                    return Belvitec.Library.RetCode.fail;
                }

                try
                {
                    // Bytes 512 to 522 of the patch are logged as its version. GetString throws on
                    // a shorter file, which is logged and ignored.
                    WriteLog("Loaded patch file: " + System.Text.Encoding.ASCII.GetString(patchdata, 512, 11));
                }
                catch
                {
                    WriteLog("Loaded patch file version not readable, proceeding anyway.");
                }
                _fileidx = 0;
                _chcksum = 0;
                WriteLog("Downloading file started.");
                // Each call consumes 48 bytes or padding, so _fileidx ends at the next multiple of
                // 48. For example, a 1000-byte patch needs 21 chunks, and the final size is 1008.
                while (_fileidx < patchdata.Length)
                {
                    if (ContinueAPUpdate() != Belvitec.Library.RetCode.ok)
                    {

                        WriteLog("Communication error!.");
                        WriteLog("Firmware update failed.");
                        return Belvitec.Library.RetCode.sendok_promptfail;
                    }
                }
                int final_size = _fileidx;
                // The checksum is the 32-bit sum of every payload byte sent, padding included,
                // then inverted bit by bit.
                _chcksum = ~_chcksum;

                byte[] _outp1 = new byte[65];
                byte[] in1 = new byte[64];
                _outp1[0] = 0x01;
                _outp1[1] = 0x88;
                _outp1[2] = 0xE2;
                // The size is sent low byte first in two bytes, followed by the checksum low byte
                // first in four bytes.
                _outp1[3] = (byte)(final_size & 0xFF);
                _outp1[4] = (byte)(final_size >> 8);
                _outp1[5] = (byte)(_chcksum & 0xFF);
                _outp1[6] = (byte)((_chcksum >> 8) & 0xFF);
                _outp1[7] = (byte)((_chcksum >> 16) & 0xFF);
                _outp1[8] = (byte)(_chcksum >> 24);

                DirectWriteUsb(_outp1);
                in1 = ReadUsb();

                if ((in1[1] == 0xE2) && (in1[2] == 0x00))
                {
                    WriteLog("FW Update completed sucessfully.");
                    return Belvitec.Library.RetCode.ok;
                }
                else
                {
                    WriteLog("Received " + Belvitec.Library.Helper.PrintBytes(in1));
                    WriteLog("Firmware update failed.");
                    return Belvitec.Library.RetCode.sendok_promptfail;
                }
            }
            catch (Exception e)
            {
                WriteLog("Critical error at idx: " + _fileidx.ToString());
                WriteLog(e.Message);
                WriteLog("Firmware update failed.");
                return Belvitec.Library.RetCode.sendok_promptfail;
            }
        }
        /// <summary>
        /// Fills bytes 4 to 51 of a 0x01, 0xBE, 0xE1 packet with the next 48 patch bytes, padding
        /// past the end with 0x1A. Every byte sent is added to _chcksum. Byte 3 is 0 for the first
        /// chunk, 1 for later ones and 2 for a chunk that contains padding. The reply counts as
        /// success when it carries 0xE1 followed by 0 at offset 0 or offset 1; a null reply throws
        /// to the caller.
        /// </summary>
        public Belvitec.Library.RetCode ContinueAPUpdate()
        {
            byte[] _outp1 = new byte[65];
            byte[] in1 = new byte[64];
            _outp1[0] = 0x01;
            _outp1[1] = 0xBE;
            _outp1[2] = 0xE1;
            _outp1[3] = 0x00;
            if (_fileidx > 0)
                _outp1[3] = 0x01;
            for (int i = 4; i < 52; i++)
            {
                if (_fileidx < patchdata.Length)
                {
                    _outp1[i] = patchdata[_fileidx++];
                }
                else
                {
                    _fileidx++;
                    _outp1[3] = 2;
                    // Padding still advances _fileidx, which is why the transferred size can
                    // exceed the file length.
                    _outp1[i] = 0x1A;
                }
                _chcksum += _outp1[i];
            }
            DirectWriteUsb(_outp1);

            _outp1[0] = 0x01;
            _outp1[1] = 0x88;
            _outp1[2] = 0xE4;
            _outp1[3] = 0x00;
            _outp1[4] = 0x00;
            _outp1[5] = (byte)(_chcksum & 0xFF);
            _outp1[6] = (byte)(_chcksum >> 8 & 0xFF);
            _outp1[7] = (byte)(_chcksum >> 16 & 0xFF);
            _outp1[8] = (byte)(_chcksum >> 24);

            // ReadUsb returns null when no device is usable, and the Length check that follows
            // then throws. ApRomUpdate's catch reports that as a failure.
            in1 = ReadUsb();

            if (in1.Length == 0)
            {
                WriteLog("Did not receive a response.");
                return Belvitec.Library.RetCode.sendok_promptfail;
            }
            else if (in1.Length < 2)
            {
                WriteLog("Malformed response.");
                return Belvitec.Library.RetCode.sendok_promptfail;
            }
            else if (in1[0] == 0xE1 && in1[1] == 0x00)
                return Belvitec.Library.RetCode.ok;
            else if (in1[1] == 0xE1 && in1[2] == 0x00)
                return Belvitec.Library.RetCode.ok;

            WriteLog("Received " + Belvitec.Library.Helper.PrintBytes(in1));

            return Belvitec.Library.RetCode.sendok_promptfail;
        }
        /// <summary>
        /// Compares the device version bytes dat[2..13] with patch bytes 512 to 523. It returns 0
        /// for a match, 1 for a mismatch, 2 when no patch is loaded and 3 when the patch is shorter
        /// than 527 bytes. The caller must supply at least 14 bytes.
        /// </summary>
        private int TestBin(byte[] dat)
        {
            
            if (patchdata == null)
            {
                return 2;
            }
            if (patchdata.Length < 527)
            {
                return 3;
            }
            string ver2 = System.Text.Encoding.ASCII.GetString(patchdata, 512, 11);
            WriteLog("patch version: " + ver2);

            for (int i=0; i<12; i++) {
                if (dat[i+2] != patchdata[i+512])
                {return 1; }
            }
            return 0;
        }




        /// <summary>
        /// Sets _stopping before closing the pipe, so the exceptions this causes in RunChat's
        /// blocked wait or read end those loops instead of restarting them. Disabling the timer
        /// stops new ticks, but a tick already running completes.
        /// </summary>
        protected override void OnStop()
        {
            _stopping = true;
            WriteLog("Being stopped");
            try
            {
                if (pipeServer != null)
                {
                    pipeServer.Close();
                }
            }
            catch(Exception e)
            {
                WriteLog("Stop server error");
                WriteLog(e.Message);
            }

            try
            {
                if (pipeServer != null)
                {
                    pipeServer.Dispose();
                }
            }
            catch (Exception e)
            {
                WriteLog("dispose server error");
                WriteLog(e.Message);
            }

            try
            {
                timer.Enabled = false;
            }
            catch(Exception e)
            {
                WriteLog("Stop error");
                WriteLog(e.Message);
            }

            FlushLog();
        }



        /// <summary>
        /// Writes one timestamped line straight to the day's file, bypassing LogQueue. A failure is
        /// queued instead. The file name comes from the culture's short date with slashes replaced
        /// by underscores, so it matches the name FlushLog uses.
        /// </summary>
        public void WriteLocalLog(string m)
        {
            try
            {
                string dateFormat = "HH:mm:ss";
                string msg = "(" + DateTime.Now.ToString(dateFormat) + ")\t[Backend]\t" + m;


                string foldername = AppDomain.CurrentDomain.BaseDirectory + "\\Log";
                if (!System.IO.Directory.Exists(foldername))
                {
                    System.IO.Directory.CreateDirectory(foldername);
                    System.IO.Directory.CreateDirectory(foldername).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }

                string filename = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";

                if (!File.Exists(filename))
                {
                    using (StreamWriter w = File.CreateText(filename))
                    {
                        w.WriteLine(msg);
                    }
                }
                else
                {
                    using (StreamWriter w = File.AppendText(filename))
                    {
                        w.WriteLine(msg);
                    }
                }

            }
            catch (Exception e)
            {
                QueueLog("Error writing local log: " + e.Message);
            }
        }

        /// <summary>
        /// Loads the whole of patch.bin from the service folder. On any failure patchdata is set to
        /// null, which TestBin and ApRomUpdate treat as "no patch".
        /// </summary>
        public bool ReadBin()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory + "\\patch.bin");
                patchdata = bytes;
                return true;
            }
            catch (Exception e)
            {
                WriteLog("Load patch file error: " + e.Message);
                patchdata = null;
                return false;
            }

        }

        /// <summary>
        /// The file's bytes become SelectedSensors as they are, whatever their count. When the file
        /// cannot be read, the current list and flag are left as they were.
        /// </summary>
        public void ReadIni()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory + "\\ServiceInit.cfg");
                

                SelectedSensors = bytes.ToList();
                SelectedSensorsFlag = true;
            }
            catch (Exception e)
            {
                WriteLog("Init file error: " + e.Message);
            }

        }

        /// <summary>
        /// Saves the selection as raw bytes, overwriting the file; errors propagate to the caller.
        /// </summary>
        public void WriteIni()
        {
            
              File.WriteAllBytes(AppDomain.CurrentDomain.BaseDirectory + "\\ServiceInit.cfg", SelectedSensors.ToArray());

        }



        /// <summary>
        /// Timestamps the line and queues it for the file. It is also queued for the GUI only while
        /// a client is connected, so lines logged with no GUI attached reach the file alone.
        /// </summary>
        public void QueueLog(string m)
        {
            string dateFormat = "HH:mm:ss";
            string msg = "(" + DateTime.Now.ToString(dateFormat) + ")\t[Backend]\t" + m;

            LogQueue.Enqueue(msg);
            if (pipeServer != null && pipeServer.IsConnected) { MessageQueue.Enqueue(msg); }
        }

        /// <summary>
        /// Drains LogQueue into the day's file. When the file does not exist yet it is created and
        /// filled without taking filesema. A write error is queued as a new log line, to be written
        /// on a later flush.
        /// </summary>
        public void FlushLog()
        {
            try
            {
                string msg;

                string foldername = AppDomain.CurrentDomain.BaseDirectory + "\\Log";
                if (!System.IO.Directory.Exists(foldername))
                {
                    System.IO.Directory.CreateDirectory(foldername);
                    System.IO.Directory.CreateDirectory(foldername).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }

                string filename = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";

                if (!File.Exists(filename))
                {
                    using (StreamWriter w = File.CreateText(filename))
                    {
                        while (LogQueue.TryDequeue(out msg))
                        {
                            w.WriteLine(msg);
                        }
                    }
                }
                else
                {
                    lock (filesema)
                    {
                        using (StreamWriter w = File.AppendText(filename))
                        {
                            while (LogQueue.TryDequeue(out msg))
                            {
                                w.WriteLine(msg);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                QueueLog("Error writing log: " + e.Message);
            }
        }


        /// <summary>
        /// Queues the line; it reaches the file on the next FlushLog call.
        /// </summary>
        public void WriteLog(string m)
        {
            QueueLog(m);
        }





        #region Component Designer generated code

        /// <summary>
        /// Disposes the designer's component container along with the service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
        #endregion

    }
}
