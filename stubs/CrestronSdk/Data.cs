// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>Kinds of value.</summary>
    public enum DriverEntityValueType
    {
        None, Boolean, Long, Double, String, Object, DeviceDictionary
    }

    /// <summary>
    /// One value of the entity model: text, flag, number or a dictionary of values. GetValue only
    /// answers the kind it holds and throws for any other.
    /// </summary>
    public struct DriverEntityValue
    {
        readonly string _text;
        readonly bool _flag;
        readonly double _double;
        readonly long _long;
        readonly IReadOnlyDictionary<string, DriverEntityValue> _entries;

        public DriverEntityValue(string value) : this() { ValueType = DriverEntityValueType.String; _text = value ?? string.Empty; }
        public DriverEntityValue(bool value) : this() { ValueType = DriverEntityValueType.Boolean; _flag = value; }
        public DriverEntityValue(double value) : this() { ValueType = DriverEntityValueType.Double; _double = value; }
        public DriverEntityValue(long value) : this() { ValueType = DriverEntityValueType.Long; _long = value; }
        public DriverEntityValue(IReadOnlyDictionary<string, DriverEntityValue> entries) : this()
        {
            ValueType = DriverEntityValueType.Object;
            _entries = entries ?? new Dictionary<string, DriverEntityValue>();
        }

        public DriverEntityValueType ValueType { get; }

        public T GetValue<T>()
        {
            object value;
            switch (ValueType)
            {
                case DriverEntityValueType.String: value = typeof(T) == typeof(string) ? _text : null; break;
                case DriverEntityValueType.Boolean: value = typeof(T) == typeof(bool) ? (object)_flag : null; break;
                case DriverEntityValueType.Double: value = typeof(T) == typeof(double) ? (object)_double : null; break;
                case DriverEntityValueType.Long: value = typeof(T) == typeof(long) ? (object)_long : null; break;
                case DriverEntityValueType.Object:
                case DriverEntityValueType.DeviceDictionary:
                    value = typeof(T) == typeof(IReadOnlyDictionary<string, DriverEntityValue>) ? _entries : null; break;
                default: value = null; break;
            }
            if (value == null)
                throw new InvalidCastException("A " + ValueType + " value is not a " + typeof(T).Name + ".");
            return (T)value;
        }

        /// <summary>Invariant text: true/false, round-trip numbers, {key: value, ...} for dictionaries.</summary>
        public override string ToString()
        {
            switch (ValueType)
            {
                case DriverEntityValueType.String: return _text;
                case DriverEntityValueType.Boolean: return _flag ? "true" : "false";
                case DriverEntityValueType.Double: return _double.ToString("R", CultureInfo.InvariantCulture);
                case DriverEntityValueType.Long: return _long.ToString(CultureInfo.InvariantCulture);
                case DriverEntityValueType.Object:
                case DriverEntityValueType.DeviceDictionary:
                    return "{" + string.Join(", ", _entries.Select(e => e.Key + ": " + e.Value)) + "}";
                default: return string.Empty;
            }
        }
    }

    public struct DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string localizationKey) { Text = text; LocalizationKey = localizationKey; }
        public string Text { get; }
        public string LocalizationKey { get; }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double min, double max, double step) { Min = min; Max = max; Step = step; }
        public double Min { get; }
        public double Max { get; }
        public double Step { get; }
    }

    public sealed class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string id, DriverEntityLocalizedString name, bool isDefault) { Id = id; Name = name; IsDefault = isDefault; }
        public string Id { get; }
        public DriverEntityLocalizedString Name { get; }
        public bool IsDefault { get; }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isStatic, bool extensionUiProperty, bool isHidden)
        {
            IsStatic = isStatic;
            ExtensionUiProperty = extensionUiProperty;
            IsHidden = isHidden;
        }
        public bool IsStatic { get; }
        public bool ExtensionUiProperty { get; }
        public bool IsHidden { get; }
    }

    public sealed class DriverEntityPropertyDefinition
    {
        DriverEntityPropertyDefinition() { }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType valueType, DriverEntityValueType itemValueType,
            string typeRef, DriverEntityLocalizedString name, DriverEntityValueRange range, string units,
            DriverEntityAvailableValue[] availableValues, string itemTypeRef, DriverEntityValue? defaultValue, string description)
        {
            return new DriverEntityPropertyDefinition
            {
                ValueType = valueType, ItemValueType = itemValueType, TypeRef = typeRef, Name = name, Range = range,
                Units = units, AvailableValues = availableValues, ItemTypeRef = itemTypeRef,
                DefaultValue = defaultValue, Description = description
            };
        }

        public DriverEntityValueType ValueType { get; private set; }
        public DriverEntityValueType ItemValueType { get; private set; }
        public string TypeRef { get; private set; }
        public DriverEntityLocalizedString Name { get; private set; }
        public DriverEntityValueRange Range { get; private set; }
        public string Units { get; private set; }
        public DriverEntityAvailableValue[] AvailableValues { get; private set; }
        public string ItemTypeRef { get; private set; }
        public DriverEntityValue? DefaultValue { get; private set; }
        public string Description { get; private set; }
    }

    // These only describe an entity for a host; nothing in this stand-in acts on them.

    public sealed class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType valueType, DriverEntityValueType itemValueType, string typeRef,
            DriverEntityValueRange range, string units, DriverEntityAvailableValue[] availableValues, string itemTypeRef) { }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString name, DriverEntityLocalizedString? description,
            DriverEntityTypeDefinition type, DriverEntityValue? defaultValue, DriverEntityValueRange range, string units,
            DriverEntityAvailableValue[] availableValues, bool isOptional, bool isHidden, string itemTypeRef) { }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(Dictionary<string, DriverEntityParameterDefinition> parameters,
            DriverEntityLocalizedString? description, string[] tags, DriverEntityLocalizedString name)
        {
            Parameters = parameters ?? new Dictionary<string, DriverEntityParameterDefinition>();
            Name = name;
        }
        public Dictionary<string, DriverEntityParameterDefinition> Parameters { get; }
        public DriverEntityLocalizedString Name { get; }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool programmable, bool isHidden) { }
    }

    public sealed class DriverEntityCommandResult
    {
        public DriverEntityCommandResult(bool isError, string errorMessage) { IsError = isError; ErrorMessage = errorMessage; }
        public bool IsError { get; }
        public string ErrorMessage { get; }
    }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(Dictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString name) { }
    }

    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable, string[] tags) { }
    }
}
