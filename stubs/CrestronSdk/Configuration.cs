// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>The driver's manifest (embedded JSON) and its loggers.</summary>
    public sealed class DriverImplementationResources
    {
        DriverImplementationResources() { }

        /// <summary>Loads the manifest embedded under exactly that name in the type's assembly; throws when it is absent.</summary>
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type type, string manifestResourceName)
        {
            JObject manifest;
            using (var stream = type.Assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Manifest resource '" + manifestResourceName + "' not found in " + type.Assembly.GetName().Name + ".");
                using (var reader = new StreamReader(stream))
                    manifest = JObject.Parse(reader.ReadToEnd());
            }
            var items = (manifest["configuration"] as JArray ?? new JArray()).Select(t => new ConfigurationItem((JObject)t)).ToList();
            return new DriverImplementationResources
            {
                Logger = args.Logger,
                InitLogger = args.Logger,
                Name = (string)manifest["name"],
                Manufacturer = (string)manifest["manufacturer"],
                Version = (string)manifest["version"],
                ConfigurationItems = items
            };
        }

        public IDriverLogger Logger { get; private set; }
        public IDriverLogger InitLogger { get; private set; }
        public string Name { get; private set; }
        public string Manufacturer { get; private set; }
        public string Version { get; private set; }
        public IReadOnlyList<ConfigurationItem> ConfigurationItems { get; private set; }
    }

    /// <summary>One entry of the manifest's "configuration" array.</summary>
    public sealed class ConfigurationItem
    {
        internal ConfigurationItem(JObject json)
        {
            Id = (string)json["id"];
            Label = (string)json["label"];
            Type = (DriverEntityValueType)Enum.Parse(typeof(DriverEntityValueType), (string)json["type"] ?? "String", true);
            Values = (json["values"] as JArray ?? new JArray()).Select(t => (string)t).ToList();
            var token = json["default"];
            DriverEntityValue value;
            if (token == null || token.Type == JTokenType.Null) return;
            if (!DataTypes.TryCoerce(ToValue(token), Type, out value))
                throw new InvalidOperationException("Configuration item '" + Id + "': default expects " + Type + ".");
            Default = value;
        }

        public string Id { get; }
        public string Label { get; }
        public DriverEntityValueType Type { get; }
        public DriverEntityValue? Default { get; }
        /// <summary>Empty: any value.</summary>
        public IReadOnlyList<string> Values { get; }

        static DriverEntityValue ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Boolean: return new DriverEntityValue((bool)token);
                case JTokenType.Integer: return new DriverEntityValue((long)token);
                case JTokenType.Float: return new DriverEntityValue((double)token);
                default: return new DriverEntityValue((string)token);
            }
        }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        DataDrivenConfigurationControllerArgs() { }

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            return new DataDrivenConfigurationControllerArgs
            {
                ControllerId = controllerId,
                Items = resources.ConfigurationItems,
                Logger = args.Logger
            };
        }

        public string ControllerId { get; private set; }
        public IReadOnlyList<ConfigurationItem> Items { get; private set; }
        public IDriverLogger Logger { get; private set; }
    }

    /// <summary>
    /// The configuration built from the manifest's items: checks what the host applies, then hands
    /// the full set to the platform, and keeps it only when the platform accepts it.
    /// </summary>
    public sealed class DataDrivenConfigurationController
    {
        readonly Func<IDictionary<string, DriverEntityValue?>, IDictionary<string, string>> _apply;
        readonly object _sync = new object();
        Dictionary<string, DriverEntityValue?> _values;

        public DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<IDictionary<string, DriverEntityValue?>, IDictionary<string, string>> apply)
        {
            Items = args.Items;
            _apply = apply;
            _values = Items.ToDictionary(i => i.Id, i => i.Default, StringComparer.Ordinal);
        }

        public IReadOnlyList<ConfigurationItem> Items { get; }

        /// <summary>The current values; the defaults until something is applied.</summary>
        public IReadOnlyDictionary<string, DriverEntityValue?> Values
        {
            get { lock (_sync) return new Dictionary<string, DriverEntityValue?>(_values, StringComparer.Ordinal); }
        }

        /// <summary>
        /// Errors per item (nothing applied), or null when the values were applied. A null value
        /// resets the item to its default; text of another kind is parsed into the item's kind.
        /// </summary>
        public IDictionary<string, string> Apply(IDictionary<string, DriverEntityValue?> values)
        {
            lock (_sync)
            {
                var errors = new Dictionary<string, string>(StringComparer.Ordinal);
                var merged = new Dictionary<string, DriverEntityValue?>(_values, StringComparer.Ordinal);
                foreach (var entry in values ?? new Dictionary<string, DriverEntityValue?>())
                {
                    var item = Items.FirstOrDefault(i => i.Id == entry.Key);
                    DriverEntityValue value;
                    if (item == null)
                        errors[entry.Key] = "unknown item";
                    else if (entry.Value == null)
                        merged[entry.Key] = item.Default;
                    else if (!DataTypes.TryCoerce(entry.Value.Value, item.Type, out value))
                        errors[entry.Key] = "expects " + item.Type;
                    else if (item.Values.Count > 0 && !item.Values.Contains(value.ToString()))
                        errors[entry.Key] = "must be one of " + string.Join(", ", item.Values);
                    else
                        merged[entry.Key] = value;
                }
                if (errors.Count > 0) return errors;

                var refused = _apply?.Invoke(merged);
                if (refused != null && refused.Count > 0) return refused;
                _values = merged;
                return null;
            }
        }
    }
}
