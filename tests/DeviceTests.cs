/*
 * WritePatch fills patch.bin with random bytes and can put an ASCII version at byte 512. Each test
 * then starts the service and checks its log, its display text and its frames. The environment
 * variable HIDSTUB_UNPLUGGED is set to 1 to make the device absent and cleared with null to bring
 * it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The backend's firmware check at start, display loop and version request, against the
    /// stand-in display.
    /// </summary>
    public class DeviceTests
    {
        private static void WritePatch(int length, string version)
        {
            byte[] patch = new byte[length];
            new Random().NextBytes(patch);
            if (version != null)
                Encoding.ASCII.GetBytes(version).CopyTo(patch, 512);
            File.WriteAllBytes(Path.Combine(ServiceHarness.Dir, "patch.bin"), patch);
        }

        [Fact]
        public void StartUpdatesTheFirmwareWhenPatchBinDiffersThenMatches()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // A random six-digit version makes the first start see a mismatch and update, and
                // the restart then finds the version it wrote.
                WritePatch(1000, "PATCH-" + new Random().Next(100000, 999999));
                h.Start();

                string log = h.Log();
                Assert.Contains("Device found, connected", log);
                Assert.Matches("Init Seed: [0-9]+", log);
                Assert.Contains("device version: ", log);
                Assert.Contains("Version mismatch!", log);
                Assert.Contains("FW Update completed sucessfully.", log);

                h.Service.StopService();
                h.Start();
                Assert.Contains("Version match!", h.Log());
            }
        }

        [Fact]
        public void StartReportsAShortPatchAMissingPatchAndAMissingDevice()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // A 100-byte patch has no byte 512, so no version can be copied in, and the
                // service logs error 3 for it.
                WritePatch(100, null);
                h.Start();
                Assert.Contains("Default patch error 3", h.Log());
                h.Service.StopService();

                File.Delete(Path.Combine(ServiceHarness.Dir, "patch.bin"));
                h.Start();
                Assert.Contains("No default patch!", h.Log());
                h.Service.StopService();

                // The variable stays set for the rest of this test, so this Start finds no device.
                Environment.SetEnvironmentVariable("HIDSTUB_UNPLUGGED", "1");
                h.Start();
                Assert.Contains("No device found.", h.Log());
                // Byte 3 of the stats frame is 1 while no device is found.
                Assert.Equal(1, h.Next(f => f[0] == 0x01 && f[2] == 0xE0)[3]);
            }
        }

        [Fact]
        public void TheDisplayShowsTheChosenSensorsEverySecond()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                byte[] selection;
                var names = h.Catalogue(out selection);
                byte[] choice = { (byte)names["Package id 0"], (byte)names["edge"], (byte)names["CPU Fan"], (byte)names["amdgpu fan1"], 201, 201, 0, 0 };
                h.Apply(choice);
                // Shown gives the display text the harness recorded. WaitFor polls because the
                // display refreshes on a timer.
                Assert.True(ServiceHarness.WaitFor(() => h.Shown().Contains("display 45 C 1200 RPM")));

                h.Set("hwmon0", "temp1", 47000);
                // The 47000 millidegrees reach the display as 47 on a later refresh.
                Assert.True(ServiceHarness.WaitFor(() => h.Shown().Contains("display 47 C 1200 RPM")));

                choice[4] = 202;
                choice[5] = 0;
                h.Apply(choice);
                // Changing bytes 4 and 5 changes which readings the display line shows, and 0
                // gives "--" in place of the fan reading.
                Assert.True(ServiceHarness.WaitFor(() => h.Shown().Contains("display 50 C -- RPM")));
                // Applying a selection again must not set off a firmware version mismatch.
                Assert.DoesNotContain("mismatch", h.Log());
            }
        }

        [Fact]
        public void TheDisplayLoopReconnectsWhenTheDeviceIsGoneAndBack()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                Environment.SetEnvironmentVariable("HIDSTUB_UNPLUGGED", "1");
                // The loss is noticed when the next display write fails and is logged.
                Assert.True(ServiceHarness.WaitFor(() => h.Log().Contains("USB Write error")));
                Assert.NotNull(h.Next(f => f[0] == 0x01 && f[2] == 0xE0 && f[3] == 1));

                Environment.SetEnvironmentVariable("HIDSTUB_UNPLUGGED", null);
                // After the variable is cleared, the loop reconnects by itself without a restart.
                Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.After(h.Log(), "USB Write error").Contains("Device found, connected")));
                Assert.NotNull(h.Next(f => f[0] == 0x01 && f[2] == 0xE0 && f[3] == 3));
            }
        }

        [Fact]
        public void F4SendsTheDeviceVersion()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.Start();
                // The version is taken from the start-up log as the 11 characters after the label,
                // and it must equal bytes 3 to 13 of the reply frame.
                string version = Regex.Match(h.Log(), "device version: (.{11})").Groups[1].Value;
                h.Send(0x03, 0x81, 0xF4);

                byte[] frame = h.Next(f => f[0] == 0x02 && f[1] == 0x8B && f[2] == 0xF1);
                Assert.Equal(version, Encoding.ASCII.GetString(frame, 3, 11));
            }
        }
    }
}
