// Stand-in for the LibreHardwareMonitorLib package: the hardware tree's types, with only the members that the bridge calls.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType
    {
        Temperature,
        Load,
        Control,
        Level,
        Humidity,
        Fan,
        Clock,
        Voltage,
        Current,
        Power,
        Flow,
        Factor,
        Throughput,
        Data,
        SmallData,
        TimeSpan,
        Energy,
        Noise,
        Conductivity,
        Frequency
    }

    /// <summary>
    /// Only three members here; the library's enum has many more, such as Motherboard, GpuNvidia
    /// and Storage.
    /// </summary>
    public enum HardwareType
    {
        Cpu,
        Memory,
        Network
    }

    public interface IHardware
    {
        string Name { get; }

        string Identifier { get; }

        HardwareType HardwareType { get; }

        ISensor[] Sensors { get; }

        IHardware[] SubHardware { get; }

        void Update();
    }

    public interface ISensor
    {
        string Name { get; }

        SensorType SensorType { get; }

        float? Value { get; }

        string Identifier { get; }

        IHardware Hardware { get; }
    }

    internal sealed class Sensor : ISensor
    {
        public Sensor(string name, SensorType sensorType, string identifier, IHardware hardware)
        {
            Name = name;
            SensorType = sensorType;
            Identifier = identifier;
            Hardware = hardware;
        }

        public string Name { get; }

        public SensorType SensorType { get; }

        public float? Value { get; set; }

        public string Identifier { get; }

        public IHardware Hardware { get; }
    }

    internal abstract class Hardware : IHardware
    {
        private readonly List<ISensor> _sensors = new List<ISensor>();

        protected Hardware(string name, string identifier, HardwareType hardwareType)
        {
            Name = name;
            Identifier = identifier;
            HardwareType = hardwareType;
        }

        public string Name { get; }

        public string Identifier { get; }

        public HardwareType HardwareType { get; }

        public ISensor[] Sensors => _sensors.ToArray();

        public IHardware[] SubHardware => new IHardware[0];

        public abstract void Update();

        protected Sensor AddSensor(string name, SensorType sensorType, int index)
        {
            Sensor sensor = new Sensor(name, sensorType, Identifier + "/" + sensorType.ToString().ToLowerInvariant() + "/" + index, this);
            _sensors.Add(sensor);
            return sensor;
        }
    }
}
