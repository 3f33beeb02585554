/*
 * Test fixture that acts as the detector end of the link: it listens on a free loopback port,
 * writes a config pointing the module there, inits and runs one OBDERA and waits for it to
 * connect. Tests then write device lines with Send, read the module's lines with Expect and check
 * the last window each signal raised with HasWindow. The windows map is filled by signal callbacks
 * and read by the test thread, so both sides lock it. As the "Device" collection fixture it is
 * built once for all tests in that collection and disposed after them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PelteTor.Modules.Tests
{
    /// <summary>
    /// Plays the PDA detector on 127.0.0.1 for one running OBDERA (the module's monitor address allows one per process)
    /// </summary>
    public class Device : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint once the
        /// listener has started.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public OBDERA Module { get; } = new OBDERA();
        public TcpClient Client { get; private set; }
        private readonly Dictionary<string, List<double>> windows = new Dictionary<string, List<double>>();

        public Device()
        {
            listener.Start();
            string path = WriteConfig(((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(Module.Init(path, path));
            Module.Signals.ForEach(s => s.SignalReceived += x =>
            {
                lock (windows)
                {
                    // Each event replaces the signal's window with a new list copied from its
                    // Datas, so only the latest window is kept.
                    windows[x.SignalName] = x.Datas.ToList();
                }
            });
            Module.Run();
            Accept();
        }

        public static string WriteConfig(int port)
        {
            // The file is named by port, so the port-1 config written by ModuleTests and this one
            // don't overwrite each other.
            string path = Path.Combine(Path.GetTempPath(), $"obdera-{port}.xml");
            string sources = string.Concat(Enumerable.Range(0, 2).Select(i =>
                $"<SignalProcessorCfg><SignalName>S{i}</SignalName><IntervalTime>500</IntervalTime><RefreshInterval>0.05</RefreshInterval><ChannelID>{i}</ChannelID></SignalProcessorCfg>"));
            File.WriteAllText(path, $"<PDACfg><IP>127.0.0.1</IP><Port>{port}</Port><NetMQTimerInterval>0.2</NetMQTimerInterval>"
                + "<ErrorList><ErrorCfg><ModuleId>1005</ModuleId><ErrorId>2</ErrorId></ErrorCfg></ErrorList>"
                + $"<PDAList><string>AT+PDASTATUS</string></PDAList><SignalSourceCfgList>{sources}</SignalSourceCfgList></PDACfg>");
            return path;
        }

        public void Accept()
        {
            var accept = listener.AcceptTcpClientAsync();
            // Waits up to 10 s; the receive timeout then makes a read in Expect fail with an
            // exception instead of blocking forever.
            Assert.True(accept.Wait(10000), "the module did not connect");
            Client = accept.Result;
            Client.ReceiveTimeout = 10000;
        }

        public void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
            Client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads lines from the module until one equals expected; throws when the read times out
        /// </summary>
        public void Expect(string expected)
        {
            var line = new StringBuilder();
            // Lines that don't match are skipped, and a line ends only at '\n', so expected must
            // carry the full ending, e.g. "AT+PDASTATUS\r\n".
            while (line.ToString() != expected)
            {
                line.Clear();
                int b;
                while ((b = Client.GetStream().ReadByte()) >= 0)
                {
                    line.Append((char)b);
                    if (b == '\n')
                    {
                        break;
                    }
                }
                // ReadByte returns -1 when the module has closed the link.
                Assert.True(b >= 0, $"the link closed before {expected}");
            }
        }

        public bool HasWindow(string signalName, params double[] values)
        {
            lock (windows)
            {
                return windows.TryGetValue(signalName, out var window) && window.SequenceEqual(values);
            }
        }

        /// <summary>
        /// Polls every 20 ms and fails the test once 10 s have passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, $"timed out waiting for {what}");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Client?.Dispose();
            listener.Stop();
        }
    }

    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<Device>
    {
    }
}
