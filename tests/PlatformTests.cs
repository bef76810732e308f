/*
 * Exercises the platform through DriverHarness, which configures the driver with key=value
 * settings and reads entity values by controller id and key, against a test hub and a
 * TestLicenseServer that returns a fixed HTTP status and body. Each test builds the hub, then the
 * licence server, then the driver, with using declarations, so they are disposed in reverse order
 * and the driver goes first. Waits are used wherever the outcome depends on background connection
 * or licence work.
 */
using System.Collections.Concurrent;
using System.Linq;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>The platform entity as a host loads and configures it, against the Smart Center stand-in.</summary>
    public class PlatformTests
    {
        [Fact]
        public void Configured_with_a_licence_it_connects_and_reads_version_and_devices()
        {
            using var hub = DriverHarness.SmartCenter();
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            Assert.Equal("Conectado", driver.Value("root", "status"));
            Assert.Equal("Smart Center HM 81", driver.Value("root", "version"));
            Assert.Equal("Ok", driver.Value("root", "license"));
            Assert.Equal("true", driver.Value("root", "onlineIndicator:isOnline"));
            Assert.Equal("true", driver.Value("root", "readyIndicator:isReady"));
            Assert.Equal("Status", driver.Value("root", "lblStatus"));
            Assert.Contains("^lblReconnect", driver.Value("root", "extension:uiDefinition"));
        }

        [Fact]
        public void A_blank_host_leaves_it_not_configured_and_a_closed_port_shows_the_retry()
        {
            using var driver = new DriverHarness();
            // A host made only of whitespace counts as blank, so Configure returns null and the
            // status asks for an address; the licence stays Unknown because no check has run.
            Assert.Null(driver.Configure("host= ", "language=en"));
            Assert.Equal("Enter the Smart Center IP address - commands blocked (license)", driver.Value("root", "status"));
            Assert.Equal("Unknown", driver.Value("root", "license"));

            // FreePort gives a port with no listener, so the connection is refused and the status
            // moves to the 5 s retry text once that attempt has failed.
            driver.Configure("host=127.0.0.1", "port=" + TestLicenseServer.FreePort());
            driver.WaitValue("root", "status", "Offline, retrying in 5 s - commands blocked (license)");
        }

        [Fact]
        public void A_refused_licence_blocks_commands_and_the_hub_is_not_read()
        {
            var hubLog = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: hubLog);
            using var license = new TestLicenseServer(403, "REVOKED");
            using var driver = new DriverHarness();
            driver.Configure("host=127.0.0.1", "port=" + hub.Port, "licenseServer=" + license.Url);

            driver.WaitValue("root", "license", "Revoked");
            driver.WaitValue("root", "status", "Conectado - comandos bloqueados (licença)");
            // The hub log holds received commands as lines starting with "< "; the absence of any
            // "< #" line shows a refused licence stops every hub query.
            Assert.DoesNotContain(hubLog, line => line.Contains("< #"));
            // Only root is listed, so no device controllers were created from the hub.
            Assert.Equal(new[] { "root" }, driver.Controller.ControllerIds);
        }

        [Fact]
        public void An_outdated_hub_shows_the_version_warning_and_refuses_device_commands()
        {
            var hubLog = new ConcurrentQueue<string>();
            // 70 is the version the hub reports, which the driver treats as too old.
            using var hub = DriverHarness.SmartCenter(70, hubLog);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            Assert.Equal("Smart Center HM 70 - Versão de SW incompatível. Atualize a Smart Center.", driver.Value("root", "version"));
            driver.Run("hm1", "turnOn");
            driver.Run("root", "refreshStatus");
            // Two ALL queries are the one from connecting and the one from refreshStatus; waiting
            // for the second gives turnOn time to be handled before checking that ID=1 was never
            // sent.
            driver.WaitFor(() => hubLog.Count(l => l.EndsWith("< #ID=ALL,VALOR=?")) == 2);
            Assert.DoesNotContain(hubLog, line => line.Contains("#ID=1,VALOR=ON"));
            Assert.Equal("false", driver.Value("hm1", "isOn"));
        }

        [Fact]
        public void Reconnect_and_check_licence_commands_reach_the_hub_and_the_server()
        {
            var hubLog = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: hubLog);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // The request count is captured first so the wait looks for exactly one new licence
            // request.
            int checks = license.Requests;
            driver.Run("root", "checkLicense");
            driver.WaitFor(() => license.Requests == checks + 1);

            // Counting existing connects first makes reconnect show up as exactly one more.
            int connections = hubLog.Count(l => l.EndsWith(" connected"));
            driver.Run("root", "reconnect");
            driver.WaitFor(() => hubLog.Count(l => l.EndsWith(" connected")) == connections + 1);
            driver.WaitValue("root", "status", "Conectado");

            // Disposing the driver closes its socket, so each connection made is matched by one
            // disconnect in the hub log.
            driver.Dispose();
            driver.WaitFor(() => hubLog.Count(l => l.EndsWith(" disconnected")) == connections + 1);
        }

        [Fact]
        public void Switching_language_renotifies_labels_and_refreshes_entities()
        {
            using var hub = DriverHarness.SmartCenter();
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);
            Assert.Equal("Dispositivos", driver.Value("root", "lblDevices"));

            // The earlier checks read Portuguese labels and status; after switching, the driver
            // sends fresh notices in the form "controller key = value" for both root and device
            // labels.
            driver.Configure("language=en");
            driver.WaitNotice("root lblDevices = Devices");
            driver.WaitNotice("hm1 lblPower = Power");
            driver.WaitValue("hm1", "tileStatus", "Off");
            Assert.Equal("Connected", driver.Value("root", "status"));
            // The device summary is reformatted in English with the same counts.
            Assert.Equal("15 devices (1 not supported)", driver.Value("root", "devices"));
        }
    }
}
