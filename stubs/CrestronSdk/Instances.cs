// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityPropertyDefinition Definition { get; }
        public DriverEntityPropertyMetadata Metadata { get; }

        public abstract DriverEntityValue? GetValue(object instance, object typeLookup);
    }

    /// <summary>A property whose value comes from getter(instance, typeLookup) on every read.</summary>
    public sealed class DelegatePropertyInstance : PropertyInstance
    {
        readonly Func<object, object, DriverEntityValue> _getter;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata,
                                        Func<object, object, DriverEntityValue> getter)
            : base(definition, metadata)
        {
            _getter = getter;
        }

        public override DriverEntityValue? GetValue(object instance, object typeLookup) => _getter(instance, typeLookup);
    }

    public delegate void CommandExecutor(string commandId, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                                         object typeLookup, Action<DriverEntityCommandResult> callback);

    public abstract class CommandInstance
    {
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, string[] parameterIds)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
            ParameterIds = parameterIds ?? new string[0];
        }

        public string Id { get; }
        public DriverEntityCommandDefinition Definition { get; }
        public DriverEntityCommandMetadata Metadata { get; }
        public string[] ParameterIds { get; }

        public abstract void Execute(string commandId, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                                     object typeLookup, Action<DriverEntityCommandResult> callback);
    }

    public sealed class DelegateCommandInstance : CommandInstance
    {
        readonly CommandExecutor _executor;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
                                       CommandExecutor executor, string[] parameterIds)
            : base(id, definition, metadata, parameterIds)
        {
            _executor = executor;
        }

        public override void Execute(string commandId, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                                     object typeLookup, Action<DriverEntityCommandResult> callback)
            => _executor(commandId, instance, args, typeLookup, callback);
    }

    /// <summary>An event the driver raises itself; it reaches only the entity it is added to.</summary>
    public sealed class ManuallyRaisedEventInstance
    {
        public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
        }

        public string Id { get; }
        public DriverEntityEventDefinition Definition { get; }
        public DriverEntityEventMetadata Metadata { get; }

        /// <summary>Set by AddEvent, cleared by RemoveEvent and Dispose.</summary>
        internal volatile DriverEntity Owner;

        /// <summary>Does nothing while the event is not added to an entity.</summary>
        public void RaiseEvent(IReadOnlyDictionary<string, DriverEntityValue> properties) => Owner?.OnEventRaised(Id);
    }

    /// <summary>The text of &lt;folder&gt;/UiDefinition.xml as a String property.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        readonly string _text;

        UiDefinitionProperty(string text)
            : base(DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.None, null,
                       default(DriverEntityLocalizedString), null, null, null, null, null, null),
                   new DriverEntityPropertyMetadata(true, false, false))
        {
            _text = text;
        }

        /// <summary>Null when the folder does not exist; throws when its UiDefinition.xml is missing or is not XML.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string folder, IDriverLogger logger, LogEntryLevel level)
        {
            if (!Directory.Exists(folder)) return null;
            string path = Path.Combine(folder, "UiDefinition.xml");
            if (!File.Exists(path)) throw new InvalidOperationException("UI definition missing: " + path);
            string text = File.ReadAllText(path);
            try
            {
                XDocument.Parse(text);
            }
            catch (XmlException e)
            {
                throw new InvalidOperationException("UI definition is not valid XML: " + path, e);
            }
            logger?.Log(null, level, "UI definition loaded from " + path);
            return new UiDefinitionProperty(text);
        }

        public override DriverEntityValue? GetValue(object instance, object typeLookup) => new DriverEntityValue(_text);
    }

    /// <summary>"extension:doCommand": runs the entity's command named by "command" with the other arguments.</summary>
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        readonly Func<string, CommandInstance> _getCommand;
        readonly IDriverLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, IDriverLogger logger)
            : base("extension:doCommand", Extension.Definition("Do Command", "command"), Extension.Metadata, new[] { "command" })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(string commandId, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                                     object typeLookup, Action<DriverEntityCommandResult> callback)
        {
            DriverEntityValue command;
            if (args == null || !args.TryGetValue("command", out command))
                callback(new DriverEntityCommandResult(true, "bad parameter command"));
            else
                Extension.Run(_getCommand, _logger, command.ToString(), instance,
                    args.Where(a => a.Key != "command").ToDictionary(a => a.Key, a => a.Value), typeLookup, callback);
        }
    }

    /// <summary>"extension:setPropertyValue": runs set&lt;Property&gt; ("isOn" gives "setIsOn") with { "value": value }.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : CommandInstance
    {
        readonly Func<string, CommandInstance> _getCommand;
        readonly IDriverLogger _logger;

        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, IDriverLogger logger)
            : base("extension:setPropertyValue", Extension.Definition("Set Property Value", "property", "value"), Extension.Metadata,
                   new[] { "property", "value" })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(string commandId, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                                     object typeLookup, Action<DriverEntityCommandResult> callback)
        {
            DriverEntityValue property, value;
            string name = args != null && args.TryGetValue("property", out property) ? property.ToString() : string.Empty;
            if (name.Length == 0 || !args.TryGetValue("value", out value))
                callback(new DriverEntityCommandResult(true, "bad parameter property/value"));
            else
                Extension.Run(_getCommand, _logger, "set" + char.ToUpperInvariant(name[0]) + name.Substring(1), instance,
                    new Dictionary<string, DriverEntityValue> { ["value"] = value }, typeLookup, callback);
        }
    }

    /// <summary>What the two extension executors share.</summary>
    static class Extension
    {
        public static readonly DriverEntityCommandMetadata Metadata = new DriverEntityCommandMetadata(false, true);

        /// <summary>The first parameter is a String; the others take any kind.</summary>
        public static DriverEntityCommandDefinition Definition(string name, params string[] parameterIds)
        {
            return new DriverEntityCommandDefinition(
                parameterIds.ToDictionary(id => id, id => new DriverEntityParameterDefinition(new DriverEntityLocalizedString(id, null), null,
                    new DriverEntityTypeDefinition(id == parameterIds[0] ? DriverEntityValueType.String : DriverEntityValueType.None,
                        DriverEntityValueType.None, null, null, null, null, null),
                    null, null, null, null, false, false, null)),
                null, null, new DriverEntityLocalizedString(name, null));
        }

        /// <summary>An unknown command is logged as a warning and fails.</summary>
        public static void Run(Func<string, CommandInstance> getCommand, IDriverLogger logger, string commandId, object instance,
                               IReadOnlyDictionary<string, DriverEntityValue> args, object typeLookup,
                               Action<DriverEntityCommandResult> callback)
        {
            var command = getCommand(commandId);
            if (command == null)
            {
                logger?.Log(null, LogEntryLevel.Warning, "unknown command " + commandId);
                callback(new DriverEntityCommandResult(true, "unknown command " + commandId));
                return;
            }
            command.Execute(commandId, instance, args, typeLookup, callback);
        }
    }
}
