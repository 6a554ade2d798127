namespace Apps.HardwareMonitor
{
    /// <summary>
    /// One sensor in a combo box: Index is its place in AllSensors, -1 when it has none.
    /// </summary>
    public class SensorComboItem
    {
        public string Name { get; set; }
        public string Display { get; set; }
        public int Index { get; set; }
        public int Value { get; set; }
    }
}
