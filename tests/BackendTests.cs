/*
 * Runs the monitoring service through ServiceHarness, which starts and stops it, sends requests,
 * adds hwmon chips with Chip, changes readings with Set, and gives back its log and its outgoing
 * frames. The sensors the asserts name, such as Package id 0 at 45 and CPU Fan at 1200, are what
 * the harness provides unless a test adds chips. Each test owns one harness in a using block. Most
 * tests wait with WaitFor or Next rather than reading once, because the service works on timers
 * and the pipe.
 */
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The backend's start, pipe requests, power events and stop through Service1 and HWMPipe.
    /// </summary>
    public class BackendTests
    {
        [Fact]
        public void StartReadsTheSavedSelectionCataloguesTheSensorsAndLogsTheReport()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // The file holds eight bytes, but the test expects only the first six back as the
                // selection.
                File.WriteAllBytes(Path.Combine(ServiceHarness.Dir, "ServiceInit.cfg"), new byte[] { 1, 2, 3, 4, 202, 202, 0, 0 });
                // A null label makes the sensor take the chip-and-file name, here "amdgpu fan1".
                // The value 52000 is in millidegrees, so it reads as 52.
                h.Chip("hwmon3", "amdgpu", "temp1", "edge", 52000, "fan1", null, 1600);
                h.Start();
                byte[] selection;
                // names maps each sensor name to the index the service sent for it, and selection
                // receives the current choice.
                var names = h.Catalogue(out selection);

                Assert.Equal(new byte[] { 1, 2, 3, 4, 202, 202 }, selection);
                Assert.True(ServiceHarness.WaitFor(() => h.Log().Contains("Waiting for GUI connection")));
                string log = h.Log();
                Assert.Contains("Starting service", log);
                Assert.Contains("coretemp (Cpu)", log);
                // The report prints the float reading, so 45000 millidegrees shows as 45.
                Assert.Contains("Package id 0 (Temperature): 45", log);
                Assert.Contains("Spawn timers", log);
            }
        }

        [Fact]
        public void AnUnreadableInitFileLeavesTheDefaults()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // A folder with the file's name makes the path exist but unreadable as a file,
                // which leads to the error logged below.
                Directory.CreateDirectory(Path.Combine(ServiceHarness.Dir, "ServiceInit.cfg"));
                h.Start();
                byte[] selection;
                var names = h.Catalogue(out selection);

                Assert.Contains("Init file error", h.Log());
                Assert.Equal(new byte[] { (byte)names["Package id 0"], (byte)names["edge"], 0, (byte)names["amdgpu fan1"], 0, 0 }, selection);
            }
        }

        [Fact]
        public void F1SendsEachSensorInItsCategoryWithItsIndex()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                byte[] selection;
                var names = h.Catalogue(out selection);

                // There are seven sensors in all, and the ordinal sort puts the capitalised names
                // ahead of the lower-case ones.
                Assert.Equal(new[] { "CPU Fan", "CPUTIN", "Core 0", "Package id 0", "amdgpu fan1", "edge", "nct6775 fan2" }, names.Keys.OrderBy(n => n, System.StringComparer.Ordinal));
                // The indexes run from 1 to 7 with no gaps or repeats, so 0 is never a sensor
                // index.
                Assert.Equal(Enumerable.Range(1, 7), names.Values.OrderBy(i => i));
                Assert.Equal(1, h.Categories["Package id 0"]);
                Assert.Equal(1, h.Categories["CPUTIN"]);
                Assert.Equal(2, h.Categories["edge"]);
                Assert.Equal(3, h.Categories["nct6775 fan2"]);
                Assert.Equal(4, h.Categories["amdgpu fan1"]);
            }
        }

        [Fact]
        public void F2AppliesTheSelectionAndTheNextStartReadsItBack()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                byte[] selection;
                var names = h.Catalogue(out selection);
                // Bytes 6 and 7 are zero, and only the first six bytes are compared after the
                // restart.
                byte[] choice = { (byte)names["CPUTIN"], (byte)names["edge"], (byte)names["nct6775 fan2"], (byte)names["amdgpu fan1"], 201, 202, 0, 0 };
                h.Apply(choice);

                string file = Path.Combine(ServiceHarness.Dir, "ServiceInit.cfg");
                // Applying happens after the request returns, so the test polls until the file
                // holds exactly the eight bytes it sent.
                Assert.True(ServiceHarness.WaitFor(() => File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(choice)));

                // Stopping and starting on the same harness shows that the selection is read back
                // from the file rather than kept in memory.
                h.Service.StopService();
                h.Start();
                h.Catalogue(out selection);
                Assert.Equal(choice.Take(6), selection);
            }
        }

        [Fact]
        public void F3SendsTheReportAsLogFrames()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                h.Send(0x03, 0x81, 0xF3);
                StringBuilder text = new StringBuilder();

                // The report arrives spread over several frames, so the test gathers their text
                // until the amdgpu heading appears.
                Assert.NotNull(h.Next(f =>
                {
                    // Only frames with 0x02 first and 0xF0 third add text, and every other frame
                    // is skipped.
                    if (f[0] == 0x02 && f[2] == 0xF0)
                        text.Append(ServiceHarness.Text(f));
                    return text.ToString().Contains("amdgpu (GpuAti)");
                }));
                Assert.Contains("Generating Report", text.ToString());
                Assert.Contains("Package id 0 (Temperature): 45", text.ToString());
            }
        }

        [Fact]
        public void StatsFramesFollowTheSensorsAndLogFramesCarryMessages()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                StringBuilder before = new StringBuilder();
                // The Append inside the predicate collects the text of each matching frame as Next
                // scans. The next assert checks that the start-up lines were not among them.
                Assert.NotNull(h.Next(f => f[0] == 0x02 && f[1] > 0x80 && f[2] == 0xF0 && before.Append(ServiceHarness.Text(f)).ToString().EndsWith("Connected")));
                Assert.DoesNotContain("Starting service", before.ToString());
                byte[] selection;
                var names = h.Catalogue(out selection);
                // The test waits for a stats frame that already carries the Package id 0 reading
                // of 45. Value reads the number a frame holds for one sensor index.
                byte[] stats = h.Next(f => f[0] == 0x01 && f[1] == 0x8A && f[2] == 0xE0 && ServiceHarness.Value(f, names["Package id 0"]) == 45);
                Assert.NotNull(stats);
                // Byte 3 is 3 while the device is connected, and DeviceTests expects 1 once the
                // device is unplugged.
                Assert.Equal(3, stats[3]);
                Assert.Equal(1200, ServiceHarness.Value(stats, names["CPU Fan"]));
                Assert.Equal(40, ServiceHarness.Value(stats, names["CPUTIN"]));

                // The asserts tie hwmon0 temp1 to Package id 0 and hwmon1 fan1 to CPU Fan, and
                // 61000 millidegrees reads as 61.
                h.Set("hwmon0", "temp1", 61000);
                h.Set("hwmon1", "fan1", 1350);
                Assert.NotNull(h.Next(f => f[0] == 0x01 && f[2] == 0xE0 && ServiceHarness.Value(f, names["Package id 0"]) == 61 && ServiceHarness.Value(f, names["CPU Fan"]) == 1350));
            }
        }

        [Fact]
        public void SuspendStopsTheTimerAndResumeReconnectsTheDevice()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                Assert.True(ServiceHarness.WaitFor(() => h.Log().Contains("Loop execing")));

                h.Service.PowerEvent(PowerBroadcastStatus.Suspend);
                // The 2.5 second wait spans more than two of the one-second ticks, so a timer
                // still running would have logged a precheck.
                Thread.Sleep(2500);
                // After keeps only the part of the log past its marker, so lines from before the
                // suspend don't count.
                Assert.DoesNotContain("Loop prechecking", ServiceHarness.After(h.Log(), "Power suspending"));

                h.Service.PowerEvent(PowerBroadcastStatus.ResumeSuspend);
                Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.After(h.Log(), "Timer resumed").Contains("Device found, connected")));
                // After the resume, the log must show both the lost device and the device found
                // again.
                Assert.Contains("Device not connected...", ServiceHarness.After(h.Log(), "Timer resumed"));
            }
        }

        [Fact]
        public void StopClosesThePipeStopsTheTimerAndFlushesTheLog()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                Assert.NotNull(h.Next(f => f[0] == 0x01 && f[2] == 0xE0));

                h.Service.StopService();
                h.Service = null;
                // Closed is the check behind the test name's claim that the pipe closes.
                Assert.True(ServiceHarness.WaitFor(() => h.Closed));
                Assert.Contains("Being stopped", h.Log());
                Thread.Sleep(2500);
                Assert.DoesNotContain("Loop prechecking", ServiceHarness.After(h.Log(), "Being stopped"));
            }
        }
    }
}
