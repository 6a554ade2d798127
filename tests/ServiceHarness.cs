/*
 * Runs the HWMonitor service in process against a temporary hwmon directory of sensor files and
 * talks to it over the HWMPipe named pipe in fixed 128-byte frames. The constructor writes the
 * sensor tree and sets environment variables. Start creates the service and connects, after which
 * Send, Apply, Catalogue and Next may be used. A background thread fills a blocking queue that
 * Next drains. Dispose stops the service, closes the pipe and removes the files. Environment
 * variables and files beside the exe are shared by the whole process, so tests in the assembly run
 * one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Serv.HWMonitor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Service1 as the service host drives it: OnStart, OnStop and OnPowerEvent.
    /// </summary>
    public class TestService : Service1
    {
        /// <summary>
        /// Public wrappers so the harness can call the service's start, stop and power hooks
        /// without a service host.
        /// </summary>
        public void StartService() { OnStart(new string[0]); }
        public void StopService() { OnStop(); }
        public void PowerEvent(PowerBroadcastStatus status) { OnPowerEvent(status); }
    }

    /// <summary>
    /// One backend on a hwmon tree of its own (coretemp, nct6775, amdgpu), with files beside the
    /// exe cleared, the stand-in display writing its frames to a file, and a client of HWMPipe as
    /// the front end is.
    /// </summary>
    public class ServiceHarness : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The GUID in "N" form is 32 hex digits without hyphens, so each harness gets a directory
        /// of its own.
        /// </summary>
        public readonly string Hwmon = Path.Combine(Path.GetTempPath(), "hwmon-" + Guid.NewGuid().ToString("N"));
        public readonly string Display;
        public TestService Service;
        private NamedPipeClientStream pipe;
        private BlockingCollection<byte[]> frames;
        public readonly Dictionary<string, int> Categories = new Dictionary<string, int>();

        public ServiceHarness()
        {
            // The display file sits beside the tree, not inside it, so Dispose must delete it
            // separately.
            Display = Hwmon + ".display";
            Environment.SetEnvironmentVariable("HWMON_ROOT", Hwmon);
            Environment.SetEnvironmentVariable("HIDSTUB_DISPLAY", Display);
            // Setting the variable to null removes it, clearing any value an earlier test left.
            Environment.SetEnvironmentVariable("HIDSTUB_UNPLUGGED", null);
            // Each name is removed whether it exists as an empty directory or as a file;
            // File.Delete does nothing when the file is missing.
            foreach (string file in new[] { "ServiceInit.cfg", "patch.bin" })
            {
                if (Directory.Exists(Path.Combine(Dir, file)))
                    Directory.Delete(Path.Combine(Dir, file));
                File.Delete(Path.Combine(Dir, file));
            }
            if (Directory.Exists(Path.Combine(Dir, "Log")))
                Directory.Delete(Path.Combine(Dir, "Log"), true);
            // hwmon reports temperatures in millidegrees Celsius and fans in RPM, so 45000 is 45
            // °C.
            Chip("hwmon0", "coretemp", "temp1", "Package id 0", 45000, "temp2", "Core 0", 43000);
            Chip("hwmon1", "nct6775", "temp1", "CPUTIN", 40000, "temp2", "SYSTIN", 33000, "fan1", "CPU Fan", 1200, "fan2", null, 800);
            Chip("hwmon2", "amdgpu", "temp1", "edge", 50000, "fan1", null, 1500);
        }

        /// <summary>
        /// sensors is a flat list of triples: file prefix, label or null, and a boxed int. For
        /// example, "fan2", null, 800 writes only fan2_input. A length that is not a multiple of
        /// three throws IndexOutOfRangeException.
        /// </summary>
        public void Chip(string folder, string name, params object[] sensors)
        {
            Directory.CreateDirectory(Path.Combine(Hwmon, folder));
            File.WriteAllText(Path.Combine(Hwmon, folder, "name"), name + "\n");
            for (int i = 0; i < sensors.Length; i += 3)
            {
                if (sensors[i + 1] != null)
                    File.WriteAllText(Path.Combine(Hwmon, folder, sensors[i] + "_label"), sensors[i + 1] + "\n");
                Set(folder, (string)sensors[i], (int)sensors[i + 2]);
            }
        }

        /// <summary>
        /// Can be called while the service runs to change a reading; the value is written with a
        /// trailing newline, as sysfs does.
        /// </summary>
        public void Set(string folder, string sensor, int value)
        {
            File.WriteAllText(Path.Combine(Hwmon, folder, sensor + "_input"), value + "\n");
        }

        /// <summary>
        /// Starts the backend and connects to its pipe, so that the pipe is up before any stop.
        /// </summary>
        public void Start()
        {
            Service = new TestService();
            Service.StartService();
            Connect();
        }

        private void Connect()
        {
            // Reconnecting drops the old pipe, which ends its reading thread.
            if (pipe != null)
                pipe.Dispose();
            pipe = new NamedPipeClientStream(".", "HWMPipe", PipeDirection.InOut);
            // Throws TimeoutException if no server accepts within five seconds.
            pipe.Connect(5000);
            // Locals bind this thread to this pipe and queue, so a later Connect that replaces the
            // fields cannot feed the new queue from the old pipe.
            NamedPipeClientStream reading = pipe;
            BlockingCollection<byte[]> frames = this.frames = new BlockingCollection<byte[]>();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        byte[] frame = new byte[128];
                        // Read may return fewer bytes than asked, so it loops until a whole
                        // 128-byte frame is in.
                        for (int got = 0; got < 128;)
                        {
                            int read = reading.Read(frame, got, 128 - got);
                            // A zero read means the server closed. Completing the queue makes
                            // Closed true and lets Next return null once the queue is drained.
                            if (read <= 0) { frames.CompleteAdding(); return; }
                            got += read;
                        }
                        frames.Add(frame);
                    }
                }
                catch (Exception) { frames.CompleteAdding(); }
            }) { IsBackground = true }.Start();
        }

        public void Send(params byte[] request)
        {
            byte[] frame = new byte[128];
            // Short requests are zero-padded to 128 bytes; one longer than 128 makes CopyTo throw.
            request.CopyTo(frame, 0);
            pipe.Write(frame, 0, 128);
        }

        /// <summary>
        /// Applies a selection of eight slots (F2), as the window's Apply does.
        /// </summary>
        public void Apply(byte[] choice)
        {
            Send(new byte[] { 0x03, 0x21, 0xF2 }.Concat(choice).ToArray());
        }

        /// <summary>
        /// The next frame from the backend that matches, or null once the pipe closes or time is up.
        /// </summary>
        public byte[] Next(Func<byte[], bool> match, int ms = 15000)
        {
            // The deadline covers the whole search, and frames that do not match are taken and
            // discarded.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            byte[] frame;
            // The wait is clamped at zero because TryTake treats -1 as waiting forever and throws
            // on other negative values.
            while (frames.TryTake(out frame, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (match(frame))
                    return frame;
            }
            return null;
        }

        /// <summary>
        /// Asks for the sensor catalogue (F1): the names with their indices, and the selection.
        /// </summary>
        public Dictionary<string, int> Catalogue(out byte[] selection)
        {
            Dictionary<string, int> names = new Dictionary<string, int>();
            Send(0x03, 0x21, 0xF1);
            byte[] frame;
            // A frame whose second byte is 0xFF ends the list. Otherwise frame[1] - 128 is the
            // name length, so 0x8C gives 12 characters from byte 4. frame[2] is the category and
            // frame[3] the index, and a repeated name keeps its last values.
            while ((frame = Next(f => f[0] == 0x03)) != null && frame[1] != 0xFF)
            {
                names[Encoding.ASCII.GetString(frame, 4, frame[1] - 128)] = frame[3];
                Categories[Encoding.ASCII.GetString(frame, 4, frame[1] - 128)] = frame[2];
            }
            Assert.Equal(new byte[] { 0x03, 0xFF, 0x05 }, frame.Take(3));
            // The selection is the six bytes from byte 3 of the frame after the terminator.
            selection = Next(f => f[0] == 0x03).Skip(3).Take(6).ToArray();
            return names;
        }

        public bool Closed { get { return frames.IsAddingCompleted; } }

        public static int Value(byte[] stats, int index)
        {
            // Values are big-endian 16-bit pairs from byte 4: index 1 reads bytes 6 and 7, so
            // 0x01, 0x2C gives 300.
            return stats[4 + index * 2] << 8 | stats[5 + index * 2];
        }

        public static string Text(byte[] logFrame)
        {
            // Same length rule as the catalogue, but the text starts at byte 3.
            return Encoding.ASCII.GetString(logFrame, 3, logFrame[1] - 128);
        }

        public string Log()
        {
            string folder = Path.Combine(Dir, "Log");
            // All matching log files are joined in the order GetFiles returns them.
            return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder, "ServiceLog_*.txt").Select(File.ReadAllText)) : "";
        }

        /// <summary>
        /// The log from the last time the line was written, empty when it never was.
        /// </summary>
        public static string After(string log, string line)
        {
            int at = log.LastIndexOf(line);
            // Example: if the line occurs twice, only the text from its second occurrence onward
            // is returned.
            return at < 0 ? "" : log.Substring(at);
        }

        public static bool WaitFor(Func<bool> condition, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // The condition is checked every 100 ms; after the deadline passes it returns false
            // without checking again.
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public string Shown()
        {
            return File.Exists(Display) ? File.ReadAllText(Display) : "";
        }

        public void Dispose()
        {
            // The service stops before the pipe is disposed, and the pause comes before the tree
            // and display file are deleted.
            if (Service != null)
                Service.StopService();
            if (pipe != null)
                pipe.Dispose();
            Thread.Sleep(500);
            Directory.Delete(Hwmon, true);
            File.Delete(Display);
        }
    }
}
