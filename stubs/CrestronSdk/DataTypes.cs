// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>Conversions between CLR values and entity values, shared by reflection, entries and configuration.</summary>
    internal static class DataTypes
    {
        /// <summary>"UxCategory" gives "uxCategory".</summary>
        public static string CamelCase(string name) =>
            string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);

        /// <summary>The kind a CLR type is sent as.</summary>
        public static DriverEntityValueType Infer(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool)) return DriverEntityValueType.Boolean;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return DriverEntityValueType.Double;
            if (type == typeof(int) || type == typeof(long)) return DriverEntityValueType.Long;
            if (type == typeof(string) || type.IsEnum) return DriverEntityValueType.String;
            if (type == typeof(DriverEntityValue)) return DriverEntityValueType.None;
            return DriverEntityValueType.Object;
        }

        /// <summary>
        /// A CLR value as an entity value: null stays null (a null string gives ""), enums give their
        /// name, dictionaries and [EntityDataType] objects give objects of converted entries.
        /// </summary>
        public static DriverEntityValue? ToValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case DriverEntityValue v: return v;
                case string s: return new DriverEntityValue(s);
                case bool b: return new DriverEntityValue(b);
                case double _:
                case float _:
                case decimal _: return new DriverEntityValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case int _:
                case long _: return new DriverEntityValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case Enum e: return new DriverEntityValue(e.ToString());
                case IDictionary dictionary:
                    var entries = new Dictionary<string, DriverEntityValue>(StringComparer.Ordinal);
                    foreach (DictionaryEntry entry in dictionary)
                        entries[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = ToValue(entry.Value) ?? default(DriverEntityValue);
                    return new DriverEntityValue(entries);
            }
            var type = value.GetType();
            if (type.GetCustomAttribute<EntityDataTypeAttribute>() == null)
                throw new NotSupportedException("No entity value for " + type.FullName + ".");
            var fields = new Dictionary<string, DriverEntityValue>(StringComparer.Ordinal);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>(true);
                if (attribute != null)
                    fields[attribute.Id ?? CamelCase(property.Name)] = ToValue(property.GetValue(value)) ?? default(DriverEntityValue);
            }
            return new DriverEntityValue(fields);
        }

        /// <summary>
        /// The value as the given kind: as is when it already is, else parsed from its text
        /// (invariant; "1"/"0" also count as flags). False when the text does not parse.
        /// </summary>
        public static bool TryCoerce(DriverEntityValue value, DriverEntityValueType type, out DriverEntityValue result)
        {
            result = value;
            if (type == DriverEntityValueType.None || value.ValueType == type) return true;
            string text = value.ToString();
            switch (type)
            {
                case DriverEntityValueType.String:
                    result = new DriverEntityValue(text);
                    return true;
                case DriverEntityValueType.Boolean:
                    bool flag;
                    if (text == "1" || text == "0") flag = text == "1";
                    else if (!bool.TryParse(text, out flag)) return false;
                    result = new DriverEntityValue(flag);
                    return true;
                case DriverEntityValueType.Long:
                    long integer;
                    if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer)) return false;
                    result = new DriverEntityValue(integer);
                    return true;
                case DriverEntityValueType.Double:
                    double number;
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
                    result = new DriverEntityValue(number);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>An argument as a method parameter's CLR type (bool, double, string, long, int).</summary>
        public static bool TryToClr(DriverEntityValue value, Type type, out object result)
        {
            result = null;
            if (type == typeof(DriverEntityValue)) { result = value; return true; }
            DriverEntityValue converted;
            if (!TryCoerce(value, Infer(type), out converted)) return false;
            if (type == typeof(bool)) result = converted.GetValue<bool>();
            else if (type == typeof(double)) result = converted.GetValue<double>();
            else if (type == typeof(string)) result = converted.GetValue<string>();
            else if (type == typeof(long)) result = converted.GetValue<long>();
            else if (type == typeof(int))
            {
                long integer = converted.GetValue<long>();
                if (integer < int.MinValue || integer > int.MaxValue) return false;
                result = (int)integer;
            }
            return result != null;
        }
    }
}
