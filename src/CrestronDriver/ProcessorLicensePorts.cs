using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>Identidade do processador para a licenca: MAC da primeira interface que tem um, instancia do driver e sistema.</summary>
    internal sealed class ProcessorLicenseHost : ILicenseHost
    {
        public ProcessorLicenseHost(string instanceId)
        {
            InstanceId = instanceId ?? string.Empty;
            Mac = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(m => m.Any(c => c != '0')) ?? string.Empty;
        }

        public string Mac { get; }
        public string InstanceId { get; }
        public string SystemVersion => RuntimeInformation.OSDescription;
        public string SystemType => RuntimeInformation.OSArchitecture.ToString();
        /// <summary>The host hands the driver no project name.</summary>
        public string ProjectName => string.Empty;
    }

    /// <summary>
    /// Armazenamento chave/valor num arquivo do diretorio de dados do driver, uma linha "chave=valor" por chave.
    /// </summary>
    internal sealed class FileLicenseStore : ILicenseStore
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public FileLicenseStore(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0) _values[line.Substring(0, equals)] = line.Substring(equals + 1);
            }
        }

        public string Get(string key)
        {
            lock (_values) { string value; return _values.TryGetValue(key, out value) ? value : null; }
        }

        public void Set(string key, string value)
        {
            lock (_values)
            {
                _values[key] = value ?? string.Empty;
                File.WriteAllLines(_path, _values.Select(p => p.Key + "=" + p.Value));
            }
        }
    }
}
