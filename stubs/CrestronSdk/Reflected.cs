// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>
    /// An entity whose [EntityProperty] properties and [EntityCommand] methods become its properties
    /// and commands. Getters run only when a value is read, since derived constructors run after this one.
    /// </summary>
    public class ReflectedAttributeDriverEntity : DriverEntity
    {
        protected ReflectedAttributeDriverEntity(string controllerId) : base(controllerId)
        {
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>(true);
                if (attribute == null) continue;
                var type = attribute.Type != DriverEntityValueType.None ? attribute.Type : DataTypes.Infer(property.PropertyType);
                var definition = DriverEntityPropertyDefinition.Create(type, DriverEntityValueType.None, null,
                    new DriverEntityLocalizedString(attribute.FriendlyName, null), null, null, null, attribute.ItemTypeRef, null, null);
                var metadata = property.GetCustomAttribute<EntityPropertyMetadataAttribute>(true);
                AddProperty(this, attribute.Id ?? DataTypes.CamelCase(property.Name),
                    new ReflectedProperty(definition, new DriverEntityPropertyMetadata(false, metadata?.ExtensionUiProperty ?? false, false), property));
            }

            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>(true);
                if (attribute == null) continue;
                string id = attribute.Id ?? DataTypes.CamelCase(method.Name);
                var metadata = method.GetCustomAttribute<EntityCommandMetadataAttribute>(true);
                var parameters = method.GetParameters();
                var ids = new string[parameters.Length];
                var definitions = new Dictionary<string, DriverEntityParameterDefinition>();
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i].GetCustomAttribute<EntityParameterAttribute>();
                    ids[i] = parameter?.Id ?? parameters[i].Name;
                    var type = parameter != null && parameter.Type != DriverEntityValueType.None
                        ? parameter.Type : DataTypes.Infer(parameters[i].ParameterType);
                    definitions[ids[i]] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString(ids[i], null), null,
                        new DriverEntityTypeDefinition(type, DriverEntityValueType.None, null, null, null, null, null),
                        null, null, null, null, false, false, null);
                }
                var target = method;
                AddCommand(this, id, new DelegateCommandInstance(id,
                    new DriverEntityCommandDefinition(definitions, null, null, new DriverEntityLocalizedString(attribute.FriendlyName, null)),
                    new DriverEntityCommandMetadata(metadata?.Programmable ?? false, false),
                    (commandId, instance, args, typeLookup, callback) => Invoke(target, ids, instance, args, callback),
                    ids));
            }
        }

        /// <summary>
        /// Maps the arguments by parameter id and converts them; a missing or unconvertible one
        /// fails the command without running it. Exceptions of the method come out unwrapped.
        /// </summary>
        static void Invoke(MethodInfo method, string[] ids, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                           Action<DriverEntityCommandResult> callback)
        {
            var parameters = method.GetParameters();
            var values = new object[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                DriverEntityValue arg;
                if (args == null || !args.TryGetValue(ids[i], out arg) || !DataTypes.TryToClr(arg, parameters[i].ParameterType, out values[i]))
                {
                    callback(new DriverEntityCommandResult(true, "bad parameter " + ids[i]));
                    return;
                }
            }
            try
            {
                method.Invoke(instance, values);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            callback(new DriverEntityCommandResult(false, null));
        }

        /// <summary>The property's current getter value, converted.</summary>
        sealed class ReflectedProperty : PropertyInstance
        {
            readonly PropertyInfo _property;

            public ReflectedProperty(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata, PropertyInfo property)
                : base(definition, metadata)
            {
                _property = property;
            }

            public override DriverEntityValue? GetValue(object instance, object typeLookup) => DataTypes.ToValue(_property.GetValue(instance));
        }
    }
}
