/*
 * Turns raw status strings into typed values for air conditioners and thermostats. AcStatus reads
 * a mode from letters and a setpoint from digits; ThermostatStatus reads three '_'-separated
 * parts. Both accept null input.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>Estado de um ar condicionado: letras do modo ("OFF" desligado, "Q" frio) seguidas do setpoint.</summary>
    public sealed class AcStatus
    {
        public HvacMode Mode { get; set; }
        public int? Setpoint { get; set; }

        /// <summary>
        /// The first run of letters picks the mode: "OFF" is Off, "Q" is Cool, and anything else,
        /// including no letters at all, is Heat. The first run of digits is the setpoint, so "Q23"
        /// gives Cool with 23 and an empty string gives Heat with no setpoint.
        /// </summary>
        public static AcStatus Parse(string status)
        {
            string value = (status ?? string.Empty).Trim();
            Match mode = Regex.Match(value, @"[A-Za-z]+");
            string letter = mode.Success ? mode.Value.ToUpperInvariant() : string.Empty;
            AcStatus result = new AcStatus
            {
                Mode = letter == "OFF" ? HvacMode.Off : letter == "Q" ? HvacMode.Cool : HvacMode.Heat
            };
            Match setpoint = Regex.Match(value, @"\d+");
            int temp;
            // A run of digits too large for int leaves the setpoint unset.
            if (setpoint.Success && int.TryParse(setpoint.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out temp))
            {
                result.Setpoint = temp;
            }
            return result;
        }

        /// <summary>
        /// Any mode other than Heat or Cool gives "Off"; these words are not the letters Parse
        /// reads.
        /// </summary>
        public static string ModeValue(HvacMode mode)
        {
            switch (mode)
            {
                case HvacMode.Heat: return "Heat";
                case HvacMode.Cool: return "Cool";
                default: return "Off";
            }
        }
    }

    /// <summary>Estado de um termostato no formato temperatura_setpoint_aquecimento.</summary>
    public sealed class ThermostatStatus
    {
        public double? Temperature { get; set; }
        public int? Setpoint { get; set; }
        public bool IsOff { get; set; }
        public bool Heating { get; set; }

        /// <summary>
        /// Fewer than three parts give null and extra parts are ignored. A second part of "OFF"
        /// marks the thermostat off; otherwise it is the setpoint when HmProtocol.TryNumber accepts
        /// it.
        /// </summary>
        public static ThermostatStatus Parse(string status)
        {
            string[] parts = (status ?? string.Empty).Trim().Split('_');
            if (parts.Length < 3)
            {
                return null;
            }
            ThermostatStatus result = new ThermostatStatus();
            double number;
            if (HmProtocol.TryNumber(parts[0], out number))
            {
                result.Temperature = number;
            }
            if (parts[1].Equals("OFF", StringComparison.OrdinalIgnoreCase))
            {
                result.IsOff = true;
            }
            else if (HmProtocol.TryNumber(parts[1], out number))
            {
                // Math.Round uses banker's rounding, so 22.5 becomes 22.
                result.Setpoint = (int)Math.Round(number);
            }
            // Heating is false when the thermostat is off or the third part is "OFF", and true for
            // any other third part.
            result.Heating = !result.IsOff && !parts[2].Trim().Equals("OFF", StringComparison.OrdinalIgnoreCase);
            return result;
        }
    }
}
