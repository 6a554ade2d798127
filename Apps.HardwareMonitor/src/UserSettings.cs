using System.IO;

namespace Apps.HardwareMonitor.Properties
{
    /// <summary>
    /// The VID and PID the window opens the device with, kept in config.ini as Name=value lines.
    /// The defaults are the IDs the backend opens.
    /// </summary>
    public class UserSettings
    {
        public int VidVal { get; set; } = 0x0416;
        public int PidVal { get; set; } = 0x1100;

        public UserSettings Read(string path)
        {
            UserSettings settings = new UserSettings();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                int value;
                if (pair.Length < 2 || !int.TryParse(pair[1].Trim(), out value))
                    continue;
                if (pair[0].Trim() == "VidVal")
                    settings.VidVal = value;
                else if (pair[0].Trim() == "PidVal")
                    settings.PidVal = value;
            }
            return settings;
        }

        public void Save(string path)
        {
            File.WriteAllLines(path, new[] { "VidVal=" + VidVal, "PidVal=" + PidVal });
        }
    }
}
