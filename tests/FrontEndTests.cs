/*
 * Tests LogFeeder's paging and file output, and UserSettings' round trip through Name=value text.
 */
using System.IO;
using System.Linq;
using Apps.HardwareMonitor.Properties;
using Belvitec.Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The front end's rules that run without WPF: its log and its settings.
    /// </summary>
    public class FrontEndTests
    {
        [Fact]
        public void LogFeederGivesTheNewestItemsThenOnlyTheLaterOnes()
        {
            LogFeeder logger = new LogFeeder("GUI", LogMode.ConsolePlusFile);
            var empty = logger.Get(10);
            Assert.Empty(empty.Item1);
            Assert.Null(empty.Item2);

            // Twelve items against a page of ten mean Get drops items 0 and 1 and returns items 2
            // to 11 with the oldest first.
            for (int i = 0; i < 12; i++)
                logger.Info("item " + i);
            var first = logger.Get(10);
            Assert.Equal(Enumerable.Range(2, 10).Select(i => "item " + i), first.Item1.Select(item => item.Value));
            Assert.Equal("item 11", first.Item2.Value.Value);

            // Straight after Get, nothing is newer than its node.
            Assert.Empty(logger.GetUpdates(first.Item2).Item1);
            logger.Warn("item 12");
            logger.Critical("item 13");
            var updates = logger.GetUpdates(first.Item2);
            Assert.Equal(new[] { "item 12", "item 13" }, updates.Item1.Select(item => item.Value));
            Assert.Equal(new[] { LogLevel.Warn, LogLevel.Critical }, updates.Item1.Select(item => item.Level).ToArray());
            Assert.Equal("GUI", updates.Item1[0].Source);
            // The node that GetUpdates returns holds the last item, ready for the next poll.
            Assert.Same(updates.Item1[1], updates.Item2.Value);
        }

        [Fact]
        public void LogFeederWritesEachItemToTheFileNewFileOpened()
        {
            // The random folder keeps test runs apart, and GetLogFile adds a Log folder and a
            // dated file name, which NewFile creates.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), Helper.GetLogFile(""));
            LogFeeder logger = new LogFeeder("GUI", LogMode.ConsolePlusFile);
            logger.Info("before the file");
            logger.NewFile(path);
            logger.Error("in the file");
            logger.Flush();
            logger.CloseFile();
            logger.Info("after the file");

            string text = File.ReadAllText(path);
            Assert.Contains("in the file", text);
            Assert.DoesNotContain("before the file", text);
            Assert.DoesNotContain("after the file", text);
            // Two GetDirectoryName steps climb from the Log folder to the random folder, which is
            // deleted with everything in it.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path)), true);
        }

        [Fact]
        public void UserSettingsReadBackWhatWasSavedAndKeepDefaultsForWhatIsMissing()
        {
            string path = Path.GetTempFileName();
            UserSettings settings = new UserSettings { VidVal = 0x1234, PidVal = 0x5678 };
            settings.Save(path);
            UserSettings read = new UserSettings().Read(path);
            Assert.Equal(0x1234, read.VidVal);
            Assert.Equal(0x5678, read.PidVal);

            // Decimal 4660 is 0x1234. The PidVal line doesn't parse and is skipped, so the default
            // 0x1100 stays.
            File.WriteAllText(path, "VidVal=4660\nPidVal=oops\n");
            read = new UserSettings().Read(path);
            Assert.Equal(4660, read.VidVal);
            Assert.Equal(0x1100, read.PidVal);
            File.Delete(path);
        }
    }
}
