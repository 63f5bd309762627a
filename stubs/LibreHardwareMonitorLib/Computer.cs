// Stand-in for the LibreHardwareMonitorLib package's Computer: Open finds the hardware that Linux's /proc and /sys let it read.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public sealed class Computer
    {
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsBatteryEnabled { get; set; }

        public bool IsControllerEnabled { get; set; }

        public bool IsCpuEnabled { get; set; }

        public bool IsGpuEnabled { get; set; }

        public bool IsMemoryEnabled { get; set; }

        public bool IsMotherboardEnabled { get; set; }

        public bool IsNetworkEnabled { get; set; }

        public bool IsPowerMonitorEnabled { get; set; }

        public bool IsPsuEnabled { get; set; }

        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        /// <summary>
        /// Only the CPU, memory and network flags take effect in this stub; the library also adds
        /// hardware for other enabled groups, such as GPU, motherboard and storage.
        /// </summary>
        public void Open()
        {
            if (IsCpuEnabled && File.Exists(CpuHardware.StatPath))
            {
                _hardware.Add(new CpuHardware());
            }

            if (IsMemoryEnabled && File.Exists(MemoryHardware.MemInfoPath))
            {
                _hardware.Add(new MemoryHardware());
            }

            if (IsNetworkEnabled && Directory.Exists(NetworkHardware.NetPath))
            {
                foreach (string name in Directory.GetFileSystemEntries(NetworkHardware.NetPath).Select(Path.GetFileName).OrderBy(n => n))
                {
                    if (name != "lo")
                    {
                        _hardware.Add(new NetworkHardware(name));
                    }
                }
            }
        }

        public void Close()
        {
            _hardware.Clear();
        }
    }
}
