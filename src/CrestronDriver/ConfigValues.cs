/*
 * Reads driver configuration values whose stored type can vary, trying each typed read in turn and
 * swallowing the exceptions of those that fail. Callers get a string or an int without knowing
 * whether the value was entered as text or as a number.
 */
using System;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>Leitura tolerante de valores de configuracao, aceitando texto ou numero.</summary>
    internal static class ConfigValues
    {
        /// <summary>
        /// Returns the stored string, else a number written with the invariant culture (2.5 becomes
        /// "2.5"), else null when neither read succeeds.
        /// </summary>
        public static string ReadString(DriverEntityValue value)
        {
            try
            {
                return value.GetValue<string>();
            }
            catch
            {
            }
            try
            {
                return Convert.ToString(value.GetValue<double>(), CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries long, then a rounded double (Math.Round defaults to banker's rounding, so 2.5
        /// gives 2), then parsed text; fallback is returned when every read fails or the text is
        /// not an integer.
        /// </summary>
        public static int ReadInt(DriverEntityValue value, int fallback)
        {
            try
            {
                return (int)value.GetValue<long>();
            }
            catch
            {
            }
            try
            {
                return (int)Math.Round(value.GetValue<double>());
            }
            catch
            {
            }
            try
            {
                int result;
                return int.TryParse(value.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
                    ? result
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
