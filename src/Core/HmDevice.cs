/*
 * Models a device reported by the Smart Center and its buttons: it builds one from a parsed TYPE
 * message, compares and clones it for the controller's map, and turns it into a single
 * '|'-separated line and back for storage. Text fields are Base64 encoded in that line, so a '|'
 * inside a name cannot split fields. Clone copies the button list so the copy's list can change on
 * its own, while the immutable HmButton objects are shared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>
    /// Immutable; a null label becomes empty.
    /// </summary>
    public sealed class HmButton
    {
        public HmButton(int number, string label)
        {
            Number = number;
            Label = label ?? string.Empty;
        }
        public int Number { get; }
        public string Label { get; }
    }

    public sealed class HmDevice
    {
        public int Id { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Module { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Inputs { get; set; }
        public List<HmButton> Buttons { get; set; } = new List<HmButton>();

        public HmKind Kind => HmProtocol.KindOf(Type);

        /// <summary>
        /// True when Module starts with "MOVIM", ignoring case.
        /// </summary>
        public bool IsZigbeeMotion => Module.StartsWith("MOVIM", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A blank name or "No Name" falls back to type and ID, so Type "ABC" with Id 7 shows "ABC
        /// 7".
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(Name) && Name != "No Name"
            ? Name
            : Type + " " + Id.ToString(CultureInfo.InvariantCulture);

        public HmDevice Clone()
        {
            HmDevice d = (HmDevice)MemberwiseClone();
            d.Buttons = new List<HmButton>(Buttons);
            return d;
        }

        /// <summary>
        /// Compares every field and the buttons in order, so the same buttons in a different order
        /// count as different; FromTypeMessage sorts them to keep the order stable.
        /// </summary>
        public bool SameAs(HmDevice other)
        {
            if (other == null) return false;
            return other.Id == Id && other.Type == Type && other.Module == Module &&
                other.Name == Name && other.Inputs == Inputs && other.Buttons.Count == Buttons.Count &&
                other.Buttons.Zip(Buttons, (a, b) => a.Number == b.Number && a.Label == b.Label).All(x => x);
        }

        /// <summary>Cria o dispositivo a partir da resposta de tipo (campos TYPE, DEVICE, MODULE, INPUTS e BUTTONS).</summary>
        public static HmDevice FromTypeMessage(HmMessage msg)
        {
            string type = msg.Field("TYPE");
            if (string.IsNullOrEmpty(type)) return null;
            // The type is the leading letters, upper-cased, so "ab12" becomes "AB"; a value with
            // no leading letter gives null.
            Match m = Regex.Match(type, @"^[A-Za-z]+");
            if (!m.Success) return null;

            HmDevice d = new HmDevice
            {
                Id = msg.Id,
                Type = m.Value.ToUpperInvariant(),
                Name = (msg.Field("DEVICE") ?? string.Empty).Trim()
            };
            // Module falls back to the type only when the field is absent; an empty field stays
            // empty.
            d.Module = (msg.Field("MODULE") ?? d.Type).Trim();

            int inputs;
            // A missing or non-numeric INPUTS value leaves 0.
            if (int.TryParse(msg.Field("INPUTS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out inputs))
            {
                d.Inputs = inputs;
            }

            // botões separados por ponto e vírgula, no formato E<n>-<número>-<rótulo>
            string buttons = msg.Field("BUTTONS");
            if (!string.IsNullOrEmpty(buttons))
            {
                foreach (string raw in buttons.Split(';'))
                {
                    // "E1-3-Door" gives button 3 labelled "Door" and "E2-4" gives button 4 with an
                    // empty label; entries that do not match are skipped.
                    Match b = Regex.Match(raw.Trim(), @"^E\d+-(\d+)-?(.*)$");
                    int number;
                    if (b.Success && int.TryParse(b.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    {
                        d.Buttons.Add(new HmButton(number, b.Groups[2].Value.Trim()));
                    }
                }
            }
            // keypad sem botões informados: gera botões numerados pelas entradas
            if (d.Kind == HmKind.Keypad && d.Buttons.Count == 0)
            {
                // Inputs of 0 or less give no buttons.
                for (int i = 1; i <= d.Inputs; i++)
                {
                    d.Buttons.Add(new HmButton(i, string.Empty));
                }
            }
            // For repeated numbers the first button is kept, and the list is sorted by number.
            d.Buttons = d.Buttons.GroupBy(b => b.Number).Select(g => g.First()).OrderBy(b => b.Number).ToList();
            return d;
        }

        /// <summary>
        /// Layout is Id|Type|Module|Name|Inputs|Buttons, with the text fields and the
        /// "number-label" button list joined by ';' in Base64.
        /// </summary>
        public string Serialize()
        {
            return string.Join("|", new[]
            {
                Id.ToString(CultureInfo.InvariantCulture),
                B64(Type), B64(Module), B64(Name),
                Inputs.ToString(CultureInfo.InvariantCulture),
                B64(string.Join(";", Buttons.Select(b => b.Number.ToString(CultureInfo.InvariantCulture) + "-" + b.Label)))
            });
        }

        /// <summary>
        /// Returns null for fewer than six fields or any number or Base64 error. Buttons are split
        /// at the first '-', so labels may contain '-'. Entries without a number before the dash
        /// are skipped, and the stored order is kept.
        /// </summary>
        public static HmDevice Deserialize(string line)
        {
            try
            {
                string[] p = line.Split('|');
                if (p.Length < 6) return null;
                HmDevice d = new HmDevice
                {
                    Id = int.Parse(p[0], CultureInfo.InvariantCulture),
                    Type = UnB64(p[1]),
                    Module = UnB64(p[2]),
                    Name = UnB64(p[3]),
                    Inputs = int.Parse(p[4], CultureInfo.InvariantCulture)
                };
                string buttons = UnB64(p[5]);
                if (!string.IsNullOrEmpty(buttons))
                {
                    foreach (string raw in buttons.Split(';'))
                    {
                        int dash = raw.IndexOf('-');
                        int number;
                        if (dash > 0 && int.TryParse(raw.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                        {
                            d.Buttons.Add(new HmButton(number, raw.Substring(dash + 1)));
                        }
                    }
                }
                return d;
            }
            catch
            {
                return null;
            }
        }

        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? string.Empty));
        private static string UnB64(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s ?? string.Empty));
    }
}
