/*
 * Exercises each device kind end to end: commands run through DriverHarness.Run must appear in the
 * hub server's log as lines the hub read, and statuses the hub broadcasts must show up as entity
 * properties and raised events. Every test starts from DriverHarness.Connected with a fresh hub,
 * licence server and data copy, and entity hmN talks to hub id N. Both directions are
 * asynchronous, so each check polls with WaitFor, WaitValue or WaitNotice. Count snapshots event
 * totals before an action so that events raised at startup are not mistaken for the ones under
 * test.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    /// <summary>Each entity kind from its commands to the Smart Center stand-in and back from its statuses.</summary>
    public class EntityTests
    {
        /// <summary>The hub read this line.</summary>
        private static bool Read(ConcurrentQueue<string> log, string line) => log.Any(l => l.EndsWith("< " + line));

        /// <summary>
        /// Counts exact notice matches, so a test can wait for one more occurrence of an event than
        /// it saw before acting.
        /// </summary>
        private static int Count(DriverHarness driver, string notice) => driver.Notices.Count(n => n == notice);

        [Fact]
        public void Lights_relay_dimmer_rgb_and_rgbi()
        {
            var log = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: log);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // hm1 is a relay: turnOn sends VALOR=ON and toggle sends INV, and isOn follows the
            // status the hub answers with.
            driver.Run("hm1", "turnOn");
            driver.WaitFor(() => Read(log, "#ID=1,VALOR=ON"));
            driver.WaitValue("hm1", "isOn", "true");
            driver.Run("hm1", "toggle");
            driver.WaitFor(() => Read(log, "#ID=1,VALOR=INV"));
            driver.WaitValue("hm1", "isOn", "false");

            // Only the last level of the burst goes out, rounded (63 → 65), and the hub's status shows it.
            driver.Run("hm2", "setLevel", "value=47");
            driver.Run("hm2", "setLevel", "value=63");
            driver.WaitValue("hm2", "level", "65");
            Assert.True(Read(log, "#ID=2,VALOR=65"));
            // 47 would have gone out as 45, so its absence shows the first level of the burst was
            // dropped rather than sent.
            Assert.False(Read(log, "#ID=2,VALOR=45"));
            // A fade drops the slider level still waiting to go out.
            driver.Run("hm2", "setLevel", "value=80");
            // The fade sends level and duration together, 1.5 seconds going out as TIME=1500
            // milliseconds.
            driver.Run("hm2", "setLevelWithFade", "level=30", "fadeSeconds=1.5");
            driver.WaitFor(() => Read(log, "#ID=2,VALOR=30,TIME=1500"));
            // The half-second sleep gives a still-pending slider level time to go out, so the next
            // assertion shows it was dropped and not just late.
            Thread.Sleep(500);
            Assert.False(Read(log, "#ID=2,VALOR=80"));
            driver.WaitValue("hm2", "level", "30");

            // hm3 sends a level prefix of 80 and the hex colour joined by an underscore; the color
            // property then shows the name the hub reports back, b, not the hex sent.
            driver.Run("hm3", "setColorHex", "value=#1020F0");
            driver.WaitFor(() => Read(log, "#ID=3,VALOR=80_#1020F0"));
            driver.WaitValue("hm3", "color", "b");
            // hm4 takes a named colour directly, sent with a 50 prefix and shown back unchanged.
            driver.Run("hm4", "setColor", "value=g");
            driver.WaitFor(() => Read(log, "#ID=4,VALOR=50_g"));
            driver.WaitValue("hm4", "color", "g");
        }

        [Fact]
        public void Shade_open_close_stop_toggle_and_inverted_debounced_position()
        {
            var log = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: log);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);
            // Entity position 0 at the start corresponds to the hub's closed value, since the
            // hub's scale runs opposite to the entity's.
            Assert.Equal("0", driver.Value("hm5", "position"));

            // Toggle shows nothing by itself: the hub's 0 (open) comes back as position 100.
            driver.Run("hm5", "toggle");
            driver.WaitFor(() => Read(log, "#ID=5,VALOR=INV"));
            driver.WaitValue("hm5", "position", "100");
            driver.Run("hm5", "close");
            // close sends VALOR=100 and open VALOR=0, the inverse of the entity position they
            // produce.
            driver.WaitFor(() => Read(log, "#ID=5,VALOR=100"));
            driver.WaitValue("hm5", "isOpen", "false");
            driver.Run("hm5", "stop");
            driver.WaitFor(() => Read(log, "#ID=5,VALOR=STP"));
            driver.Run("hm5", "open");
            driver.WaitFor(() => Read(log, "#ID=5,VALOR=0"));
            driver.WaitValue("hm5", "isOpen", "true");

            // Two quick positions coalesce and only 30 goes out: the hub's STATUS=70 is 100 - 30,
            // and 80, which would be 100 - 20, never appears.
            driver.Run("hm5", "setPosition", "value=20");
            driver.Run("hm5", "setPosition", "value=30");
            driver.WaitFor(() => log.Any(l => l.EndsWith("> #ID=5,STATUS=70")));
            driver.WaitValue("hm5", "position", "30");
            Assert.False(Read(log, "#ID=5,VALOR=80"));
        }

        [Fact]
        public void Air_conditioner_and_floor_thermostat_power_mode_setpoints_and_commands()
        {
            var log = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: log);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // For the air conditioner hm6, powerOn sends the mode Cool, raises turnedOn, and
            // hvacMode follows once the hub replies.
            driver.Run("hm6", "powerOn");
            driver.WaitFor(() => Read(log, "#ID=6,VALOR=Cool"));
            driver.WaitNotice("hm6 turnedOn = raised");
            driver.WaitValue("hm6", "hvacMode", "Cool");
            driver.Run("hm6", "setSetpoint", "value=22");
            driver.WaitFor(() => Read(log, "#ID=6,VALOR=22"));
            // For the floor thermostat hm7, mode Off goes out upper-case as OFF, and powerOn sends
            // a setpoint, 24, instead of a mode.
            driver.Run("hm7", "setHvacMode", "value=Off");
            driver.WaitFor(() => Read(log, "#ID=7,VALOR=OFF"));
            driver.WaitNotice("hm7 turnedOff = raised");
            driver.WaitValue("hm7", "isOn", "false");
            driver.Run("hm7", "powerOn");
            driver.WaitFor(() => Read(log, "#ID=7,VALOR=24"));
            driver.WaitNotice("hm7 turnedOn = raised");

            // Steps add up from the pending value and only the last one goes out.
            driver.Run("hm6", "setpointUp");
            // Worked through: hm6 at 22 goes up twice and down once, so only 23 goes out and 24
            // never does; hm7 goes from 24 to 25.
            driver.Run("hm6", "setpointUp");
            driver.Run("hm6", "setpointDown");
            driver.Run("hm7", "setpointUp");
            driver.WaitFor(() => Read(log, "#ID=6,VALOR=23") && Read(log, "#ID=7,VALOR=25"));
            Assert.False(Read(log, "#ID=6,VALOR=24"));
            driver.WaitValue("hm6", "coolSetpoint", "23");
            driver.WaitValue("hm7", "heatSetpoint", "25");

            // A raw command: the hub's OFF status turns the unit off and raises turnedOff.
            driver.Run("hm6", "sendCommand", "value= Off ");
            driver.WaitFor(() => Read(log, "#ID=6,VALOR=Off"));
            driver.WaitNotice("hm6 turnedOff = raised");
            driver.WaitValue("hm6", "hvacMode", "Off");
            driver.Run("hm6", "setHvacMode", "value=Cool");
            // Switching back to Cool raises a second turnedOn, the first being the one from
            // powerOn.
            driver.WaitFor(() => Count(driver, "hm6 turnedOn = raised") == 2);
            driver.WaitValue("hm6", "isOn", "true");
        }

        [Fact]
        public void Sensors_motion_with_timeout_contact_temperature_and_light_level()
        {
            using var hub = DriverHarness.SmartCenter();
            using var license = new TestLicenseServer(200, "OK");
            // A motionDelay of 1 keeps the no-motion timeout short enough to fire inside the
            // default wait.
            using var driver = DriverHarness.Connected(hub, license, "motionDelay=1");

            hub.Broadcast("#ID=10,STATUS=ON");
            driver.WaitNotice("hm10 motionDetected = raised");
            driver.WaitValue("hm10", "isActive", "true");
            driver.WaitValue("hm10", "valueLabel", "Movimento detectado");
            // Totals are taken before OFF so that events raised at startup are not counted.
            int stopped = Count(driver, "hm10 motionStopped = raised"), timeouts = Count(driver, "hm10 noMotionTimeout = raised");
            hub.Broadcast("#ID=10,STATUS=OFF");
            driver.WaitFor(() => Count(driver, "hm10 motionStopped = raised") == stopped + 1);
            // noMotionTimeout does not fire together with motionStopped; it comes later, once the
            // delay has run out.
            Assert.Equal(timeouts, Count(driver, "hm10 noMotionTimeout = raised"));
            driver.WaitFor(() => Count(driver, "hm10 noMotionTimeout = raised") == timeouts + 1);

            // hm11 is a contact: OFF from the hub means opened and ON means closed, with isActive
            // false while closed.
            hub.Broadcast("#ID=11,STATUS=OFF");
            driver.WaitNotice("hm11 opened = raised");
            driver.WaitValue("hm11", "valueLabel", "Aberto");
            int closed = Count(driver, "hm11 closed = raised");
            hub.Broadcast("#ID=11,STATUS=ON");
            driver.WaitFor(() => Count(driver, "hm11 closed = raised") == closed + 1);
            driver.WaitValue("hm11", "isActive", "false");

            int changed = Count(driver, "hm8 temperatureChanged = raised");
            // Temperature keeps its decimal and adds the unit to its label; the raise is counted
            // so an earlier temperatureChanged cannot satisfy the wait.
            hub.Broadcast("#ID=8,STATUS=23.4");
            driver.WaitFor(() => Count(driver, "hm8 temperatureChanged = raised") == changed + 1);
            driver.WaitValue("hm8", "value", "23.4");
            driver.WaitValue("hm8", "valueLabel", "23.4 °C");
            // The light level hm9 shows the hub's 75 as its value and as a percentage in its
            // label.
            hub.Broadcast("#ID=9,STATUS=75");
            driver.WaitValue("hm9", "valueLabel", "Luminosidade 75%");
            driver.WaitValue("hm9", "value", "75");
        }

        [Fact]
        public void Lock_lock_unlock_and_alarm_with_low_battery()
        {
            var log = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: log);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);
            // hm12 starts locked from the status read at connection.
            Assert.Equal("true", driver.Value("hm12", "isLocked"));

            // unlock sends OPN and lock sends CLO; lastAction records that the system acted.
            driver.Run("hm12", "unlock");
            driver.WaitFor(() => Read(log, "#ID=12,VALOR=OPN"));
            driver.WaitNotice("hm12 unlocked = raised");
            driver.WaitValue("hm12", "isLocked", "false");
            driver.WaitValue("hm12", "lastAction", "Aberta pelo sistema");
            int locked = Count(driver, "hm12 locked = raised");
            driver.Run("hm12", "lock");
            driver.WaitFor(() => Read(log, "#ID=12,VALOR=CLO"));
            driver.WaitValue("hm12", "isLocked", "true");
            driver.WaitFor(() => Count(driver, "hm12 locked = raised") == locked + 1);
            // The label after locking is kept to compare with the one a later status produces.
            string closed = driver.Value("hm12", "lastAction");

            // An ALM status ending in 20 raises alarm and batteryLow and reports 20% with a
            // low-battery note, while isLocked stays true.
            hub.Broadcast("#ID=12,STATUS=ALM-X-20");
            driver.WaitNotice("hm12 alarm = raised");
            driver.WaitNotice("hm12 batteryLow = raised");
            driver.WaitValue("hm12", "batteryLabel", "Bateria 20% - bateria baixa");
            Assert.Equal("true", driver.Value("hm12", "isLocked"));
            // The alarm changed nothing, so the same locked status again raises no locked.
            hub.Broadcast("#ID=12,STATUS=CLO-SYS-20");
            // The CLO-SYS status gives the same lastAction as the lock command did, and locked is
            // still counted only once.
            driver.WaitValue("hm12", "lastAction", closed);
            Assert.Equal(locked + 1, Count(driver, "hm12 locked = raised"));
        }

        [Fact]
        public void Trigger_pulse_and_hub_active_inactive_events()
        {
            var log = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: log);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // The garage door hm14 turns hub ON and OFF broadcasts into becameActive and
            // becameInactive.
            hub.Broadcast("#ID=14,STATUS=ON");
            driver.WaitNotice("hm14 becameActive = raised");
            driver.WaitValue("hm14", "isActive", "true");
            hub.Broadcast("#ID=14,STATUS=OFF");
            driver.WaitNotice("hm14 becameInactive = raised");
            driver.WaitValue("hm14", "isActive", "false");

            // The gate reports active during the pulse and stays so after it, until the hub says otherwise.
            hub.Pulse = TimeSpan.FromSeconds(3);
            driver.Run("hm14", "trigger");
            // tileStatus changes before the hub answers, since it is read right after Run with no
            // wait.
            Assert.Equal("Acionado", driver.Value("hm14", "tileStatus"));
            driver.WaitFor(() => Read(log, "#ID=14,VALOR=X"));
            // The counts reach 2 because the broadcast pair above already raised each event once.
            driver.WaitFor(() => Count(driver, "hm14 becameActive = raised") == 2);
            driver.WaitValue("hm14", "tileStatus", "Ativo");
            driver.WaitValue("hm14", "isActive", "true");
            driver.WaitFor(() => Count(driver, "hm14 becameInactive = raised") == 2);
            driver.WaitValue("hm14", "tileStatus", "Inativo");
        }

        [Fact]
        public void Keypad_labels_press_release_click_double_click_and_hold()
        {
            using var hub = DriverHarness.SmartCenter();
            using var license = new TestLicenseServer(200, "OK");
            // clickDelay is set to 300, the window in which the driver tells clicks from double
            // clicks.
            using var driver = DriverHarness.Connected(hub, license, "clickDelay=300");
            Assert.Equal("All On", driver.Value("hm13", "btn1Label"));
            // Button 3 is visible and button 4 is not, so this keypad shows three buttons.
            Assert.Equal("true", driver.Value("hm13", "btn3Visible"));
            Assert.Equal("false", driver.Value("hm13", "btn4Visible"));

            int releases = Count(driver, "hm13 button1Release = raised");
            // A press and release give Press, Release and, once the click window passes with no
            // second press, Click.
            hub.Broadcast("#ID=13,STATUS=1Press");
            hub.Broadcast("#ID=13,STATUS=1Release");
            driver.WaitNotice("hm13 button1Press = raised");
            driver.WaitFor(() => Count(driver, "hm13 button1Release = raised") == releases + 1);
            driver.WaitNotice("hm13 button1Click = raised");

            // Two press-release pairs inside the window become a DoubleClick and add no Click, so
            // the count stays at the one from the previous step.
            foreach (string status in new[] { "1Press", "1Release", "1Press", "1Release" }) hub.Broadcast("#ID=13,STATUS=" + status);
            driver.WaitNotice("hm13 button1DoubleClick = raised");
            Assert.Equal(1, Count(driver, "hm13 button1Click = raised"));

            // A press with no release is reported as Hold, and the button status shows it.
            hub.Broadcast("#ID=13,STATUS=1Press");
            driver.WaitNotice("hm13 button1Hold = raised");
            driver.WaitValue("hm13", "btn1Status", "Segurado");
        }

        [Fact]
        public void Extension_ui_commands_reach_the_hub()
        {
            var log = new ConcurrentQueue<string>();
            using var hub = DriverHarness.SmartCenter(log: log);
            using var license = new TestLicenseServer(200, "OK");
            using var driver = DriverHarness.Connected(hub, license);

            // The extension commands take the same paths as the plain ones: setting isOn to true
            // sends ON, and doCommand turnOff sends OFF.
            driver.Run("hm1", "extension:setPropertyValue", "property=isOn", "value=true");
            driver.WaitFor(() => Read(log, "#ID=1,VALOR=ON"));
            driver.WaitValue("hm1", "isOn", "true");
            driver.Run("hm1", "extension:doCommand", "command=turnOff");
            driver.WaitFor(() => Read(log, "#ID=1,VALOR=OFF"));
            driver.WaitValue("hm1", "isOn", "false");
        }
    }
}
