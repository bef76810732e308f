/*
 * Builds entity properties, commands and events at run time from plain delegates. Property
 * factories wrap a getter in a DelegatePropertyInstance that is called with the owning instance on
 * each read, and all of them share one UiMetadata object. Command factories wrap an action and
 * report completion through the callback after the action returns. The choice command reads its
 * one argument through ConfigValues.ReadString. Selector and ChoiceCommand both turn key/label
 * pairs into the SDK's list of available values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Definicoes de propriedades, comandos e eventos da entity criadas em tempo de execucao.
    /// </summary>
    internal static class DynamicDefinitions
    {
        /// <summary>
        /// Shared by every property built here, so changing it changes all of them.
        /// </summary>
        public static readonly DriverEntityPropertyMetadata UiMetadata =
            new DriverEntityPropertyMetadata(false, true, false);

        /// <summary>Propriedade de texto com escolha entre valores fixos.</summary>
        public static PropertyInstance Selector(string name,
                                                IEnumerable<KeyValuePair<string, string>> options,
                                                Func<object, string> getter)
        {
            // Each option key becomes the value id, and its label fills both localized text
            // fields.
            var values = options.Select(o =>
                new DriverEntityAvailableValue(o.Key, new DriverEntityLocalizedString(o.Value, o.Value), false)).ToArray();
            // A null from the getter is reported as an empty string, so the property always
            // carries a string.
            return new DelegatePropertyInstance(
                DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.String, DriverEntityValueType.None, null,
                    new DriverEntityLocalizedString(name, null), null, null, values, null, null, null),
                UiMetadata,
                (instance, _) => new DriverEntityValue(getter(instance) ?? string.Empty));
        }

        /// <summary>
        /// Bounds and step go into a DriverEntityValueRange; the getter result is passed on as is
        /// and is not clamped to that range here.
        /// </summary>
        public static PropertyInstance Number(string name, double min, double max, double step, string units,
                                              Func<object, double> getter)
        {
            return new DelegatePropertyInstance(
                DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.Double, DriverEntityValueType.None, null,
                    new DriverEntityLocalizedString(name, null), new DriverEntityValueRange(min, max, step),
                    units, null, null, null, null),
                UiMetadata,
                (instance, _) => new DriverEntityValue(getter(instance)));
        }

        /// <summary>
        /// Text property with a default localized name; null getter results become empty strings.
        /// </summary>
        public static PropertyInstance Text(Func<object, string> getter)
        {
            return new DelegatePropertyInstance(
                DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.String, DriverEntityValueType.None, null,
                    default(DriverEntityLocalizedString), null, null, null, null, null, null),
                UiMetadata,
                (instance, _) => new DriverEntityValue(getter(instance) ?? string.Empty));
        }

        /// <summary>
        /// Boolean property that reports the getter result on every read.
        /// </summary>
        public static PropertyInstance Flag(Func<object, bool> getter)
        {
            return new DelegatePropertyInstance(
                DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.Boolean, DriverEntityValueType.None, null,
                    default(DriverEntityLocalizedString), null, null, null, null, null, null),
                UiMetadata,
                (instance, _) => new DriverEntityValue(getter(instance)));
        }

        /// <summary>
        /// Command with an empty parameter dictionary; the action runs inside the handler before
        /// the callback, so if it throws the callback line is not reached.
        /// </summary>
        public static CommandInstance Command(string id, string friendlyName, bool programmable, Action action)
        {
            var definition = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition>(), null, null,
                new DriverEntityLocalizedString(friendlyName, null));
            return new DelegateCommandInstance(
                id, definition, new DriverEntityCommandMetadata(programmable, false),
                (commandId, instance, args, typeLookup, callback) =>
                {
                    action();
                    callback(new DriverEntityCommandResult(false, null));
                },
                new string[0]);
        }

        /// <summary>
        /// Comando com UM parametro "value" de lista fixa de ids.
        /// </summary>
        public static CommandInstance ChoiceCommand(string id, string friendlyName, string parameterName,
                                                    IEnumerable<KeyValuePair<string, string>> options,
                                                    Action<string> action)
        {
            var values = options.Select(o =>
                new DriverEntityAvailableValue(o.Key, new DriverEntityLocalizedString(o.Value, o.Value), false)).ToArray();
            // The parameter type is a string limited to the option ids built above.
            var valueType = new DriverEntityTypeDefinition(
                DriverEntityValueType.String, DriverEntityValueType.None, null, null, null, values, null);
            var definition = new DriverEntityCommandDefinition(
                new Dictionary<string, DriverEntityParameterDefinition>
                {
                    ["value"] = new DriverEntityParameterDefinition(
                        new DriverEntityLocalizedString(parameterName, null), null, valueType,
                        null, null, null, null, false, false, null)
                },
                null, null, new DriverEntityLocalizedString(friendlyName, null));
            return new DelegateCommandInstance(
                id, definition, new DriverEntityCommandMetadata(true, false),
                (commandId, instance, args, typeLookup, callback) =>
                {
                    DriverEntityValue raw;
                    // Missing args or a missing "value" entry pass null to the action; otherwise
                    // ReadString turns a text or numeric argument into a string, or null if
                    // neither read works.
                    string value = args != null && args.TryGetValue("value", out raw) ? ConfigValues.ReadString(raw) : null;
                    action(value);
                    callback(new DriverEntityCommandResult(false, null));
                },
                new[] { "value" });
        }

        /// <summary>Evento do driver, sem propriedades, disparado manualmente.</summary>
        public static ManuallyRaisedEventInstance Event(string id, string friendlyName)
        {
            // The event definition has an empty property dictionary, so raising it carries no
            // property values.
            return new ManuallyRaisedEventInstance(
                id, new DriverEntityEventDefinition(
                    new Dictionary<string, DriverEntityPropertyDefinition>(),
                    new DriverEntityLocalizedString(friendlyName, null)),
                new DriverEntityEventMetadata(true, null));
        }
    }
}
