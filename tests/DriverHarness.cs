/*
 * Test scaffolding that loads the driver as a host does, feeds it configuration and commands, and
 * polls its properties until they reach expected values. TestLicenseServer answers every HTTP
 * request with one fixed status and body, and SmartCenter builds a hub server from devices.txt.
 * DriverHarness copies the shipped data folder to a fresh temp directory and creates the
 * controller through HmEntryPoint with itself as logger. It records every property change, event
 * and definition change as a text notice that tests search. Connected configures the licence first
 * and the hub second, then waits until the keypad's first button status is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.HomeManager.CrestronDriver;
using SmartCenter;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>The test's own licence answer, on a free loopback port: every request gets one status and body.</summary>
    public sealed class TestLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Incremented with Interlocked on the listener thread and read through Requests without a
        /// lock, which is fine for a single int.
        /// </summary>
        private int _requests;

        public TestLicenseServer(int status, string body)
        {
            // HttpListener prefixes must end in a slash, hence the trailing / after the port.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // One background thread serves requests one at a time and never keeps the test process
            // alive on its own.
            new Thread(() =>
            {
                // The body is encoded once and the same bytes are written for every response.
                byte[] data = Encoding.UTF8.GetBytes(body);
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        Interlocked.Increment(ref _requests);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { } // listener stopped
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }
        public int Requests => _requests;

        public static int FreePort()
        {
            // Binding port 0 on loopback makes the operating system choose a free port, which is
            // read and then released for the caller to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The driver loaded through HmEntryPoint as a host loads it, with its data directory copied to
    /// a folder of its own, and what it notifies recorded.
    /// </summary>
    public sealed class DriverHarness : IDisposable, IDriverLogger
    {
        /// <summary>
        /// One line per notification, as "id property = value", "id event = raised" or "id
        /// definition = changed"; tests match these exact strings.
        /// </summary>
        public readonly ConcurrentQueue<string> Notices = new ConcurrentQueue<string>();
        /// <summary>
        /// Filled through IDriverLogger.Log; WaitFor prints its last 15 lines when it times out.
        /// </summary>
        public readonly ConcurrentQueue<string> Logged = new ConcurrentQueue<string>();

        public DriverHarness(string dataDir = null, string driverId = "test")
        {
            // With no directory given, shipped data is copied so each instance writes its own
            // store; passing one reuses an earlier instance's store.
            DataDir = dataDir ?? CopyData();
            Controller = new HmEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(driverId, DataDir, this));
            // Handlers are attached after the controller is created, so anything it raises during
            // construction is not recorded.
            Controller.PropertyChanged += (id, property, value) => Notices.Enqueue(id + " " + property + " = " + value);
            Controller.EventRaised += (id, ev) => Notices.Enqueue(id + " " + ev + " = raised");
            Controller.DefinitionChanged += id => Notices.Enqueue(id + " definition = changed");
        }

        public string DataDir { get; }
        public DriverController Controller { get; }

        public static string CopyData()
        {
            // A GUID in the folder name keeps parallel tests from sharing a data directory.
            string dir = Path.Combine(Path.GetTempPath(), "hmdriver-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the subfolder layout of the shipped data folder.
                string target = Path.Combine(dir, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return dir;
        }

        public static SmartCenterServer SmartCenter(int version = 81, ConcurrentQueue<string> log = null, Func<string, bool> keep = null)
        {
            // keep filters devices.txt lines before the server sees them, and with no filter every
            // line is kept; the log callback forwards each server line, and ?. drops them when no
            // queue is given.
            var server = new SmartCenterServer(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "devices.txt")).Where(keep ?? (_ => true)),
                version, line => log?.Enqueue(line));
            server.Start(0);
            return server;
        }

        public IDictionary<string, string> Configure(params string[] pairs)
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            foreach (string pair in pairs)
            {
                // Each pair is split at its first =, so a value may itself contain =; a pair
                // without = makes IndexOf return -1 and Substring throw.
                int equals = pair.IndexOf('=');
                values[pair.Substring(0, equals)] = new DriverEntityValue(pair.Substring(equals + 1));
            }
            return Controller.ApplyConfiguration(values);
        }

        /// <summary>Configures the driver against the stand-in with a licence that says OK, and waits for the devices and their statuses.</summary>
        public static DriverHarness Connected(SmartCenterServer hub, TestLicenseServer license, params string[] more)
        {
            var driver = new DriverHarness();
            // The licence answers before the host is set, so its restart cannot re-read the hub mid-test.
            driver.Configure(new[] { "licenseServer=" + license.Url }.Concat(more).ToArray());
            driver.WaitValue("root", "license", "Ok");
            // licenseServer is passed again alongside host and port, and any extra pairs such as
            // motionDelay go into both calls.
            driver.Configure(new[] { "host=127.0.0.1", "port=" + hub.Port, "licenseServer=" + license.Url }.Concat(more).ToArray());
            // A non-empty btn1Status on hm13 is the sign used for discovery and status reads being
            // finished.
            driver.WaitFor(() => !string.IsNullOrEmpty(driver.Value("hm13", "btn1Status")));
            return driver;
        }

        public string Value(string controllerId, string propertyId)
            => Controller.GetEntity(controllerId)?.GetPropertyValue(propertyId)?.ToString();

        public DriverEntityCommandResult Run(string controllerId, string commandId, params string[] pairs)
        {
            // Same split as Configure; repeating an argument name makes ToDictionary throw.
            var args = pairs.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => new DriverEntityValue(p.Substring(p.IndexOf('=') + 1)));
            DriverEntityCommandResult result = null;
            // The result callback must run before ExecuteCommand returns, otherwise result is
            // still null and the assertion below fails.
            Controller.GetEntity(controllerId).ExecuteCommand(commandId, args, r => result = r);
            Assert.False(result == null || result.IsError, commandId + ": " + result?.ErrorMessage);
            return result;
        }

        /// <summary>Waits until the condition holds, failing after the timeout.</summary>
        public void WaitFor(Func<bool> condition, int milliseconds = 8000)
        {
            // UtcNow keeps the deadline independent of local clock changes; the condition is
            // polled every 20 ms.
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                // On timeout the failure message carries the last 15 driver log lines.
                Assert.True(DateTime.UtcNow < end, "timed out; log:\n" + string.Join("\n", Logged.TakeLast(15)));
                Thread.Sleep(20);
            }
        }

        public void WaitValue(string controllerId, string propertyId, string expected)
            => WaitFor(() => Value(controllerId, propertyId) == expected);

        public void WaitNotice(string notice) => WaitFor(() => Notices.Contains(notice));

        public void Log(string controllerId, LogEntryLevel level, string message) => Logged.Enqueue(level + " " + controllerId + ": " + message);

        /// <summary>
        /// Only the controller is disposed; the data directory stays on disk, which the restore
        /// test in DeviceTests depends on.
        /// </summary>
        public void Dispose() => Controller.Dispose();
    }
}
