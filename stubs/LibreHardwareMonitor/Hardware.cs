// Replacement for LibreHardwareMonitorLib, which no package registry here serves. It offers only
// the members this project calls, and reads the sensors from Linux hwmon: the folder named by the
// environment variable HWMON_ROOT, default /sys/class/hwmon.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Motherboard,
        Cpu,
        Memory,
        GpuNvidia,
        GpuAti,
        GpuIntel
    }

    public enum SensorType
    {
        Temperature,
        Control
    }

    public interface IParameter
    {
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
        float? Max { get; }
    }

    public class Computer : IComputer
    {
        public bool IsMotherboardEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }

        public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

        /// <summary>
        /// One hardware per CPU, GPU or memory chip; every other chip is a sub-hardware of one
        /// motherboard hardware.
        /// </summary>
        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
            List<IHardware> hardware = new List<IHardware>();
            List<IHardware> chips = new List<IHardware>();
            string[] folders = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
            foreach (string folder in folders.OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal))
            {
                string chip = File.Exists(Path.Combine(folder, "name")) ? File.ReadAllText(Path.Combine(folder, "name")).Trim() : Path.GetFileName(folder);
                HardwareType type = TypeOf(chip);
                HwmonHardware hw = new HwmonHardware(chip, type, HwmonHardware.ReadSensors(chip, folder), new IHardware[0]);
                if (type == HardwareType.Motherboard)
                {
                    if (IsMotherboardEnabled)
                        chips.Add(hw);
                }
                else if (type == HardwareType.Cpu ? IsCpuEnabled : type == HardwareType.Memory ? IsMemoryEnabled : IsGpuEnabled)
                {
                    hardware.Add(hw);
                }
            }
            if (chips.Count > 0)
                hardware.Insert(0, new HwmonHardware("Motherboard", HardwareType.Motherboard, new ISensor[0], chips.ToArray()));
            Hardware = hardware;
        }

        private static HardwareType TypeOf(string chip)
        {
            switch (chip)
            {
                case "coretemp":
                case "k10temp":
                    return HardwareType.Cpu;
                case "amdgpu":
                case "radeon":
                    return HardwareType.GpuAti;
                case "nouveau":
                    return HardwareType.GpuNvidia;
                case "i915":
                    return HardwareType.GpuIntel;
                case "jc42":
                case "spd5118":
                    return HardwareType.Memory;
                default:
                    return HardwareType.Motherboard;
            }
        }

        public void Close()
        {
            Hardware = new List<IHardware>();
        }

        /// <summary>
        /// Starts every sensor's Max again from its current value.
        /// </summary>
        public void Reset()
        {
            foreach (HwmonSensor sensor in AllHardware(Hardware).SelectMany(hw => hw.Sensors))
                sensor.Max = sensor.Value;
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hw in Hardware)
                hw.Accept(visitor);
        }

        public string GetReport()
        {
            StringBuilder report = new StringBuilder();
            foreach (HwmonHardware hw in AllHardware(Hardware))
            {
                report.AppendLine(hw.Name + " (" + hw.HardwareType + ")");
                foreach (ISensor sensor in hw.Sensors)
                    report.AppendLine("  " + sensor.Name + " (" + sensor.SensorType + "): " + sensor.Value + " max " + sensor.Max);
            }
            return report.ToString();
        }

        private static IEnumerable<IHardware> AllHardware(IEnumerable<IHardware> hardware)
        {
            return hardware.SelectMany(hw => new[] { hw }.Concat(AllHardware(hw.SubHardware)));
        }
    }

    internal class HwmonHardware : IHardware
    {
        public HwmonHardware(string name, HardwareType type, ISensor[] sensors, IHardware[] subHardware)
        {
            Name = name;
            HardwareType = type;
            Sensors = sensors;
            SubHardware = subHardware;
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public IHardware[] SubHardware { get; }
        public ISensor[] Sensors { get; }

        /// <summary>
        /// tempK_input (millidegrees C) and fanK_input (RPM), each named by its tempK_label or
        /// fanK_label, else by the chip and the file, for example "nct6775 fan1".
        /// </summary>
        public static ISensor[] ReadSensors(string chip, string folder)
        {
            List<ISensor> sensors = new List<ISensor>();
            foreach (string input in Directory.GetFiles(folder, "*_input").OrderBy(f => f.Length).ThenBy(f => f, StringComparer.Ordinal))
            {
                string file = Path.GetFileName(input);
                string prefix = file.Substring(0, file.Length - "_input".Length);
                string label = Path.Combine(folder, prefix + "_label");
                string name = File.Exists(label) ? File.ReadAllText(label).Trim() : chip + " " + prefix;
                // Fan speeds in RPM get SensorType.Control here, while LibreHardwareMonitor gives
                // fan speeds SensorType.Fan and keeps Control for duty percentages.
                if (prefix.StartsWith("temp"))
                    sensors.Add(new HwmonSensor(name, SensorType.Temperature, input, 1000));
                else if (prefix.StartsWith("fan"))
                    sensors.Add(new HwmonSensor(name, SensorType.Control, input, 1));
            }
            return sensors.ToArray();
        }

        public void Update()
        {
            foreach (HwmonSensor sensor in Sensors)
                sensor.Update();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    internal class HwmonSensor : ISensor
    {
        private readonly string file;
        private readonly float scale;

        public HwmonSensor(string name, SensorType type, string file, float scale)
        {
            Name = name;
            SensorType = type;
            this.file = file;
            this.scale = scale;
        }

        public SensorType SensorType { get; }
        public string Name { get; }
        public float? Value { get; private set; }
        public float? Max { get; set; }

        public void Update()
        {
            try
            {
                Value = float.Parse(File.ReadAllText(file).Trim(), CultureInfo.InvariantCulture) / scale;
                if (Max == null || Value > Max)
                    Max = Value;
            }
            catch (IOException)
            {
                Value = null;
            }
        }
    }
}
