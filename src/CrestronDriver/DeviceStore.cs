/*
 * Persists the driver's device list in the processor's key store. Save turns each device into one
 * line, and the private Set/Get pair stores that text as base64 split into numbered parts plus a
 * count key, all under a prefix derived from the instance id. Load reads the same keys back and
 * rebuilds the devices. Save reads back after writing to confirm the store holds exactly that
 * text, and caches the confirmed text so an unchanged list is not rewritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EvvoNia.Crestron.Licensing;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Lista de dispositivos do driver, guardada no armazenamento persistente do processador.
    /// </summary>
    internal sealed class DeviceStore
    {
        public const int MaxKeyLength = 32;

        /// <summary>Caracteres de base64 que cada parte leva.</summary>
        private const int PartSize = 1000;

        private readonly ILicenseStore _store;
        private readonly string _prefix;
        private readonly Action<string> _log;
        /// <summary>
        /// Text last confirmed as stored; it is null until a verified save, and string.Join never
        /// returns null, so the first Save always writes.
        /// </summary>
        private string _saved;

        /// <summary>
        /// O prefixo leva o instance id abreviado por hash, para que cada instancia tenha as suas
        /// proprias chaves.
        /// </summary>
        public DeviceStore(ILicenseStore store, string instanceId, Action<string> log)
        {
            _store = store;
            // ShortHash gives 8 hex digits, so the prefix is 11 characters and the "devices" count
            // key is 20.
            _prefix = "ZH" + ShortHash(instanceId) + "_";
            _log = log;
        }

        public List<HmDevice> Load()
        {
            var text = Get("devices");
            if (string.IsNullOrEmpty(text)) return new List<HmDevice>();
            // Lines that HmDevice.Deserialize returns as null are dropped instead of failing the
            // whole load.
            return text.Split('\n').Select(HmDevice.Deserialize).Where(d => d != null).ToList();
        }

        public void Save(IEnumerable<HmDevice> devices)
        {
            var text = string.Join("\n", devices.Select(d => d.Serialize()));
            if (text == _saved) return;
            Set("devices", text);
            // An empty list reads back as null because Get gives up on a zero count, so null is
            // the expected value then; on a mismatch _saved keeps its old value and the next Save
            // writes again.
            if (Get("devices") == (text.Length == 0 ? null : text)) _saved = text;
            else _log?.Invoke("Lista de dispositivos não ficou gravada no processador.");
        }

        /// <summary>
        /// O texto vai em BASE64, gravado em PEDACOS numa chave por indice, com a contagem de
        /// pedacos na chave terminada em "_n".
        /// </summary>
        private string Get(string name)
        {
            try
            {
                var countText = _store.Get(_prefix + name + "_n");
                int count;
                // A missing, non-numeric, zero or negative count all mean nothing is stored.
                if (string.IsNullOrEmpty(countText) ||
                    !int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count <= 0)
                    return null;
                var sb = new StringBuilder();
                for (var i = 0; i < count; i++)
                {
                    var part = _store.Get(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture));
                    // A missing part yields null instead of decoding a truncated string.
                    if (part == null) return null;
                    sb.Append(part);
                }
                return Encoding.UTF8.GetString(Convert.FromBase64String(sb.ToString()));
            }
            catch (Exception e)
            {
                _log?.Invoke("Leitura de '" + name + "' falhou: " + e.Message);
                return null;
            }
        }

        private void Set(string name, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    // Lista esvaziada: contagem zero, e a leitura desiste sem tentar pedacos velhos.
                    _store.Set(_prefix + name + "_n", "0");
                    return;
                }
                var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                // Ceiling division: 2500 base64 characters make 3 parts of 1000, 1000 and 500.
                var parts = (b64.Length + PartSize - 1) / PartSize;
                for (var i = 0; i < parts; i++)
                    _store.Set(_prefix + name + "_" + i.ToString(CultureInfo.InvariantCulture),
                               b64.Substring(i * PartSize, Math.Min(PartSize, b64.Length - i * PartSize)));
                // The count is written after all parts, so it changes only once the new parts are
                // in place.
                _store.Set(_prefix + name + "_n", parts.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                _log?.Invoke("Gravacao de '" + name + "' falhou: " + e.Message);
            }
        }

        private static string ShortHash(string id)
        {
            // Uses the first 4 bytes of the SHA-1 of the id, with null hashed like an empty
            // string, as 8 lowercase hex digits.
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id ?? string.Empty)), 0, 4)
                    .Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
