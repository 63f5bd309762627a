/*
 * Starts the bridge executable as a separate process and checks what it serves on a named pipe,
 * and calls two private static methods of its Program class through reflection. Each pipe client
 * reads a 4-byte length, then that many bytes of UTF-8 JSON. The JSON is a tree: a root node with
 * Text "Computer", hardware nodes with ImageURL, Identifier and Children, and sensor nodes with
 * Type, Value and HardwareId. WithBridge gives each test its own pipe name and kills the process
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;
using Xunit;

namespace LHMMonitorAddon.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// GetType is called with throwOnError true, so a renamed or missing Program class fails
        /// every test with a load error instead of a null reference later on.
        /// </summary>
        private static readonly Type ProgramType = Assembly.Load("LibreHardwareMonitor.LocalBridge").GetType("LHMMonitorAddon.Program", true);

        [Fact]
        public void ServesASnapshotToOneClientAfterAnotherOnThePipeNamedByTheArgument()
        {
            WithBridge(pipeName =>
            {
                // Two clients in turn check that the bridge listens again after serving a
                // snapshot, rather than stopping after the first client.
                for (int client = 0; client < 2; client++)
                {
                    Dictionary<string, object> root = ReadSnapshot(pipeName);
                    Assert.Equal("Computer", root["Text"]);
                    List<Dictionary<string, object>> hardware = Children(root);
                    // Hardware nodes are picked by ImageURL, which these tests treat as the
                    // hardware type's name, and sensors by their Type text.
                    List<string> cpuLoads = hardware.Where(h => (string)h["ImageURL"] == "Cpu").SelectMany(Children)
                        .Where(s => (string)s["Type"] == "Load").Select(s => (string)s["Value"]).ToList();
                    // Checked before Assert.All, which would pass on an empty list.
                    Assert.NotEmpty(cpuLoads);
                    Assert.All(cpuLoads, value => Assert.EndsWith(" %", value));
                    Assert.Contains(hardware, h => (string)h["ImageURL"] == "Memory" &&
                        Children(h).Any(s => (string)s["Type"] == "Data" && ((string)s["Value"]).EndsWith(" GB")));
                    // Each sensor's HardwareId must match the Identifier of the hardware node it
                    // sits under, at any depth.
                    hardware.ForEach(AssertSensorsBelongTo);
                }
            });
        }

        [Fact]
        public void KeepsServingAfterAClientClosesWithoutReading()
        {
            WithBridge(pipeName =>
            {
                // The client connects and is disposed without reading, so the bridge's write
                // fails; the snapshot read afterwards shows that the bridge survived this.
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                {
                    client.Connect(10000);
                }

                Assert.Equal("Computer", ReadSnapshot(pipeName)["Text"]);
            });
        }

        [Fact]
        public void ReportsAFailedStartOnStandardErrorWithExitCodeOne()
        {
            // "anonymous" is a pipe name that .NET's NamedPipeServerStream rejects, so the bridge
            // fails at startup and the test expects exit code 1 and an exception's name on
            // standard error.
            using (Process bridge = StartBridge("anonymous"))
            {
                // Standard error is read to its end before WaitForExit, so the child process
                // cannot block on a full error pipe while the test waits for it.
                string error = bridge.StandardError.ReadToEnd();
                Assert.True(bridge.WaitForExit(30000));
                Assert.Equal(1, bridge.ExitCode);
                Assert.Contains("Exception", error);
            }
        }

        [Theory]
        [InlineData(new[] { "--pipe", "custom" }, "custom")]
        [InlineData(new[] { "--verbose", "--PIPE", "  spaced  " }, "spaced")]
        [InlineData(new[] { "--pipe", " ", "--pipe", "second" }, "second")]
        [InlineData(new string[0], "LHMMonitorAddonPipe")]
        [InlineData(new[] { "--pipe", "  " }, "LHMMonitorAddonPipe")]
        [InlineData(new[] { "custom", "--pipe" }, "LHMMonitorAddonPipe")]
        public void GetPipeNameTakesTheTrimmedValueAfterPipeOrTheDefault(string[] args, string expected)
        {
            // The string array is wrapped in an object array, so it reaches GetPipeName as one
            // argument instead of being spread over the params.
            Assert.Equal(expected, Invoke("GetPipeName", new object[] { args }));
        }

        [Theory]
        [InlineData(SensorType.Temperature, "1234.6 °C")]
        [InlineData(SensorType.Humidity, "1234.6 %")]
        [InlineData(SensorType.Fan, "1235 RPM")]
        [InlineData(SensorType.Clock, "1234.6 MHz")]
        [InlineData(SensorType.Voltage, "1234.568 V")]
        [InlineData(SensorType.Current, "1234.568 A")]
        [InlineData(SensorType.Power, "1234.568 W")]
        [InlineData(SensorType.Flow, "1234.568 L/h")]
        [InlineData(SensorType.Factor, "1234.568")]
        [InlineData(SensorType.Throughput, "1234.568 B/s")]
        [InlineData(SensorType.Data, "1234.568 GB")]
        [InlineData(SensorType.SmallData, "1234.568 MB")]
        [InlineData(SensorType.TimeSpan, "1234.568 s")]
        [InlineData(SensorType.Energy, "1234.568 mWh")]
        [InlineData(SensorType.Noise, "1234.568 dBA")]
        [InlineData(SensorType.Conductivity, "1234.568 uS/cm")]
        [InlineData(SensorType.Frequency, "1234.568 Hz")]
        [InlineData((SensorType)99, "1234.568")]
        public void FormatValueGivesEachSensorTypeItsUnit(SensorType sensorType, string expected)
        {
            // Setting the invariant culture makes the decimal separator a dot, whatever culture
            // the test machine uses.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, Invoke("FormatValue", new FakeSensor { SensorType = sensorType, Value = 1234.5678f }));
        }

        [Fact]
        public void FormatValueOfASensorWithoutAValueIsEmpty()
        {
            // A null Value must give an empty string, not a unit alone.
            Assert.Equal(string.Empty, Invoke("FormatValue", new FakeSensor { SensorType = SensorType.Load }));
        }

        private static object Invoke(string methodName, params object[] args)
        {
            // Only non-public static methods are found. An exception thrown inside the method
            // reaches the test wrapped in a TargetInvocationException.
            return ProgramType.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static Process StartBridge(string pipeName)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LibreHardwareMonitor.LocalBridge.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Outside Windows the executable runs under mono, with its path quoted so that a base
            // directory containing spaces still works.
            return Process.Start(new ProcessStartInfo(windows ? exe : "mono", (windows ? "" : "\"" + exe + "\" ") + "--pipe " + pipeName)
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
        }

        private static void WithBridge(Action<string> useBridge)
        {
            // The "N" format gives 32 hex digits without hyphens, so parallel runs never share a
            // pipe.
            string pipeName = "LHMMonitorAddonTest" + Guid.NewGuid().ToString("N");
            using (Process bridge = StartBridge(pipeName))
            {
                try
                {
                    useBridge(pipeName);
                }
                finally
                {
                    // The bridge serves until it is stopped, so a bridge still running is killed,
                    // even when the test body throws.
                    if (!bridge.HasExited)
                    {
                        bridge.Kill();
                    }
                }
            }
        }

        // Under Mono a client that connects while the bridge closes the last connection can be reset: try again a few times.
        private static Dictionary<string, object> ReadSnapshot(string pipeName)
        {
            // The loop has no exit condition. It ends by returning a snapshot or, on the fifth
            // attempt, by letting the IOException through because the filter no longer matches.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                    {
                        client.Connect(10000);
                        // The length prefix is decoded in the machine's byte order, which is
                        // little-endian on x86.
                        int length = BitConverter.ToInt32(ReadExactly(client, 4), 0);
                        string json = Encoding.UTF8.GetString(ReadExactly(client, length));
                        // JavaScriptSerializer turns JSON objects into dictionaries and arrays
                        // into an ArrayList, so Children has to cast from a plain IEnumerable.
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    }
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // Read may return fewer bytes than asked for, so the loop continues until count bytes
            // are read. A read of 0 means the pipe closed early.
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
            }

            return buffer;
        }

        private static List<Dictionary<string, object>> Children(Dictionary<string, object> node)
        {
            // A node without a Children key throws KeyNotFoundException.
            return ((IEnumerable)node["Children"]).Cast<Dictionary<string, object>>().ToList();
        }

        private static void AssertSensorsBelongTo(Dictionary<string, object> hardware)
        {
            foreach (Dictionary<string, object> child in Children(hardware))
            {
                // A child with a Type key is a sensor. Any other child is treated as sub-hardware
                // and checked against its own Identifier.
                if (child.ContainsKey("Type"))
                {
                    Assert.Equal(hardware["Identifier"], child["HardwareId"]);
                }
                else
                {
                    AssertSensorsBelongTo(child);
                }
            }
        }

        /// <summary>
        /// Only SensorType and Value can be set. FormatValue is expected to need nothing else.
        /// </summary>
        private sealed class FakeSensor : ISensor
        {
            public string Name => "Fake";

            public SensorType SensorType { get; set; }

            public float? Value { get; set; }

            public string Identifier => "/fake/0";

            public IHardware Hardware => null;
        }
    }
}
