// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// The entity model's core: properties, commands and events by id, each with the instance that
    /// was given when it was added, and the notifications a host hears.
    /// </summary>
    public abstract class DriverEntity : IDisposable
    {
        readonly Dictionary<string, (PropertyInstance Property, object Instance)> _properties =
            new Dictionary<string, (PropertyInstance, object)>(StringComparer.Ordinal);
        readonly Dictionary<string, (CommandInstance Command, object Instance)> _commands =
            new Dictionary<string, (CommandInstance, object)>(StringComparer.Ordinal);
        readonly Dictionary<string, ManuallyRaisedEventInstance> _events =
            new Dictionary<string, ManuallyRaisedEventInstance>(StringComparer.Ordinal);

        protected DriverEntity(string controllerId)
        {
            ControllerId = controllerId;
        }

        public string ControllerId { get; }

        /// <summary>Guards the definition tables; entities hold it while they redefine several ids at once.</summary>
        protected DefinitionLock DefinitionLock { get; } = new DefinitionLock();

        #region Definitions

        /// <summary>Adds or replaces.</summary>
        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (DefinitionLock.Sync) _properties[id] = (property, instance);
        }

        /// <summary>Adds or replaces.</summary>
        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (DefinitionLock.Sync) _commands[id] = (command, instance);
        }

        /// <summary>Adds or replaces; from now on ev.RaiseEvent reaches this entity's EventRaised.</summary>
        protected void AddEvent(object instance, string id, ManuallyRaisedEventInstance ev)
        {
            lock (DefinitionLock.Sync)
            {
                ManuallyRaisedEventInstance old;
                if (_events.TryGetValue(id, out old) && old != ev) old.Owner = null;
                _events[id] = ev;
                ev.Owner = this;
            }
        }

        protected void RemoveEvent(string id)
        {
            lock (DefinitionLock.Sync)
            {
                ManuallyRaisedEventInstance ev;
                if (!_events.TryGetValue(id, out ev)) return;
                ev.Owner = null;
                _events.Remove(id);
            }
        }

        /// <summary>Null when unknown; otherwise the command bound to its stored instance.</summary>
        protected CommandInstance GetCommand(string id)
        {
            (CommandInstance Command, object Instance) entry;
            lock (DefinitionLock.Sync)
                if (!_commands.TryGetValue(id, out entry)) return null;
            return new BoundCommand(entry.Command, entry.Instance);
        }

        #endregion

        #region Notifications

        public event Action<string, string, DriverEntityValue> PropertyChanged;
        public event Action<string, string> EventRaised;
        public event Action<string> DefinitionChanged;
        public event Action<IReadOnlyList<ConfigurableDriverEntity>, IReadOnlyList<string>> SubControllersChanged;

        protected void NotifyPropertyChanged(string id, DriverEntityValue value) => PropertyChanged?.Invoke(ControllerId, id, value);

        protected void RaiseDefinitionChangedEvent() => DefinitionChanged?.Invoke(ControllerId);

        internal void OnEventRaised(string id) => EventRaised?.Invoke(ControllerId, id);

        /// <summary>The dispatching controller registers the added children and drops the removed ids.</summary>
        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removed)
        {
            SubControllersChanged?.Invoke(
                (added ?? Enumerable.Empty<ConfigurableDriverEntity>()).ToList(),
                (removed ?? Enumerable.Empty<string>()).ToList());
        }

        /// <summary>An object value with one entry per key, each converted like a reflected property.</summary>
        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
        {
            var values = new Dictionary<string, DriverEntityValue>(StringComparer.Ordinal);
            foreach (var entry in entries)
                values[entry.Key] = DataTypes.ToValue(entry.Value) ?? default(DriverEntityValue);
            return new DriverEntityValue(values);
        }

        #endregion

        #region Host side

        public IReadOnlyList<string> PropertyIds { get { lock (DefinitionLock.Sync) return _properties.Keys.ToList(); } }
        public IReadOnlyList<string> CommandIds { get { lock (DefinitionLock.Sync) return _commands.Keys.ToList(); } }
        public IReadOnlyList<string> EventIds { get { lock (DefinitionLock.Sync) return _events.Keys.ToList(); } }

        /// <summary>Null for an unknown id or a null value. The getter runs outside the lock.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            (PropertyInstance Property, object Instance) entry;
            lock (DefinitionLock.Sync)
                if (!_properties.TryGetValue(id, out entry)) return null;
            return entry.Property.GetValue(entry.Instance, null);
        }

        /// <summary>An unknown id or an exception from the command comes back as an error result.</summary>
        public void ExecuteCommand(string commandId, IReadOnlyDictionary<string, DriverEntityValue> args,
                                   Action<DriverEntityCommandResult> callback)
        {
            var command = GetCommand(commandId);
            if (command == null)
            {
                callback(new DriverEntityCommandResult(true, "unknown command " + commandId));
                return;
            }
            bool answered = false;
            try
            {
                command.Execute(commandId, null, args ?? new Dictionary<string, DriverEntityValue>(), null,
                    result => { answered = true; callback(result); });
            }
            catch (Exception e) when (!answered)
            {
                callback(new DriverEntityCommandResult(true, e.Message));
            }
        }

        #endregion

        /// <summary>Detaches the events, so a late timer raises nothing.</summary>
        public virtual void Dispose()
        {
            lock (DefinitionLock.Sync)
                foreach (var ev in _events.Values)
                    ev.Owner = null;
        }

        /// <summary>Runs the stored command with its stored instance, whatever instance it is given.</summary>
        sealed class BoundCommand : CommandInstance
        {
            readonly CommandInstance _command;
            readonly object _instance;

            public BoundCommand(CommandInstance command, object instance)
                : base(command.Id, command.Definition, command.Metadata, command.ParameterIds)
            {
                _command = command;
                _instance = instance;
            }

            public override void Execute(string commandId, object instance, IReadOnlyDictionary<string, DriverEntityValue> args,
                                         object typeLookup, Action<DriverEntityCommandResult> callback)
                => _command.Execute(commandId, _instance, args, typeLookup, callback);
        }
    }

    /// <summary>A re-entrant lock on an entity's definitions; Dispose of what Enter returns exits it.</summary>
    public sealed class DefinitionLock
    {
        internal readonly object Sync = new object();

        internal DefinitionLock() { }

        public IDisposable Enter()
        {
            Monitor.Enter(Sync);
            return new Exit(Sync);
        }

        sealed class Exit : IDisposable
        {
            object _sync;
            public Exit(object sync) { _sync = sync; }
            public void Dispose()
            {
                var sync = Interlocked.Exchange(ref _sync, null);
                if (sync != null) Monitor.Exit(sync);
            }
        }
    }
}
