/*
 * Drives the driver end to end against a SmartCenterServer on loopback and a TestLicenseServer
 * that answers OK. The tests check that discovery turns the hub's device list into entities and
 * managed-device entries, that scenes and hub broadcasts reach the hub or the entities, and that a
 * new instance restores the stored list from the same data directory. Each test builds its hub,
 * licence server and DriverHarness with using, so they are disposed in reverse order. Each also
 * relies on DriverHarness.Connected having already waited for the keypad's button status.
 */
using System.Collections.Concurrent;
using System.Linq;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>Smart Center devices becoming entities of the platform.</summary>
    public class DeviceTests
    {
        [Fact]
        public void Discovery_makes_an_entity_and_a_managed_device_per_supported_device()
        {
            using var hub = DriverHarness.SmartCenter();
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // Controller ids are compared in ordinal string order, so the expected list is root
            // followed by hm1, hm10, hm11 to hm14, then hm2 to hm9, not numeric order.
            Assert.Equal(new[] { "root" }.Concat(Enumerable.Range(1, 14).Select(i => "hm" + i).OrderBy(id => id, System.StringComparer.Ordinal)),
                driver.Controller.ControllerIds);
            // Fifteen hub devices with one unsupported leaves exactly the fourteen hm entities
            // counted in the controller ids above.
            Assert.Equal("15 dispositivos (1 sem suporte)", driver.Value("root", "devices"));
            string managed = driver.Value("root", "platform:managedDevices");
            // Each managed-device entry is keyed by controller id and carries the category, the
            // label and the hub id as serial number, as hm6 shows with serial 6.
            Assert.Contains("hm6: {uxCategory: Hvac, name: Office AC, manufacturer: Home Manager, model: Condicionador de Ar, serialNumber: 6}", managed);
            Assert.Contains("hm7: {uxCategory: Thermostat", managed);
            Assert.Contains("hm14: {uxCategory: GarageDoor", managed);
            // hm13, the keypad in EntityTests, has no closer category and is listed as Other.
            Assert.Contains("hm13: {uxCategory: Other", managed);
            // The dimmer hm2 is ready and already holds the level the hub reported at connection.
            Assert.Equal("true", driver.Value("hm2", "readyIndicator:isReady"));
            Assert.Equal("40", driver.Value("hm2", "level"));
            // What the entity set before it started is sent when it starts.
            Assert.Contains("hm2 deviceLabel = Living Dimmer", driver.Notices);
            Assert.Contains("hm2 hmDeviceInfo = " + driver.Value("hm2", "hmDeviceInfo"), driver.Notices);
        }

        [Fact]
        public void A_scene_runs_through_the_platform_command()
        {
            var hubLog = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: hubLog);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // runScene on root with value 15 is written to the hub as an id-15 line with VALOR=X;
            // the hub log is polled because the write is asynchronous.
            driver.Run("root", "runScene", "value=15");
            driver.WaitFor(() => hubLog.Any(l => l.EndsWith("< #ID=15,VALOR=X")));
        }

        [Fact]
        public void Offline_rename_and_refreshids_from_the_hub_reach_the_entities()
        {
            var hubLog = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: hubLog);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // An ERROR for id 1 marks hm1 offline, and the next status for it both brings it back
            // online and applies the ON state.
            hub.Broadcast("#ID=1,ERROR");
            driver.WaitValue("hm1", "onlineIndicator:isOnline", "false");
            hub.Broadcast("#ID=1,STATUS=ON");
            driver.WaitValue("hm1", "onlineIndicator:isOnline", "true");
            driver.WaitValue("hm1", "isOn", "true");

            // A rename reaches the entity label and the managed-device entry separately, hence the
            // second wait for the entry to be rebuilt.
            hub.Broadcast("#ID=1,NEWNAME=Porch");
            driver.WaitValue("hm1", "deviceLabel", "Porch");
            driver.WaitFor(() => driver.Value("root", "platform:managedDevices").Contains("hm1: {uxCategory: Light, name: Porch"));

            // REFRESHIDS sent as id 0 makes the driver ask for the whole list again, so two LIST
            // requests means the one made at connection plus this one.
            hub.Broadcast("#ID=0,REFRESHIDS");
            driver.WaitFor(() => hubLog.Count(l => l.EndsWith("< #ID=ALL,VALOR=LIST")) == 2);
        }

        [Fact]
        public void The_list_is_restored_by_a_new_instance_and_refresh_list_prunes_what_the_hub_lost()
        {
            // The first driver only fills the data directory; disposing it at the end of the using
            // block leaves its stored device list on disk for the next instance.
            string dataDir;
            using (var hub = DriverHarness.SmartCenter())
            using (var license = new TestLicenseServer(200, "OK"))
            using (var first = DriverHarness.Connected(hub, license))
                dataDir = first.DataDir;

            // This hub drops the devices.txt line starting with 14|, so device 14 no longer exists
            // on the hub.
            using var smaller = DriverHarness.SmartCenter(keep: line => !line.StartsWith("14|"));
            using var license2 = new TestLicenseServer(200, "OK");
            // Passing the kept data directory reuses the earlier store instead of copying fresh
            // data.
            using var driver = new DriverHarness(dataDir);
            driver.Configure("host=127.0.0.1", "port=" + smaller.Port, "licenseServer=" + license2.Url);
            // Restored from the store before the connection comes up.
            Assert.Equal("Garage Gate", driver.Value("hm14", "deviceLabel"));

            driver.WaitValue("root", "license", "Ok");
            driver.WaitValue("root", "status", "Conectado");
            // refreshList rereads the list: the devices text first shows the reading message, and
            // once hm14 is pruned from controllers and managed devices the count drops to 14 with
            // one unsupported.
            driver.Run("root", "refreshList");
            driver.WaitValue("root", "devices", "Lendo a lista de dispositivos...");
            // This wait allows 10000 ms instead of the default 8000.
            driver.WaitFor(() => !driver.Controller.ControllerIds.Contains("hm14"), 10000);
            driver.WaitFor(() => !driver.Value("root", "platform:managedDevices").Contains("hm14"));
            driver.WaitValue("root", "devices", "14 dispositivos (1 sem suporte)");
        }
    }
}
