/*
 * Tests for the core protocol helpers. They cover how protocol lines and fields are parsed, how
 * type codes map to kinds, how numbers, versions and levels are read and rounded, how devices are
 * built from TYPE messages and round-tripped through serialization, how each device kind's status
 * text is parsed, and which English or Portuguese text is chosen. Every case feeds literal
 * protocol text and compares it with an exact result, so the inline data also spells out the
 * accepted formats. The test classes share no state and need no order.
 */
using System.Linq;
using EvvoNia.HomeManager.Core;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    public class HmProtocolTests
    {
        /// <summary>
        /// The id may be followed by a comma or a semicolon. Key is expected upper-cased ("idev"
        /// gives "IDEV"), while Data keeps everything after the id separator unchanged, key
        /// included.
        /// </summary>
        [Theory]
        [InlineData("#ID=12,IDEV,STATUS=4", 12, "IDEV", "IDEV,STATUS=4")]
        [InlineData("#ID=7;idev,STATUS=ON", 7, "IDEV", "idev,STATUS=ON")]
        public void Parse_ReadsIdKeyAndData(string line, int id, string key, string data)
        {
            HmMessage m = HmProtocol.Parse(line);
            Assert.Equal((id, key, data), (m.Id, m.Key, m.Data));
            Assert.False(m.IsAck);
            Assert.False(m.IsError);
        }

        [Fact]
        public void Parse_AckAndErrorLines()
        {
            // An ACK line has no leading id, so Id is expected to be -1 even though "ID=3" appears
            // later in the line. An ERROR in the data part sets IsError.
            HmMessage ack = HmProtocol.Parse("#ACK,ID=3");
            Assert.True(ack.IsAck);
            Assert.Equal(-1, ack.Id);
            Assert.True(HmProtocol.Parse("#ID=3,IDEV,ERROR").IsError);
        }

        /// <summary>
        /// Null is expected for null, for empty text, for a line without the leading '#', for a
        /// non-numeric id and for an id too large for an int (99999999999). Parse must therefore
        /// return null on overflow instead of throwing.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("ID=1,IDEV")]
        [InlineData("#ID=x,IDEV")]
        [InlineData("#ID=99999999999,IDEV")]
        public void Parse_RejectsOtherLines(string line) => Assert.Null(HmProtocol.Parse(line));

        /// <summary>
        /// STATUS is expected to take the rest of the data, commas included. TYPE stops at the next
        /// comma, and NAME runs to the end, keeping the trailing ';'. "NEWNAME=a" must not match
        /// NAME. An empty value gives "", and an absent field or null data gives null.
        /// </summary>
        [Theory]
        [InlineData("IDEV,STATUS=4,TYPE=ARZ,NAME=Ar Cond. Rack;", "NAME", "Ar Cond. Rack;")]
        [InlineData("IDEV,STATUS=4,TYPE=ARZ,NAME=Ar Cond. Rack;", "TYPE", "ARZ")]
        [InlineData("IDEV,STATUS=4,TYPE=ARZ,NAME=Ar Cond. Rack;", "STATUS", "4,TYPE=ARZ,NAME=Ar Cond. Rack;")]
        [InlineData("X,NEWNAME=a,NAME=b", "NAME", "b")]
        [InlineData("IDEV,NAME=", "NAME", "")]
        [InlineData("IDEV,TYPE=ARZ", "NAME", null)]
        [InlineData(null, "NAME", null)]
        public void Field(string data, string name, string expected) => Assert.Equal(expected, HmProtocol.Field(data, name));

        /// <summary>
        /// Type codes are matched regardless of case ("ldr" gives Switch), and PIR is expected to
        /// map to Shade. Unknown codes and null give Unsupported.
        /// </summary>
        [Theory]
        [InlineData("ldr", HmKind.Switch)]
        [InlineData("DIM", HmKind.Dimmer)]
        [InlineData("RGBI", HmKind.Rgb)]
        [InlineData("GTS", HmKind.Trigger)]
        [InlineData("PIR", HmKind.Shade)]
        [InlineData("HVAC", HmKind.AirConditioner)]
        [InlineData("TMT", HmKind.Thermostat)]
        [InlineData("TMP", HmKind.Temperature)]
        [InlineData("LGT", HmKind.LightSensor)]
        [InlineData("MOV", HmKind.Motion)]
        [InlineData("OPN", HmKind.Contact)]
        [InlineData("BIO", HmKind.Lock)]
        [InlineData("KPD", HmKind.Keypad)]
        [InlineData("SCE", HmKind.Scene)]
        [InlineData("IRZ", HmKind.Unsupported)]
        [InlineData(null, HmKind.Unsupported)]
        public void KindOf(string type, HmKind kind) => Assert.Equal(kind, HmProtocol.KindOf(type));

        /// <summary>
        /// Either a VERSION field or an SW field with an "HM" prefix is accepted, and only the
        /// whole-number part counts ("81.2" gives 81). Non-numeric or overflowing values give null.
        /// </summary>
        [Theory]
        [InlineData("#ID=0,VERSION=81.2", 81)]
        [InlineData("#ID=0,SW=HM79", 79)]
        [InlineData("#ID=0,VERSION=x", null)]
        [InlineData("#ID=0,VERSION=99999999999", null)]
        public void ParseVersion(string line, int? expected) => Assert.Equal(expected, HmProtocol.ParseVersion(HmProtocol.Parse(line)));

        /// <summary>
        /// Off is expected for null, for "off" with surrounding spaces, for zero and for negative
        /// numbers. "ON" counts as on, and so does an RGB status whose level is 80.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData(" off ", false)]
        [InlineData("0", false)]
        [InlineData("-5", false)]
        [InlineData("ON", true)]
        [InlineData("80_#FF8000", true)]
        public void IsOn(string status, bool on) => Assert.Equal(on, HmProtocol.IsOn(status));

        /// <summary>
        /// The first number in the text is read. A comma counts as the decimal point ("21,5" gives
        /// 21.5), and leading text is skipped ("t=-3.5C" gives -3.5). In "1.234,5" reading stops at
        /// the second separator, giving 1.234. A failed read must leave the out value at 0.
        /// </summary>
        [Theory]
        [InlineData("21,5", true, 21.5)]
        [InlineData("t=-3.5C", true, -3.5)]
        [InlineData("1.234,5", true, 1.234)]
        [InlineData("abc", false, 0d)]
        public void TryNumber(string text, bool ok, double value)
        {
            Assert.Equal(ok, HmProtocol.TryNumber(text, out double read));
            Assert.Equal(value, read);
        }

        /// <summary>
        /// The cases fit dropping the fraction and then taking the nearest multiple of 5, clamped
        /// to 0..100. So 42.9 becomes 42 and gives 40, 43 gives 45, 47.9 gives 45, and 48 gives 50.
        /// </summary>
        [Theory]
        [InlineData(42.9, 40)]
        [InlineData(43, 45)]
        [InlineData(47.9, 45)]
        [InlineData(48, 50)]
        [InlineData(98, 100)]
        [InlineData(-10, 0)]
        [InlineData(150, 100)]
        public void RoundDimmer(double level, int expected) => Assert.Equal(expected, HmProtocol.RoundDimmer(level));

        /// <summary>
        /// Unlike the dimmer, the fraction counts here. 62.4 gives 60, but 62.5 (12.5 steps of 5)
        /// gives 65, so a half step rounds up rather than to the even step, which would give 60.
        /// Results are clamped to 0..100.
        /// </summary>
        [Theory]
        [InlineData(62.4, 60)]
        [InlineData(62.5, 65)]
        [InlineData(47.5, 50)]
        [InlineData(-3, 0)]
        [InlineData(101, 100)]
        public void RoundShade(double level, int expected) => Assert.Equal(expected, HmProtocol.RoundShade(level));
    }

    public class HmDeviceTests
    {
        /// <summary>
        /// Flattens the buttons to "number:label" pairs joined by ';' so a whole button list can be
        /// compared as one string.
        /// </summary>
        private static string Buttons(HmDevice d) => string.Join(";", d.Buttons.Select(b => b.Number + ":" + b.Label));

        [Fact]
        public void FromTypeMessage_ReadsFieldsAndButtons()
        {
            // The type is expected upper-cased with its digits dropped ("kpd12" gives "KPD") and
            // the name trimmed. BUTTONS entries are read as E<n>-<number>-<label>: "E1-1" gives
            // button 1 with an empty label, "E2-3-Outra" is not kept because 3 already holds
            // "Luz", and "x" is ignored. The resulting buttons come out ordered by number.
            HmDevice d = HmDevice.FromTypeMessage(HmProtocol.Parse("#ID=12,TYPE=kpd12,DEVICE= Sala ,MODULE=KP4,INPUTS=4,BUTTONS=E1-3-Luz;E1-1;E2-3-Outra;x"));
            Assert.Equal((12, "KPD", "Sala", "KP4", 4), (d.Id, d.Type, d.Name, d.Module, d.Inputs));
            Assert.Equal("1:;3:Luz", Buttons(d));
        }

        [Fact]
        public void FromTypeMessage_KeypadWithoutButtonsGetsOnePerInput()
        {
            // Without MODULE the module is expected to equal the type. Without BUTTONS a keypad
            // gets one unlabeled button per input, numbered from 1.
            HmDevice d = HmDevice.FromTypeMessage(HmProtocol.Parse("#ID=5,TYPE=KPD,INPUTS=3"));
            Assert.Equal("KPD", d.Module);
            Assert.Equal("1:;2:;3:", Buttons(d));
        }

        /// <summary>
        /// An empty TYPE, or the type "12A", must give no device at all.
        /// </summary>
        [Theory]
        [InlineData("#ID=5,TYPE=,INPUTS=3")]
        [InlineData("#ID=5,TYPE=12A")]
        public void FromTypeMessage_WithoutTypeIsNull(string line) => Assert.Null(HmDevice.FromTypeMessage(HmProtocol.Parse(line)));

        [Fact]
        public void SerializeAndDeserialize_RoundTrip()
        {
            // The module, name and label contain '|', ';' and '-', so SameAs only holds if
            // serialization keeps these characters intact through the round trip. The empty label
            // on button 2 must also survive.
            var d = new HmDevice { Id = 9, Type = "KPD", Module = "K|P", Name = "Sala|1;2", Inputs = 2 };
            d.Buttons.Add(new HmButton(1, "Luz-A|b"));
            d.Buttons.Add(new HmButton(2, ""));
            HmDevice back = HmDevice.Deserialize(d.Serialize());
            Assert.True(d.SameAs(back));
        }

        /// <summary>
        /// Both lines must give null rather than throw or return a partial device.
        /// </summary>
        [Theory]
        [InlineData("1|AA==|AA==")]
        [InlineData("x|||||")]
        public void Deserialize_MalformedIsNull(string line) => Assert.Null(HmDevice.Deserialize(line));
    }

    public class StatusTests
    {
        /// <summary>
        /// A status is a level, then '_', then either a #RRGGBB color (key "n") or a color letter.
        /// "R" gives red with key "r", and its level of 250 is clamped to 100. An unknown letter
        /// gives white with a null key, and null gives level 0, white and a null key.
        /// </summary>
        [Theory]
        [InlineData("80_#FF8000", 80, 255, 128, 0, "n")]
        [InlineData("250_R", 100, 255, 0, 0, "r")]
        [InlineData("50_z", 50, 255, 255, 255, null)]
        [InlineData(null, 0, 255, 255, 255, null)]
        public void RgbStatus_Parse(string status, int level, int r, int g, int b, string key)
        {
            RgbStatus s = RgbStatus.Parse(status);
            Assert.Equal((level, r, g, b, key), (s.Level, s.R, s.G, s.B, s.ColorKey));
        }

        /// <summary>
        /// The event code is read regardless of case. The mode is the letters in front of a user
        /// number, a name may follow ';' (an empty name gives null), and the last '-' part is the
        /// battery. "EXT7" gives mode EXT but no user id, while "9" gives an empty mode and no
        /// user. The text is Portuguese when pt is true.
        /// </summary>
        [Theory]
        [InlineData("CLO-BIO1;Ana-90", LockEvent.Locked, "BIO", "1", "Ana", 90, false, "Locked by biometric, user 1 - Ana")]
        [InlineData("opn-COD12;-87", LockEvent.Unlocked, "COD", "12", null, 87, true, "Aberta por senha, usuário 12")]
        [InlineData("OPN-EXT7-50", LockEvent.Unlocked, "EXT", null, null, 50, false, "Unlocked from outside")]
        [InlineData("CLO-9-5", LockEvent.Locked, "", null, null, 5, false, "Locked")]
        [InlineData("INV-BIO1-40", LockEvent.Invalid, "BIO", "1", null, 40, false, "Many invalid identification attempts")]
        [InlineData("ALM-SYS-10", LockEvent.Alarm, "SYS", null, null, 10, true, "Erro na fechadura - status desconhecido")]
        public void LockStatus_ParseAndText(string status, LockEvent ev, string mode, string user, string name, int battery, bool pt, string text)
        {
            LockStatus s = LockStatus.Parse(status);
            Assert.Equal((ev, mode, user, name, (int?)battery), (s.Event, s.Mode, s.UserId, s.UserName, s.Battery));
            Assert.Equal(text, LockStatus.Text(s, pt));
        }

        /// <summary>
        /// An unknown event code, a missing battery part, or null must all give null.
        /// </summary>
        [Theory]
        [InlineData("XYZ-BIO1-10")]
        [InlineData("CLO-BIO1")]
        [InlineData(null)]
        public void LockStatus_OtherTextIsNull(string status) => Assert.Null(LockStatus.Parse(status));

        /// <summary>
        /// A status is a button number followed by an action word, in any case. Closed and press
        /// give Press, Opened and Released give Release, and Click and Hold give their own actions.
        /// An unknown word fails but still reports the button with Release. Text that does not
        /// start with a digit fails with button 0.
        /// </summary>
        [Theory]
        [InlineData("1Closed", true, 1, KeyAction.Press)]
        [InlineData("2press", true, 2, KeyAction.Press)]
        [InlineData("3Opened", true, 3, KeyAction.Release)]
        [InlineData("2Released", true, 2, KeyAction.Release)]
        [InlineData("4RELEASEx", false, 4, KeyAction.Release)]
        [InlineData("5Click", true, 5, KeyAction.Click)]
        [InlineData("6Hold", true, 6, KeyAction.Hold)]
        [InlineData("7Foo", false, 7, KeyAction.Release)]
        [InlineData("X1Closed", false, 0, KeyAction.Release)]
        public void KeypadStatus_TryParse(string status, bool ok, int button, KeyAction action)
        {
            Assert.Equal(ok, KeypadStatus.TryParse(status, out int b, out KeyAction a));
            Assert.Equal((button, action), (b, a));
        }

        /// <summary>
        /// "OFF" gives Off with no setpoint. Otherwise the leading letter picks the mode ("q" gives
        /// Cool, "A" gives Heat) and the digits give the setpoint. Null falls back to Heat with no
        /// setpoint.
        /// </summary>
        [Theory]
        [InlineData("OFF", HvacMode.Off, null)]
        [InlineData("q22", HvacMode.Cool, 22)]
        [InlineData("A24", HvacMode.Heat, 24)]
        [InlineData(null, HvacMode.Heat, null)]
        public void AcStatus_Parse(string status, HvacMode mode, int? setpoint)
        {
            AcStatus s = AcStatus.Parse(status);
            Assert.Equal((mode, setpoint), (s.Mode, s.Setpoint));
        }

        /// <summary>
        /// A status has three '_' parts: the temperature (a comma is allowed as decimal point), the
        /// setpoint (22.5 is expected as 22) and ON/OFF for heating. A setpoint of "off" sets
        /// IsOff, leaves no setpoint and keeps Heating false even when the third part is ON.
        /// </summary>
        [Theory]
        [InlineData("21,5_22_ON", 21.5, 22, false, true)]
        [InlineData("20_22.5_OFF", 20d, 22, false, false)]
        [InlineData("20_off_ON", 20d, null, true, false)]
        public void ThermostatStatus_Parse(string status, double temperature, int? setpoint, bool off, bool heating)
        {
            ThermostatStatus s = ThermostatStatus.Parse(status);
            Assert.Equal(((double?)temperature, setpoint, off, heating), (s.Temperature, s.Setpoint, s.IsOff, s.Heating));
        }

        [Fact]
        public void ThermostatStatus_FewerThanThreePartsIsNull() => Assert.Null(ThermostatStatus.Parse("20_22"));
    }

    public class StringsTests
    {
        /// <summary>
        /// Any "en" tag, in any case and with or without a region, picks English. Other tags and
        /// null fall back to Portuguese.
        /// </summary>
        [Theory]
        [InlineData("en-US", "License")]
        [InlineData("EN", "License")]
        [InlineData("pt-BR", "Licença")]
        [InlineData(null, "Licença")]
        public void For_PicksLanguage(string language, string license) => Assert.Equal(license, Strings.For(language).Label("lblLicense"));

        /// <summary>
        /// Every listed label id must have English text that differs from the id itself. An id that
        /// is not listed comes back unchanged.
        /// </summary>
        [Fact]
        public void Label_EveryIdTranslatedAndOthersUnchanged()
        {
            Assert.All(Strings.LabelIds, id => Assert.NotEqual(id, Strings.English.Label(id)));
            Assert.Equal("lblNone", Strings.Portuguese.Label("lblNone"));
        }

        /// <summary>
        /// Portuguese uses "Nenhum dispositivo" for zero devices and the singular for one, while
        /// English keeps "0 devices". The unsupported count is added in parentheses only when it is
        /// not zero.
        /// </summary>
        [Theory]
        [InlineData(true, 0, 0, "Nenhum dispositivo")]
        [InlineData(true, 1, 0, "1 dispositivo")]
        [InlineData(true, 3, 2, "3 dispositivos (2 sem suporte)")]
        [InlineData(false, 0, 2, "0 devices (2 not supported)")]
        [InlineData(false, 1, 1, "1 device (1 not supported)")]
        public void DevicesSummary(bool pt, int devices, int unsupported, string text)
            => Assert.Equal(text, (pt ? Strings.Portuguese : Strings.English).DevicesSummary(devices, unsupported));

        /// <summary>
        /// The outdated flag adds the update notice after the version. A null version gives empty
        /// text even when outdated is true.
        /// </summary>
        [Theory]
        [InlineData(false, 81, false, "Smart Center HM 81")]
        [InlineData(false, 70, true, "Smart Center HM 70 - Incompatible software version. Update the Smart Center.")]
        [InlineData(true, 70, true, "Smart Center HM 70 - Versão de SW incompatível. Atualize a Smart Center.")]
        [InlineData(true, null, true, "")]
        public void Version(bool pt, int? version, bool outdated, string text)
            => Assert.Equal(text, (pt ? Strings.Portuguese : Strings.English).Version(version, outdated));
    }
}
