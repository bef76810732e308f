/*
 * Turns status strings from RGB modules, fingerprint locks and keypads into typed values, and
 * holds the fixed table of named RGB colors. RgbStatus.Parse reads a level and then either a hex
 * color, which HmColors.Nearest maps to the closest named key, or a one-letter attribute looked up
 * through HmColors.TryGet. LockStatus.Parse splits a lock status into event, access mode, user and
 * battery, and LockStatus.Text renders the result in Portuguese or English. KeypadStatus.TryParse
 * yields a button number and a KeyAction. LockStatus.Parse returns null, and TryParse returns
 * false, for input they do not recognise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>RGB module status.</summary>
    public sealed class RgbStatus
    {
        public int Level { get; set; }
        /// <summary>
        /// Defaults to white, and stays white when the status has neither a hex color nor a known
        /// attribute letter.
        /// </summary>
        public int R { get; set; } = 255;
        public int G { get; set; } = 255;
        public int B { get; set; } = 255;
        /// <summary>Key of the named color, or null when the RGB does not match any attribute.</summary>
        public string ColorKey { get; set; }

        public static RgbStatus Parse(string status)
        {
            string s = (status ?? string.Empty).Trim();
            var result = new RgbStatus();
            // Only digits at the very start count as the level, clamped to 0..100; without them
            // the level stays 0.
            Match level = Regex.Match(s, @"^\d+");
            if (level.Success)
                result.Level = Math.Max(0, Math.Min(100, int.Parse(level.Value, CultureInfo.InvariantCulture)));

            // The hex color must follow "_#". For example, "80_#FF8000" gives level 80 and RGB
            // 255,128,0, and the nearest entry is orange ("n") at a squared distance of 1369.
            Match hex = Regex.Match(s, @"_#([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})");
            if (hex.Success)
            {
                result.R = Convert.ToInt32(hex.Groups[1].Value, 16);
                result.G = Convert.ToInt32(hex.Groups[2].Value, 16);
                result.B = Convert.ToInt32(hex.Groups[3].Value, 16);
                result.ColorKey = HmColors.Nearest(result.R, result.G, result.B);
            }
            else
            {
                // Attributes are fixed tints: use the attribute itself.
                Match letter = Regex.Match(s, @"_([A-Za-z])");
                HmColor named;
                // The letter is lower-cased because the table keys are lower-case and TryGet
                // compares them exactly, so "50_B" resolves to blue.
                if (letter.Success && HmColors.TryGet(letter.Groups[1].Value.ToLowerInvariant(), out named))
                {
                    result.ColorKey = named.Key;
                    result.R = named.R;
                    result.G = named.G;
                    result.B = named.B;
                }
            }
            return result;
        }
    }

    /// <summary>Named RGB attribute of the Smart Center RGB protocol. The RGB is only a tint.</summary>
    public sealed class HmColor
    {
        public HmColor(string key, string pt, string en, int r, int g, int b)
        {
            Key = key;
            Portuguese = pt;
            English = en;
            R = r;
            G = g;
            B = b;
        }

        public string Key { get; }
        public string Portuguese { get; }
        public string English { get; }
        public int R { get; }
        public int G { get; }
        public int B { get; }
        /// <summary>
        /// Two upper-case hex digits per channel and no '#': orange gives "FFA500".
        /// </summary>
        public string Hex => R.ToString("X2", CultureInfo.InvariantCulture)
                           + G.ToString("X2", CultureInfo.InvariantCulture)
                           + B.ToString("X2", CultureInfo.InvariantCulture);
    }

    public static class HmColors
    {
        /// <summary>
        /// Thirteen entries, each keyed by a single lower-case letter; the first, white, is also
        /// the starting pick in Nearest.
        /// </summary>
        public static readonly IReadOnlyList<HmColor> All =
            new[]
            {
                new HmColor("w", "Branco",        "White",      255, 255, 255),
                new HmColor("r", "Vermelho",      "Red",        255,   0,   0),
                new HmColor("n", "Laranja",       "Orange",     255, 165,   0),
                new HmColor("y", "Amarelo",       "Yellow",     255, 255,   0),
                new HmColor("e", "Verde-limão",   "Chartreuse", 127, 255,   0),
                new HmColor("g", "Verde",         "Green",        0, 255,   0),
                new HmColor("l", "Verde-primavera","Spring",      0, 255, 127),
                new HmColor("c", "Ciano",         "Cyan",         0, 255, 255),
                new HmColor("h", "Azul-celeste",  "Azure",        0, 127, 255),
                new HmColor("b", "Azul",          "Blue",         0,   0, 255),
                new HmColor("u", "Violeta",       "Violet",     127,   0, 255),
                new HmColor("m", "Magenta",       "Magenta",    255,   0, 255),
                new HmColor("p", "Rosa",          "Rose",       255,   0, 127),
            };

        public static bool TryGet(string key, out HmColor color)
        {
            // An ordinal, case-sensitive match; a key that is not found sets color to null and
            // returns false.
            color = All.FirstOrDefault(c => c.Key == key);
            return color != null;
        }

        /// <summary>The named color closest to an RGB triple.</summary>
        public static string Nearest(int r, int g, int b)
        {
            // Uses squared Euclidean distance over R, G and B. Its maximum is 3 x 255² = 195075,
            // which fits in an int. The strict '<' means a tie keeps the entry that comes earlier
            // in All.
            HmColor best = All[0];
            int bestDistance = int.MaxValue;
            foreach (HmColor color in All)
            {
                int dr = r - color.R, dg = g - color.G, db = b - color.B;
                int d = dr * dr + dg * dg + db * db;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = color;
                }
            }
            return best.Key;
        }
    }

    public enum LockEvent
    {
        Locked,
        Unlocked,
        Alarm,
        Invalid
    }

    /// <summary>Status of a fingerprint lock, for instance "CLO-BIO1;Fulano-100".</summary>
    public sealed class LockStatus
    {
        public LockEvent Event { get; set; }
        /// <summary>Code of the way the door was accessed: AUT, BIO, COD, EXT, INT, SYS, X or ""
        /// when the status does not carry one.</summary>
        public string Mode { get; set; } = string.Empty;
        public string UserId { get; set; }
        public string UserName { get; set; }
        public int? Battery { get; set; }

        public static LockStatus Parse(string status)
        {
            // Code letters, a dash, the info, a dash and battery digits at the end. The middle
            // group is greedy, so dashes inside a user name stay in the info and only the last
            // "-digits" is read as the battery.
            Match m = Regex.Match((status ?? string.Empty).Trim(), @"^([A-Za-z]+)-(.+)-(\d+)$");
            if (!m.Success)
                return null;

            string code = m.Groups[1].Value.ToUpperInvariant();
            string info = m.Groups[2].Value;
            // Any code other than CLO, OPN or INV would map to Alarm here, but the check below
            // keeps only ALM among the rest, so Alarm always means ALM.
            var result = new LockStatus
            {
                Event = code == "CLO" ? LockEvent.Locked
                      : code == "OPN" ? LockEvent.Unlocked
                      : code == "INV" ? LockEvent.Invalid
                      : LockEvent.Alarm,
                Battery = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
            };
            if (code != "CLO" && code != "OPN" && code != "INV" && code != "ALM")
                return null;

            // The access mode is the leading letters of the info, upper-cased: "BIO1;x" gives
            // "BIO".
            Match mode = Regex.Match(info, @"^[A-Za-z]+");
            result.Mode = mode.Success ? mode.Value.ToUpperInvariant() : string.Empty;
            // Only biometric and keypad access carry a user.
            if (result.Mode == "BIO" || result.Mode == "COD")
            {
                // The user id is the digits directly after the mode letters, with no gap.
                Match user = Regex.Match(info, @"^[A-Za-z]+(\d+)");
                if (user.Success)
                    result.UserId = user.Groups[1].Value;
                int semicolon = info.IndexOf(';');
                // A name is taken only when a ';' is present and is not the last character.
                if (semicolon >= 0 && semicolon < info.Length - 1)
                    result.UserName = info.Substring(semicolon + 1);
            }
            return result;
        }

        /// <summary>
        /// Builds the state, then the access phrase, then the user and name. For example,
        /// "OPN-COD12;Guest-80" in English gives "Unlocked by keypad, user 12 - Guest". Alarm and
        /// Invalid return fixed sentences without these parts.
        /// </summary>
        public static string Text(LockStatus s, bool pt)
        {
            if (s == null)
                return string.Empty;
            if (s.Event == LockEvent.Alarm)
                return pt ? "Erro na fechadura - status desconhecido" : "Door lock fault - unknown status";
            if (s.Event == LockEvent.Invalid)
                return pt ? "Muitas tentativas de identificação inválidas" : "Many invalid identification attempts";

            string state = s.Event == LockEvent.Locked
                ? (pt ? "Trancada" : "Locked")
                : (pt ? "Aberta" : "Unlocked");
            string how = ModeText(s.Mode, pt);
            string result = string.IsNullOrEmpty(how) ? state : state + " " + how;
            if (!string.IsNullOrEmpty(s.UserId))
                result += (pt ? ", usuário " : ", user ") + s.UserId;
            if (!string.IsNullOrEmpty(s.UserName))
                result += " - " + s.UserName;
            return result;
        }

        private static string ModeText(string mode, bool pt)
        {
            // Matches exact upper-case codes, as Parse produces them; X and AUT share one phrase,
            // and an unknown or empty mode adds no phrase at all.
            switch (mode)
            {
                case "X":
                case "AUT":
                    return pt ? "automaticamente" : "by auto lock";
                case "BIO": return pt ? "por biometria" : "by biometric";
                case "EXT": return pt ? "pelo lado de fora" : "from outside";
                case "COD": return pt ? "por senha" : "by keypad";
                case "INT": return pt ? "pelo lado de dentro" : "from inside";
                case "SYS": return pt ? "pelo sistema" : "by the system";
                default: return string.Empty;
            }
        }
    }

    /// <summary>Status of a keypad button, for instance "1Closed", "2Released", "3Click".</summary>
    public static class KeypadStatus
    {
        /// <summary>
        /// The number must lead and the word follow with no gap, and anything after the letters is
        /// ignored. For example, "1Closed" gives button 1, Press. OPENED/RELEASE/RELEASED and
        /// CLOSED/PRESS are synonyms, matched in any case.
        /// </summary>
        public static bool TryParse(string status, out int button, out KeyAction action)
        {
            // Both outputs are set before any return so they are defined on failure; when the word
            // is unknown, button keeps the parsed number but the method still returns false.
            button = 0;
            action = KeyAction.Release;
            Match m = Regex.Match((status ?? string.Empty).Trim(), @"^(\d+)([A-Za-z]+)");
            // A button number too large for int fails TryParse, and the status is rejected.
            if (!m.Success || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out button))
                return false;

            switch (m.Groups[2].Value.ToUpperInvariant())
            {
                case "OPENED":
                case "RELEASE":
                case "RELEASED":
                    action = KeyAction.Release;
                    return true;
                case "CLOSED":
                case "PRESS":
                    action = KeyAction.Press;
                    return true;
                case "CLICK":
                    action = KeyAction.Click;
                    return true;
                case "HOLD":
                    action = KeyAction.Hold;
                    return true;
                default:
                    return false;
            }
        }
    }
}
