/*
 * Runs a local named-pipe server that reports every hardware sensor found by LibreHardwareMonitor
 * as a JSON tree. Main opens the Computer, warms up its sensors, then serves clients one at a
 * time; each connection receives a single length-prefixed snapshot before the pipe is closed and a
 * new one is created. Snapshots come from a short-lived cache, so reconnects within half a second
 * reuse the same bytes instead of polling the hardware again. Update and serialization failures
 * are swallowed per item, so one faulty sensor or device drops out of the tree rather than
 * breaking the reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;

namespace LHMMonitorAddon
{
    internal static class Program
    {
        private const string DefaultPipeName = "LHMMonitorAddonPipe";
        /// <summary>
        /// Sensors are updated this many times before the first client is served.
        /// </summary>
        private const int WarmupPassCount = 2;
        /// <summary>
        /// At 10,000 ticks per millisecond this window is 5,000,000 ticks; see GetPayloadBytes.
        /// </summary>
        private const int SnapshotCacheWindowMs = 500;
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// The cached bytes and their build time are read and written only under PayloadLock.
        /// </summary>
        private static byte[] _cachedPayloadBytes;
        private static long _cachedPayloadTicks;
        private static readonly object PayloadLock = new object();
        /// <summary>
        /// Lifts the serializer's default length limit so a large sensor tree still serializes.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };

        private static int Main(string[] args)
        {
            try
            {
                string pipeName = GetPipeName(args);
                Computer computer = CreateComputer();

                try
                {
                    // Close runs in the finally block even if Open, warm-up or the server throws,
                    // so hardware access is released on any exit.
                    computer.Open();
                    WarmUpComputer(computer);
                    RunServer(pipeName, computer);
                }
                finally
                {
                    computer.Close();
                }

                return 0;
            }
            catch (Exception ex)
            {
                // The write to stderr is wrapped separately so a failure there still lets the
                // method return exit code 1.
                try
                {
                    Console.Error.WriteLine(ex.ToString());
                }
                catch
                {
                }

                return 1;
            }
        }

        private static Computer CreateComputer()
        {
            return new Computer
            {
                IsBatteryEnabled = true,
                IsControllerEnabled = true,
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsNetworkEnabled = true,
                IsPowerMonitorEnabled = true,
                IsPsuEnabled = true,
                IsStorageEnabled = true
            };
        }

        private static string GetPipeName(string[] args)
        {
            // The loop stops one short of the end, so a trailing "--pipe" with no value is
            // ignored. A blank value is skipped and a later "--pipe" can still match; for example,
            // ["--pipe", "  x "] gives "x".
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], "--pipe", StringComparison.OrdinalIgnoreCase))
                {
                    string value = args[i + 1].Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }

            return DefaultPipeName;
        }

        private static void RunServer(string pipeName, Computer computer)
        {
            // Each pass builds a fresh single-instance pipe, serves one client and disposes the
            // pipe. Errors from creating or waiting on the pipe are not caught here and end the
            // server through Main.
            while (true)
            {
                using (NamedPipeServerStream pipe = CreatePipeServer(pipeName))
                {
                    pipe.WaitForConnection();

                    try
                    {
                        // A client that disconnects mid-write throws here; swallowing it keeps the
                        // loop serving later clients.
                        WriteSnapshot(pipe, computer);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void WarmUpComputer(Computer computer)
        {
            for (int pass = 0; pass < WarmupPassCount; pass++)
            {
                foreach (IHardware hardware in computer.Hardware)
                {
                    TryUpdateHardware(hardware);
                }

                // The 120 ms pause comes only between passes, so two passes sleep once.
                if (pass + 1 < WarmupPassCount)
                {
                    Thread.Sleep(120);
                }
            }
        }

        private static NamedPipeServerStream CreatePipeServer(string pipeName)
        {
            // Output-only byte stream with one instance allowed, a 4096-byte input buffer and a 1
            // MiB output buffer.
            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.None,
                4096,
                1048576,
                CreatePipeSecurity());
        }

        private static PipeSecurity CreatePipeSecurity()
        {
            // On non-Windows platforms no security object is built and null is passed to the pipe
            // constructor.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return null;
            }

            PipeSecurity security = new PipeSecurity();
            // Applies an access-control list given in SDDL form to the pipe.
            security.SetSecurityDescriptorSddlForm("D:(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;OW)(A;;GA;;;AU)");
            return security;
        }

        private static void WriteSnapshot(Stream pipe, Computer computer)
        {
            byte[] payloadBytes = GetPayloadBytes(computer);
            // The 4-byte length prefix uses the machine's byte order; a 1,234-byte payload is sent
            // as four length bytes followed by 1,234 JSON bytes.
            byte[] lengthBytes = BitConverter.GetBytes(payloadBytes.Length);
            pipe.Write(lengthBytes, 0, lengthBytes.Length);
            pipe.Write(payloadBytes, 0, payloadBytes.Length);
            pipe.Flush();
        }

        private static byte[] GetPayloadBytes(Computer computer)
        {
            // The time is read before taking the lock. A build at t = 0 is reused by a request at
            // 300 ms, while a request at 600 ms rebuilds and restarts the window.
            long nowTicks = DateTime.UtcNow.Ticks;
            lock (PayloadLock)
            {
                // An empty or missing cache always forces a rebuild.
                if (_cachedPayloadBytes != null &&
                    _cachedPayloadBytes.Length > 0 &&
                    (nowTicks - _cachedPayloadTicks) <= SnapshotCacheWindowMs * TimeSpan.TicksPerMillisecond)
                {
                    return _cachedPayloadBytes;
                }

                _cachedPayloadBytes = BuildPayloadBytes(computer);
                _cachedPayloadTicks = nowTicks;
                return _cachedPayloadBytes;
            }
        }

        private static byte[] BuildPayloadBytes(Computer computer)
        {
            string json = Serializer.Serialize(BuildPayload(computer));
            return Utf8NoBom.GetBytes(json);
        }

        /// <summary>
        /// Each top-level hardware item is updated just before its node is built, so the snapshot
        /// reflects readings taken during this call.
        /// </summary>
        private static Dictionary<string, object> BuildPayload(Computer computer)
        {
            List<object> nodes = new List<object>();

            foreach (IHardware hardware in computer.Hardware)
            {
                TryUpdateHardware(hardware);
                nodes.Add(BuildHardwareNode(hardware));
            }

            // The root node is a fixed "Computer" entry holding one node per hardware item.
            return new Dictionary<string, object>
            {
                { "Text", "Computer" },
                { "Children", nodes }
            };
        }

        private static void TryUpdateHardware(IHardware hardware)
        {
            try
            {
                UpdateHardware(hardware);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update errors are swallowed so sub-hardware is still refreshed. Errors while enumerating
        /// SubHardware escape to the TryUpdateHardware wrapper, which stops the rest of that
        /// subtree.
        /// </summary>
        private static void UpdateHardware(IHardware hardware)
        {
            if (hardware == null)
            {
                return;
            }

            try
            {
                hardware.Update();
            }
            catch
            {
            }

            foreach (IHardware child in hardware.SubHardware)
            {
                TryUpdateHardware(child);
            }
        }

        private static Dictionary<string, object> BuildHardwareNode(IHardware hardware)
        {
            // Sensors are added before sub-hardware nodes. Each add is guarded, so a failing
            // sensor or subtree is left out while its siblings remain.
            List<object> children = new List<object>();

            if (hardware != null)
            {
                foreach (ISensor sensor in hardware.Sensors)
                {
                    try
                    {
                        children.Add(BuildSensorNode(sensor));
                    }
                    catch
                    {
                    }
                }

                foreach (IHardware subHardware in hardware.SubHardware)
                {
                    try
                    {
                        children.Add(BuildHardwareNode(subHardware));
                    }
                    catch
                    {
                    }
                }
            }

            // A null hardware gives empty strings and no children. Identifier and HardwareId both
            // carry the hardware identifier, and ImageURL carries the hardware type's text.
            return new Dictionary<string, object>
            {
                { "Text", hardware == null ? string.Empty : SafeString(hardware.Name) },
                { "Identifier", hardware == null ? string.Empty : SafeString(hardware.Identifier) },
                { "HardwareId", hardware == null ? string.Empty : SafeString(hardware.Identifier) },
                { "ImageURL", hardware == null ? string.Empty : SafeString(hardware.HardwareType) },
                { "Children", children }
            };
        }

        /// <summary>
        /// Sensor nodes are leaves with an empty Children list. HardwareId and ImageURL come from
        /// the sensor's owning hardware, not from the sensor itself.
        /// </summary>
        private static Dictionary<string, object> BuildSensorNode(ISensor sensor)
        {
            IHardware hardware = sensor == null ? null : sensor.Hardware;

            return new Dictionary<string, object>
            {
                { "Text", sensor == null ? string.Empty : SafeString(sensor.Name) },
                { "Type", sensor == null ? string.Empty : SafeString(sensor.SensorType) },
                { "Value", FormatValue(sensor) },
                { "Identifier", sensor == null ? string.Empty : SafeString(sensor.Identifier) },
                { "HardwareId", hardware == null ? string.Empty : SafeString(hardware.Identifier) },
                { "ImageURL", hardware == null ? string.Empty : SafeString(hardware.HardwareType) },
                { "Children", new List<object>() }
            };
        }

        private static string SafeString(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        private static string FormatValue(ISensor sensor)
        {
            // A null sensor, a throwing Value getter and a reading with no value all yield an
            // empty string rather than a number.
            if (sensor == null)
            {
                return string.Empty;
            }

            float? raw;
            try
            {
                raw = sensor.Value;
            }
            catch
            {
                return string.Empty;
            }

            if (!raw.HasValue)
            {
                return string.Empty;
            }

            float value = raw.Value;

            // Formats use the current culture, so the decimal separator follows the machine's
            // settings. "0.#" rounds 45.06 to "45.1 °C" and shows 45.0 as "45 °C"; "0.###" turns a
            // voltage of 1.23456 into "1.235 V".
            switch (sensor.SensorType)
            {
                case SensorType.Temperature:
                    return string.Format("{0:0.#} °C", value);
                case SensorType.Load:
                case SensorType.Control:
                case SensorType.Level:
                case SensorType.Humidity:
                    return string.Format("{0:0.#} %", value);
                case SensorType.Fan:
                    // Fan speed is rounded to a whole number, so 1234.6 becomes "1235 RPM".
                    return string.Format("{0:0} RPM", value);
                case SensorType.Clock:
                    return string.Format("{0:0.#} MHz", value);
                case SensorType.Voltage:
                    return string.Format("{0:0.###} V", value);
                case SensorType.Current:
                    return string.Format("{0:0.###} A", value);
                case SensorType.Power:
                    return string.Format("{0:0.###} W", value);
                case SensorType.Flow:
                    return string.Format("{0:0.###} L/h", value);
                case SensorType.Factor:
                    return string.Format("{0:0.###}", value);
                case SensorType.Throughput:
                    return string.Format("{0:0.###} B/s", value);
                case SensorType.Data:
                    return string.Format("{0:0.###} GB", value);
                case SensorType.SmallData:
                    return string.Format("{0:0.###} MB", value);
                case SensorType.TimeSpan:
                    return string.Format("{0:0.###} s", value);
                case SensorType.Energy:
                    return string.Format("{0:0.###} mWh", value);
                case SensorType.Noise:
                    return string.Format("{0:0.###} dBA", value);
                case SensorType.Conductivity:
                    return string.Format("{0:0.###} uS/cm", value);
                case SensorType.Frequency:
                    return string.Format("{0:0.###} Hz", value);
                default:
                    // Sensor types not listed above get three decimals and no unit.
                    return value.ToString("0.###");
            }
        }
    }
}
