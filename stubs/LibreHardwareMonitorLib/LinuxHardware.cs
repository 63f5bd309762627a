// Stand-in for the LibreHardwareMonitorLib package's CPU, memory and network hardware, read from Linux's /proc and /sys.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    internal sealed class CpuHardware : Hardware
    {
        public const string StatPath = "/proc/stat";
        private readonly Dictionary<string, Sensor> _loads = new Dictionary<string, Sensor>();
        private readonly Dictionary<string, long[]> _lastJiffies = new Dictionary<string, long[]>();

        /// <summary>
        /// The library identifies a CPU by its vendor, as /intelcpu/0 or /amdcpu/0; this stub
        /// always uses /cpu/0.
        /// </summary>
        public CpuHardware() : base(ReadModelName(), "/cpu/0", HardwareType.Cpu)
        {
            foreach (string[] fields in ReadCpuLines())
            {
                string name = fields[0] == "cpu" ? "CPU Total" : "CPU Core #" + (int.Parse(fields[0].Substring(3)) + 1);
                _loads[fields[0]] = AddSensor(name, SensorType.Load, _loads.Count);
            }
        }

        public override void Update()
        {
            foreach (string[] fields in ReadCpuLines())
            {
                // user, nice, system, idle, iowait, irq, softirq, steal: guest time is already in user and nice.
                long total = fields.Skip(1).Take(8).Sum(long.Parse);
                long idle = long.Parse(fields[4]) + long.Parse(fields[5]);
                Sensor sensor;
                long[] last;
                if (_loads.TryGetValue(fields[0], out sensor) && _lastJiffies.TryGetValue(fields[0], out last) && total > last[0])
                {
                    sensor.Value = 100f * (total - last[0] - (idle - last[1])) / (total - last[0]);
                }

                _lastJiffies[fields[0]] = new[] { total, idle };
            }
        }

        private static IEnumerable<string[]> ReadCpuLines()
        {
            return File.ReadAllLines(StatPath)
                .Where(line => line.StartsWith("cpu"))
                .Select(line => line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        private static string ReadModelName()
        {
            string line = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name")) : null;
            return line == null ? "CPU" : line.Substring(line.IndexOf(':') + 1).Trim();
        }
    }

    internal sealed class MemoryHardware : Hardware
    {
        public const string MemInfoPath = "/proc/meminfo";
        private const float KilobytesPerGigabyte = 1024f * 1024f;
        private readonly Sensor _load;
        private readonly Sensor _used;
        private readonly Sensor _available;

        public MemoryHardware() : base("Memory", "/ram", HardwareType.Memory)
        {
            _load = AddSensor("Memory", SensorType.Load, 0);
            _used = AddSensor("Memory Used", SensorType.Data, 0);
            _available = AddSensor("Memory Available", SensorType.Data, 1);
        }

        public override void Update()
        {
            string[] lines = File.ReadAllLines(MemInfoPath);
            float total = ReadKilobytes(lines, "MemTotal:");
            float available = ReadKilobytes(lines, "MemAvailable:");
            _load.Value = 100f * (total - available) / total;
            _used.Value = (total - available) / KilobytesPerGigabyte;
            _available.Value = available / KilobytesPerGigabyte;
        }

        private static float ReadKilobytes(string[] lines, string key)
        {
            string line = lines.First(l => l.StartsWith(key));
            return long.Parse(line.Substring(key.Length).Replace("kB", string.Empty).Trim());
        }
    }

    internal sealed class NetworkHardware : Hardware
    {
        public const string NetPath = "/sys/class/net";
        private const float BytesPerGigabyte = 1024f * 1024f * 1024f;
        private readonly string _statisticsPath;
        private readonly Stopwatch _sinceLastUpdate = new Stopwatch();
        private readonly Sensor _upload;
        private readonly Sensor _download;
        private readonly Sensor _uploaded;
        private readonly Sensor _downloaded;
        private long _lastTxBytes;
        private long _lastRxBytes;

        /// <summary>
        /// The library also gives each network adapter a Network Utilization load sensor; this stub
        /// adds only the two speed sensors and the two data sensors.
        /// </summary>
        public NetworkHardware(string name) : base(name, "/nic/" + name, HardwareType.Network)
        {
            _statisticsPath = Path.Combine(NetPath, name, "statistics");
            _upload = AddSensor("Upload Speed", SensorType.Throughput, 0);
            _download = AddSensor("Download Speed", SensorType.Throughput, 1);
            _uploaded = AddSensor("Data Uploaded", SensorType.Data, 0);
            _downloaded = AddSensor("Data Downloaded", SensorType.Data, 1);
        }

        public override void Update()
        {
            long txBytes = long.Parse(File.ReadAllText(Path.Combine(_statisticsPath, "tx_bytes")));
            long rxBytes = long.Parse(File.ReadAllText(Path.Combine(_statisticsPath, "rx_bytes")));
            double seconds = _sinceLastUpdate.Elapsed.TotalSeconds;
            if (seconds > 0)
            {
                _upload.Value = (float)((txBytes - _lastTxBytes) / seconds);
                _download.Value = (float)((rxBytes - _lastRxBytes) / seconds);
            }

            _sinceLastUpdate.Restart();
            _lastTxBytes = txBytes;
            _lastRxBytes = rxBytes;
            _uploaded.Value = txBytes / BytesPerGigabyte;
            _downloaded.Value = rxBytes / BytesPerGigabyte;
        }
    }
}
