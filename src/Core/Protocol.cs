/*
 * Frames, decodes and parses the Smart Center's line protocol. Outgoing commands are built as
 * "#ID=n,..." strings by Command, StatusRequest and TypeRequest, and Frame appends the CRLF line
 * ending. Incoming bytes become text through Decode, each line becomes an HmMessage through Parse,
 * and values are read from its data through Field, which ParseVersion builds on. The remaining
 * helpers map device type codes to kinds and labels, round levels to the steps the modules accept,
 * and read numbers and on/off states from status text. The only shared state is the read-only
 * regex and the two encodings.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>A message decoded from the Smart Center.</summary>
    public sealed class HmMessage
    {
        public HmMessage(string raw, int id, string key, string data)
        {
            Raw = raw;
            Id = id;
            Key = key;
            Data = data;
        }

        /// <summary>
        /// The whole received line, kept so IsError can search all of it and not just the data.
        /// </summary>
        public string Raw { get; }
        /// <summary>
        /// -1 for acknowledgements, which carry no id.
        /// </summary>
        public int Id { get; }
        /// <summary>Function of the message: VERSION, IDEV, ISTA, ILED, ACPR, ... or ACK.</summary>
        public string Key { get; }
        /// <summary>
        /// Begins at the key itself, not after it, so "#ID=5,ISTA,STATUS=ON" gives Data
        /// "ISTA,STATUS=ON"; its case is kept even though Key is upper-cased.
        /// </summary>
        public string Data { get; }

        public bool IsAck => Key == "ACK";
        /// <summary>
        /// Matches "ERROR" anywhere in the raw line, case-sensitively.
        /// </summary>
        public bool IsError => Raw.IndexOf("ERROR", StringComparison.Ordinal) >= 0;

        /// <summary>Value of a field, for instance Field("NAME") of "IDEV,STATUS=4,TYPE=ARZ,NAME=x;".</summary>
        public string Field(string name) => HmProtocol.Field(Data, name);
    }

    public static class HmProtocol
    {
        public const int DefaultPort = 18080;
        /// <summary>Minimum firmware accepted by the driver.</summary>
        public const int MinVersion = 72;
        /// <summary>First HM firmware that carries the shade ramp.</summary>
        public const int RampVersion = 80;

        /// <summary>
        /// Fixed commands; like the built ones, they have no line ending until they go through
        /// Frame.
        /// </summary>
        public const string KeepAlive = "#ALV";
        public const string ListDevices = "#ID=ALL,VALOR=LIST";
        public const string StatusAll = "#ID=ALL,VALOR=?";
        public const string Version = "#VERSION";

        /// <summary>
        /// Anchored at the start: group 1 is the id digits, then '.' accepts any one separator
        /// character, then group 2 is the run of letters that forms the key.
        /// </summary>
        private static readonly Regex MessagePattern = new Regex(@"^#ID=(\d+).([A-Za-z]+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// No BOM, and it throws DecoderFallbackException on invalid bytes, which is what lets
        /// Decode switch to Latin-1.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Latin-1 maps each byte to the character of the same value, so the fallback decode cannot
        /// fail.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// The id is formatted with the invariant culture so its digits never pick up local
        /// formatting; Command(12, "?") gives "#ID=12,VALOR=?", which is exactly StatusRequest(12).
        /// </summary>
        public static string Command(int id, string value)
            => "#ID=" + id.ToString(CultureInfo.InvariantCulture) + ",VALOR=" + value;

        public static string StatusRequest(int id) => Command(id, "?");
        /// <summary>
        /// Asks for the module type rather than a value: TypeRequest(12) gives "#ID=12,TYPE=?".
        /// </summary>
        public static string TypeRequest(int id) => "#ID=" + id.ToString(CultureInfo.InvariantCulture) + ",TYPE=?";

        public static string Frame(string command) => command + "\r\n";

        /// <summary>
        /// Decodes strict UTF-8; the Latin-1 fallback keeps a legacy Latin-1 name readable,
        /// character for character, instead of dropping it.
        /// </summary>
        public static string Decode(byte[] data, int offset, int count)
        {
            // A whole buffer that is valid UTF-8 decodes as such; if any byte is invalid, the
            // entire range is decoded again as Latin-1.
            try
            {
                return StrictUtf8.GetString(data, offset, count);
            }
            catch (DecoderFallbackException)
            {
                return Latin1.GetString(data, offset, count);
            }
        }

        /// <summary>Parses one line; null when the line is not a message of the protocol.</summary>
        public static HmMessage Parse(string line)
        {
            // Empty lines and lines not starting with '#' are not messages and yield null.
            if (string.IsNullOrEmpty(line) || line[0] != '#')
                return null;
            // This is checked before the regex because "#ACK" has no "#ID=" prefix and would
            // otherwise be rejected.
            if (line.StartsWith("#ACK", StringComparison.Ordinal))
                return new HmMessage(line, -1, "ACK", string.Empty);

            Match m = MessagePattern.Match(line);
            // An id too large for int makes TryParse fail, so the line is dropped as null instead
            // of throwing.
            if (!m.Success || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                return null;

            // The key is upper-cased for comparisons, while Data is cut from the original line
            // starting at the key's position.
            int prefix = m.Groups[2].Index;          // position of the key
            return new HmMessage(line, id, m.Groups[2].Value.ToUpperInvariant(), line.Substring(prefix));
        }

        /// <summary>
        /// Value of a field ("STATUS=...", "TYPE=...", "NAME=...") in a data section such as
        /// "IDEV,STATUS=4,TYPE=ARZ,NAME=Ar Cond. Rack;". The match must start a token.
        /// </summary>
        public static string Field(string data, string name)
        {
            // Null or empty data has no fields.
            if (string.IsNullOrEmpty(data))
                return null;
            string needle = name + "=";
            for (int search = 0; ;)
            {
                int index = data.IndexOf(needle, search, StringComparison.Ordinal);
                if (index < 0)
                    return null;
                // A hit counts only at the very start or right after a comma; in "NEWNAME=x", a
                // search for "NAME=" hits inside "NEWNAME" and is skipped.
                if (index == 0 || data[index - 1] == ',')
                {
                    int start = index + needle.Length;
                    // These three fields take everything after the '=', commas included, so their
                    // values may themselves contain commas.
                    if (name == "STATUS" || name == "NEWNAME" || name == "BUTTONS")
                        return data.Substring(start);

                    // Other fields end at the next comma or at the end of the data, and a trailing
                    // ';' is not removed: "NAME=Rack;" gives "Rack;".
                    int comma = data.IndexOf(',', start);
                    return comma < 0 ? data.Substring(start) : data.Substring(start, comma - start);
                }
                // Resumes one character past the rejected hit so later occurrences are still
                // found.
                search = index + 1;
            }
        }

        /// <summary>Software major version of the Smart Center.</summary>
        public static int? ParseVersion(HmMessage msg)
        {
            // A null message gives a null value, and the regex then runs on an empty string and
            // yields null. When there is no VERSION field, the text after the first '=' in the
            // data is used instead.
            string value = msg?.Field("VERSION");
            if (value == null && msg != null)
            {
                int equals = msg.Data.IndexOf('=');
                value = equals >= 0 ? msg.Data.Substring(equals + 1) : null;
            }
            // Only the first run of digits counts: "80.3" gives 80.
            Match m = Regex.Match(value ?? string.Empty, @"\d+");
            return m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;
        }

        public static HmKind KindOf(string type)
        {
            // Matching ignores case and treats null as empty. Codes that TypeDescription knows but
            // this switch does not (ASC, IRZ, IRF, MMZ) come back as Unsupported.
            switch ((type ?? string.Empty).ToUpperInvariant())
            {
                case "LD":
                case "LDR":
                    return HmKind.Switch;
                case "DIM":
                    return HmKind.Dimmer;
                case "RGB":
                case "RGBI":
                    return HmKind.Rgb;
                case "GTR":
                case "GAT":
                case "GTS":
                    return HmKind.Trigger;
                case "PER":
                case "PIR":
                    return HmKind.Shade;
                case "ARZ":
                case "HVAC":
                    return HmKind.AirConditioner;
                case "TMT":
                    return HmKind.Thermostat;
                case "TMP":
                    return HmKind.Temperature;
                case "LGT":
                    return HmKind.LightSensor;
                case "MOV":
                    return HmKind.Motion;
                case "OPN":
                    return HmKind.Contact;
                case "BIO":
                    return HmKind.Lock;
                case "KPD":
                    return HmKind.Keypad;
                case "SCE":
                    return HmKind.Scene;
                default:
                    return HmKind.Unsupported;
            }
        }

        public static string TypeDescription(string type, bool portuguese)
        {
            // Unknown codes are returned as given, in their original case, and null becomes an
            // empty string.
            switch ((type ?? string.Empty).ToUpperInvariant())
            {
                case "ARZ": return portuguese ? "Condicionador de Ar" : "Air Conditioner";
                case "HVAC": return portuguese ? "Condicionador de Ar VRV" : "VRV Air Conditioner";
                case "ASC": return portuguese ? "Cenário Temporizado" : "Timed Scene";
                case "BIO": return portuguese ? "Fechadura" : "Door Lock";
                case "DIM": return "Dimmer";
                case "GAT": return "Trigger";
                case "GTR": return "Trigger";
                case "GTS": return portuguese ? "Trigger com sensor" : "Trigger with sensor";
                case "IRZ":
                case "IRF":
                    return portuguese ? "Módulo Infravermelho" : "Infrared Module";
                case "KPD": return "Keypad";
                case "LGT": return portuguese ? "Sensor de Luminosidade" : "Light Sensor";
                case "LDR":
                case "LD":
                    return portuguese ? "Relé" : "Relay";
                case "MMZ": return portuguese ? "Áudio & Vídeo" : "Audio & Video";
                case "MOV": return portuguese ? "Sensor de Movimento" : "Motion Sensor";
                case "OPN": return portuguese ? "Sensor de Abertura" : "Contact Sensor";
                case "PER": return portuguese ? "Cortina/Persiana" : "Shade";
                case "PIR": return portuguese ? "Cortina/Persiana IR" : "IR Shade";
                case "RGB": return portuguese ? "Módulo RGB" : "RGB Module";
                case "RGBI": return portuguese ? "Módulo RGB (cores fixas)" : "RGB Module (fixed colors)";
                case "SCE": return portuguese ? "Cenário" : "Scene";
                case "TMP": return portuguese ? "Sensor de Temperatura" : "Temperature Sensor";
                case "TMT": return portuguese ? "Termostato" : "Thermostat";
                default: return type ?? string.Empty;
            }
        }

        /// <summary>Rounds a dimmer level to the steps of 5 the module accepts.</summary>
        public static int RoundDimmer(double level)
        {
            // The level is clamped to 0..100 and floored, and then its units digit picks the step:
            // 0-2 rounds down to the ten, 3-7 goes to the five, and 8-9 goes up to the next ten.
            // For example, 47.9 gives 45, 48 gives 50, 52 gives 50 and 99 gives 100.
            int value = (int)Math.Floor(Math.Max(0d, Math.Min(100d, level)));
            int units = value % 10;
            if (units >= 8)
                return Math.Min(100, (value / 10 + 1) * 10);
            if (units >= 3)
                return value / 10 * 10 + 5;
            return value / 10 * 10;
        }

        public static int RoundShade(double level)
            => (int)(Math.Floor(Math.Max(0d, Math.Min(100d, level)) / 5d + 0.5) * 5d);

        public static bool IsOn(string status)
        {
            // Empty or "OFF", in any case, means off. Text with a number is on only when that
            // number is positive ("0" and "-5" are off), and text with no number at all, such as
            // "ON", counts as on.
            string s = (status ?? string.Empty).Trim();
            if (s.Equals("OFF", StringComparison.OrdinalIgnoreCase) || s.Length == 0)
                return false;
            return !TryNumber(s, out double value) || value > 0d;
        }

        public static bool TryNumber(string text, out double value)
        {
            // Takes the first signed number in the text and accepts ',' or '.' as the decimal
            // mark, so "Temp 23,5C" gives 23.5; when there is no match, value is 0.
            Match m = Regex.Match(text ?? string.Empty, @"-?\d+([.,]\d+)?");
            if (m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;
            value = 0d;
            return false;
        }

        /// <summary>
        /// At most one decimal, and none when it is zero: 21 gives "21" and 21.5 gives "21.5".
        /// </summary>
        public static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
