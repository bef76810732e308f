// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What a driver assembly exposes to the host, named by [assembly: DriverAssemblyEntryPoint(...)].</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class DriverAssemblyEntryPointAttribute : Attribute
    {
        public DriverAssemblyEntryPointAttribute(Type entryPointType) { EntryPointType = entryPointType; }
        public Type EntryPointType { get; }
    }

    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath, IDriverLogger logger)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
            Logger = logger;
        }

        public string DriverId { get; }
        public string DriverDataDirectoryPath { get; }
        public IDriverLogger Logger { get; }
    }

    /// <summary>The host's handle on a driver: its entities by controller id, its configuration and its notifications.</summary>
    public abstract class DriverController : IDisposable
    {
        public const string RootControllerId = "root";

        /// <summary>The root first, then the children in ordinal order.</summary>
        public abstract IReadOnlyList<string> ControllerIds { get; }

        /// <summary>Null when unknown.</summary>
        public abstract DriverEntity GetEntity(string controllerId);

        /// <summary>The root's configuration controller; may be null.</summary>
        public abstract DataDrivenConfigurationController Configuration { get; }

        /// <summary>The errors per item, or null when the values were applied.</summary>
        public IDictionary<string, string> ApplyConfiguration(IDictionary<string, DriverEntityValue?> values)
        {
            if (Configuration == null) throw new InvalidOperationException("The driver has no configuration.");
            return Configuration.Apply(values);
        }

        public event Action<string, string, DriverEntityValue> PropertyChanged;
        public event Action<string, string> EventRaised;
        public event Action<string> DefinitionChanged;

        protected void OnPropertyChanged(string controllerId, string propertyId, DriverEntityValue value) =>
            PropertyChanged?.Invoke(controllerId, propertyId, value);
        protected void OnEventRaised(string controllerId, string eventId) => EventRaised?.Invoke(controllerId, eventId);
        protected void OnDefinitionChanged(string controllerId) => DefinitionChanged?.Invoke(controllerId);

        public abstract void Dispose();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>An entity with its controller id and, for the root, its configuration controller.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, DriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public DriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }

    /// <summary>
    /// Keeps the root and the children it (or a child) registers, and passes their notifications
    /// on as its own.
    /// </summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        readonly ConfigurableDriverEntity _root;
        readonly Dictionary<string, ConfigurableDriverEntity> _entities = new Dictionary<string, ConfigurableDriverEntity>(StringComparer.Ordinal);

        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object options)
        {
            _root = root;
            Register(root);
        }

        public override IReadOnlyList<string> ControllerIds
        {
            get
            {
                lock (_entities)
                    return new[] { _root.ControllerId }
                        .Concat(_entities.Keys.Where(id => id != _root.ControllerId).OrderBy(id => id, StringComparer.Ordinal))
                        .ToList();
            }
        }

        public override DriverEntity GetEntity(string controllerId)
        {
            ConfigurableDriverEntity entry;
            lock (_entities)
                return controllerId != null && _entities.TryGetValue(controllerId, out entry) ? entry.Entity : null;
        }

        public override DataDrivenConfigurationController Configuration => _root.ConfigurationController;

        /// <summary>The root disposes its children.</summary>
        public override void Dispose() => _root.Entity.Dispose();

        void Register(ConfigurableDriverEntity entry)
        {
            lock (_entities)
            {
                Unregister(entry.ControllerId);
                _entities[entry.ControllerId] = entry;
                entry.Entity.PropertyChanged += OnPropertyChanged;
                entry.Entity.EventRaised += OnEventRaised;
                entry.Entity.DefinitionChanged += OnDefinitionChanged;
                entry.Entity.SubControllersChanged += OnSubControllersChanged;
            }
        }

        /// <summary>Stops listening; the platform disposes removed entities itself.</summary>
        void Unregister(string controllerId)
        {
            ConfigurableDriverEntity entry;
            if (!_entities.TryGetValue(controllerId, out entry)) return;
            _entities.Remove(controllerId);
            entry.Entity.PropertyChanged -= OnPropertyChanged;
            entry.Entity.EventRaised -= OnEventRaised;
            entry.Entity.DefinitionChanged -= OnDefinitionChanged;
            entry.Entity.SubControllersChanged -= OnSubControllersChanged;
        }

        void OnSubControllersChanged(IReadOnlyList<ConfigurableDriverEntity> added, IReadOnlyList<string> removed)
        {
            lock (_entities)
            {
                foreach (var id in removed)
                    if (id != _root.ControllerId) Unregister(id);
                foreach (var entry in added)
                    Register(entry);
            }
        }
    }
}
