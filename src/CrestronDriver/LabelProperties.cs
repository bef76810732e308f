/*
 * Exposes each id in Strings.LabelIds as a text property. Register adds the properties with
 * getters that look up the label on every read, and NotifyAll pushes each current label value
 * through a notify callback.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>Uma propriedade de texto por rotulo traduzido, com o valor tirado de Strings.</summary>
    internal static class LabelProperties
    {
        /// <summary>
        /// Taking a Func instead of a Strings object means each read uses whatever Strings the func
        /// returns at that moment; each loop iteration captures its own labelId, so each property
        /// reads its own label.
        /// </summary>
        public static void Register(Action<string, PropertyInstance> addProperty, Func<Strings> strings)
        {
            var metadata = new DriverEntityPropertyMetadata(false, true, false);
            foreach (var labelId in Strings.LabelIds)
            {
                var definition = DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.String, DriverEntityValueType.None, null,
                    default(DriverEntityLocalizedString), null, null, null, null, null, null);
                addProperty(labelId, new DelegatePropertyInstance(
                    definition, metadata,
                    (instance, _) => new DriverEntityValue(strings().Label(labelId))));
            }
        }

        /// <summary>
        /// Uses the Strings object passed in, so callers pick which text set is sent for every
        /// label.
        /// </summary>
        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            foreach (var labelId in Strings.LabelIds)
                notify(labelId, new DriverEntityValue(strings.Label(labelId)));
        }
    }
}
