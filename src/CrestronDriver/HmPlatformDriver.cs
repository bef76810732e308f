/*
 * Acts as the driver's root entity, owning the Smart Center connection, the manifest-driven
 * configuration, the licence client and one child entity per supported device. The constructor
 * only wires these together; the first configuration the host accepts calls Start, which restores
 * saved devices as children and starts the licence client. After that, controller events drive
 * everything: state and version changes rewrite the status properties, device changes create,
 * update or replace children through Replace, and finished discoveries remove devices that were
 * not reported. Each device change saves the controller's list and re-derives runScene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Crestron.Licensing;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Entity raiz do driver: configuracao, conexao com a Smart Center, licenca e um componente por dispositivo.
    /// </summary>
    internal sealed class HmPlatformDriver : ReflectedAttributeDriverEntity
    {
        private readonly DriverControllerCreationArgs _args;
        private readonly DriverImplementationResources _resources;
        private readonly UiDefinitionProperty _uiDefinition;
        /// <summary>
        /// These are created here and disposed in Dispose; the licence client receives them in the
        /// constructor.
        /// </summary>
        private readonly TimerLicenseScheduler _scheduler = new TimerLicenseScheduler();
        private readonly HttpLicenseTransport _transport = new HttpLicenseTransport();
        private readonly LicenseClient _license;
        private readonly DeviceStore _deviceStore;
        /// <summary>Guards _entities and _sceneKey.</summary>
        private readonly object _lock = new object();
        /// <summary>
        /// The map is keyed by the Smart Center device id, and each child's ControllerId is "hm"
        /// followed by that id.
        /// </summary>
        private readonly Dictionary<int, HmChildEntity> _entities = new Dictionary<int, HmChildEntity>();
        /// <summary>
        /// _started turns true once, in Start, and never back. It decides whether new children are
        /// started and whether definition changes are raised.
        /// </summary>
        private bool _started, _isOnline, _isReady;
        private string _status = string.Empty, _version = string.Empty, _licenseText = string.Empty, _devices = string.Empty;
        /// <summary>
        /// The key starts null, so the first DefineScenes call always defines runScene, even with
        /// no scenes, whose key is the empty string.
        /// </summary>
        private string _sceneKey;

        public HmPlatformDriver(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(DriverController.RootControllerId)
        {
            _args = args;
            _resources = resources;
            Controller = new HmController(LogInfo);
            // ApplyConfiguration receives the merged values from the configuration controller, and
            // it always returns null, which accepts them.
            ConfigurationController = new DataDrivenConfigurationController(
                DataDrivenConfigurationControllerArgs.FromResources(args, resources, ControllerId), ApplyConfiguration);

            // One file, HmStore.txt in the driver data directory, backs both the licence state and
            // the saved device list.
            ILicenseStore store = new FileLicenseStore(Path.Combine(args.DriverDataDirectoryPath, "HmStore.txt"));
            _license = new LicenseClient(new ProcessorLicenseHost(args.DriverId), _scheduler, store, _transport);
            _deviceStore = new DeviceStore(store, args.DriverId, LogInfo);
            // This gates commands on the licence alone, whereas CommandsEnabled below also
            // requires a supported Smart Center version.
            Controller.CommandsAllowed = () => _license.Verdict == LicenseVerdict.Ok;

            string folder = Path.Combine(args.DriverDataDirectoryPath, "platform");
            // A missing platform UI folder makes construction throw, so the driver cannot be
            // created without that folder.
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(folder, resources.InitLogger, LogEntryLevel.Info)
                ?? throw new InvalidOperationException("UiDefinition not found at '" + folder + "'.");
            AddProperty(this, "extension:uiDefinition", _uiDefinition);
            // The labels read Strings through the delegate, so they follow a later language
            // change, which ApplyConfiguration then notifies.
            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => Strings);

            AddCommand(this, "reconnect", DynamicDefinitions.Command("reconnect", "Reconnect", true, Controller.Restart));
            AddCommand(this, "checkLicense", DynamicDefinitions.Command("checkLicense", "Check License", false, () => _license.CheckAsync()));
            AddCommand(this, "refreshStatus", DynamicDefinitions.Command("refreshStatus", "Refresh Status", true, () => Controller.RequestAllStatus()));
            AddCommand(this, "refreshList", DynamicDefinitions.Command("refreshList", "Refresh List", false, () => Controller.Discover(true)));
            // _started is still false at this point, so this first definition raises no
            // DefinitionChanged event.
            DefineScenes();

            Controller.StateChanged += OnStateChanged;
            Controller.VersionChanged += UpdateStatus;
            Controller.DeviceChanged += OnDeviceChanged;
            // Status reports and errors for ids with no child, such as scenes or unsupported
            // devices, are dropped by the null check.
            Controller.StatusReceived += (id, status) => Entity(id)?.ReceiveStatus(status);
            Controller.DeviceError += id => Entity(id)?.MarkDeviceOffline();
            Controller.DiscoveryFinished += OnDiscoveryFinished;
            _license.VerdictChanged += OnVerdictChanged;
            // These calls seed the status, version, licence and device texts from the controller's
            // initial state before any configuration arrives.
            UpdateStatus();
            UpdateDevices();
        }

        #region References

        public DataDrivenConfigurationController ConfigurationController { get; }
        public HmController Controller { get; }
        public Strings Strings { get; private set; } = Strings.Portuguese;

        /// <summary>Comandos para a Smart Center: licenca valida e versao suportada.</summary>
        public bool CommandsEnabled => _license.Verdict == LicenseVerdict.Ok && !Controller.VersionOutdated;
        public int MotionDelaySeconds { get; private set; } = 30;
        public int ClickDelayMs { get; private set; } = 500;
        public double AcSetpointMin { get; private set; } = 16;
        public double AcSetpointMax { get; private set; } = 30;
        public bool AcHeatEnabled { get; private set; }

        public void LogInfo(string message) => _args.Logger.Log(ControllerId, LogEntryLevel.Info, message);
        public void LogError(string message) => _args.Logger.Log(ControllerId, LogEntryLevel.Error, message);

        #endregion

        #region Entity model properties

        [EntityProperty(Id = "status", FriendlyName = "Status", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Status { get => _status; private set => Set("status", value, ref _status); }

        [EntityProperty(Id = "version", FriendlyName = "Version", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Version { get => _version; private set => Set("version", value, ref _version); }

        [EntityProperty(Id = "license", FriendlyName = "License", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string License { get => _licenseText; private set => Set("license", value, ref _licenseText); }

        [EntityProperty(Id = "devices", FriendlyName = "Devices", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Devices { get => _devices; private set => Set("devices", value, ref _devices); }

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline { get => _isOnline; private set => Set("onlineIndicator:isOnline", value, ref _isOnline); }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady { get => _isReady; private set => Set("readyIndicator:isReady", value, ref _isReady); }

        [EntityProperty(Id = "platform:managedDevices", Type = DriverEntityValueType.DeviceDictionary, ItemTypeRef = "platform:ManagedDevice")]
        public IDictionary<string, PlatformManagedDevice> ManagedDevices
        {
            get
            {
                // Each read builds a fresh dictionary under the lock, keyed by child ControllerId.
                // The type text follows the current language.
                lock (_lock)
                    return _entities.Values.ToDictionary(e => e.ControllerId, e => new PlatformManagedDevice(
                        Category(e.Device), e.Device.DisplayName, "Home Manager",
                        HmProtocol.TypeDescription(e.Device.Type, Strings.IsPortuguese), e.HmId.ToString(CultureInfo.InvariantCulture)));
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Both change flags compare against the previous properties before those are overwritten.
        /// A missing item falls back to its default: no port gives HmProtocol.DefaultPort, and no
        /// motionDelay gives 30.
        /// </summary>
        private IDictionary<string, string> ApplyConfiguration(IDictionary<string, DriverEntityValue?> values)
        {
            string host = Text(values, "host");
            int port = Number(values, "port", HmProtocol.DefaultPort);
            Strings strings = Strings.For(Text(values, "language"));
            bool languageChanged = strings != Strings;
            // Number returns an int, so configured setpoints are always whole degrees.
            double acMin = Number(values, "acSetpointMin", 16), acMax = Number(values, "acSetpointMax", 30);
            DriverEntityValue? heat;
            // Heating is on only for a present Boolean true value, so a text value such as "true"
            // leaves it off.
            bool acHeat = values.TryGetValue("acHeat", out heat) && heat?.ValueType == DriverEntityValueType.Boolean && heat.Value.GetValue<bool>();
            bool acChanged = acMin != AcSetpointMin || acMax != AcSetpointMax || acHeat != AcHeatEnabled;

            Strings = strings;
            MotionDelaySeconds = Number(values, "motionDelay", 30);
            ClickDelayMs = Number(values, "clickDelay", 500);
            AcSetpointMin = acMin;
            AcSetpointMax = acMax;
            AcHeatEnabled = acHeat;
            _license.Url = Text(values, "licenseServer");

            // The managed-device type texts depend on the language, so they are republished
            // together with the labels.
            if (languageChanged)
            {
                LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
                NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
            }
            // Later configurations refresh every child only when the language or an AC setting
            // changed.
            if (!_started) Start();
            else if (languageChanged || acChanged)
                foreach (HmChildEntity entity in Entities()) entity.Refresh();
            UpdateStatus();
            UpdateDevices();
            // The connection settings are applied last, after Start has restored the devices and
            // the properties have been updated.
            Controller.Configure(host, port);
            return null;
        }

        private static string Text(IDictionary<string, DriverEntityValue?> values, string id)
        {
            DriverEntityValue? value;
            // A missing item, a null value, or a value that ConfigValues cannot read as text all
            // give the empty string.
            return values.TryGetValue(id, out value) && value.HasValue ? ConfigValues.ReadString(value.Value) ?? string.Empty : string.Empty;
        }

        private static int Number(IDictionary<string, DriverEntityValue?> values, string id, int fallback)
        {
            DriverEntityValue? value;
            return values.TryGetValue(id, out value) && value.HasValue ? ConfigValues.ReadInt(value.Value, fallback) : fallback;
        }

        /// <summary>
        /// The first accepted configuration starts the platform: the saved device list comes back
        /// as entities before the connection, then the licence is checked.
        /// </summary>
        private void Start()
        {
            _started = true;
            // Ready turns true at the first configuration, and nothing here sets it back.
            ReadyIndicatorIsReady = true;
            List<HmDevice> saved = _deviceStore.Load();
            // OnDeviceChanged saves Controller.Devices after each restored entity, so the
            // controller receives the list first.
            Controller.Load(saved);
            // Started is already set, so each restored entity starts as it is created.
            foreach (HmDevice device in saved) OnDeviceChanged(device);
            // The licence client starts last, once the restored children exist.
            _license.Start();
        }

        #endregion

        #region Status

        private void OnStateChanged()
        {
            UpdateStatus();
            UpdateDevices();
            // Every child gets UpdateOnline after the root's status and device texts are
            // rewritten.
            foreach (HmChildEntity entity in Entities()) entity.UpdateOnline();
        }

        private void OnVerdictChanged(LicenseVerdict verdict)
        {
            UpdateStatus();
            // Sem licenca a conexao nao leu nada: le versao, dispositivos e status de novo.
            if (verdict == LicenseVerdict.Ok) Controller.Restart();
        }

        private void UpdateStatus()
        {
            Strings s = Strings;
            string text;
            switch (Controller.State)
            {
                case HmState.Connecting: text = s.Connecting; break;
                case HmState.Online: text = s.Connected; break;
                // With RetrySeconds at 10 the text is s.RetryIn(10); at 0 it is the plain
                // Disconnected text.
                case HmState.Disconnected: text = Controller.RetrySeconds > 0 ? s.RetryIn(Controller.RetrySeconds) : s.Disconnected; break;
                default: text = s.NotConfigured; break;
            }
            // Any verdict other than Ok appends the blocked note, so the Connected text becomes
            // that text plus " - " plus CommandsBlocked.
            if (_license.Verdict != LicenseVerdict.Ok) text += " - " + s.CommandsBlocked;
            Status = text;
            Version = s.Version(Controller.Version, Controller.VersionOutdated);
            License = _license.Verdict.ToString();
            OnlineIndicatorIsOnline = Controller.IsOnline;
        }

        private void UpdateDevices()
        {
            List<HmDevice> devices = Controller.Devices.ToList();
            int unsupported = devices.Count(d => d.Kind == HmKind.Unsupported);
            // Unsupported devices are counted separately, so 12 devices with 2 unsupported give
            // DevicesSummary(10, 2). While discovery runs, only the discovering text shows.
            Devices = Controller.IsDiscovering ? Strings.Discovering : Strings.DevicesSummary(devices.Count - unsupported, unsupported);
        }

        private void Set(string id, string value, ref string field)
        {
            // An equal value raises no notification, so repeated UpdateStatus calls publish only
            // real changes.
            if (field == value) return;
            field = value;
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        private void Set(string id, bool value, ref bool field)
        {
            if (field == value) return;
            field = value;
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        #endregion

        #region Devices

        private HmChildEntity Entity(int id)
        {
            // This returns null for an id that has no child.
            lock (_lock) { HmChildEntity entity; return _entities.TryGetValue(id, out entity) ? entity : null; }
        }

        private List<HmChildEntity> Entities()
        {
            // It returns a copy, so callers can stop, refresh or dispose children without holding
            // the lock.
            lock (_lock) return _entities.Values.ToList();
        }

        private void OnDeviceChanged(HmDevice device)
        {
            HmChildEntity old = Entity(device.Id), created = null;
            // If the kind is the same, the child is updated in place and old is cleared, so
            // Replace removes nothing. If the kind changes, for example from Switch to Dimmer for
            // device 5, a new child "hm5" takes over that map slot.
            if (old != null && old.Kind == device.Kind)
            {
                old.ApplyDevice(device);
                old = null;
            }
            else
            {
                created = Create(device);
                lock (_lock)
                {
                    // Create returns null for kinds with no entity, and the map then drops the id.
                    if (created != null) _entities[device.Id] = created;
                    else _entities.Remove(device.Id);
                }
            }
            // This also runs after an in-place update, with both arguments null, and then only
            // republishes the managed devices.
            Replace(created, old);
            // Before Start, children are only created; Start later starts each restored child as
            // it is created.
            if (created != null && _started) created.Start();
            DefineScenes();
            // The store always receives the controller's whole list, including scenes and
            // unsupported devices.
            _deviceStore.Save(Controller.Devices);
            UpdateDevices();
        }

        private void OnDiscoveryFinished(IReadOnlyCollection<int> ids)
        {
            // Devices missing from the ids the discovery reported are forgotten by the controller,
            // unregistered and disposed.
            foreach (HmDevice device in Controller.Devices.Where(d => !ids.Contains(d.Id)))
            {
                LogInfo("Dispositivo removido: ID " + device.Id + " - " + device.DisplayName);
                Controller.Forget(device.Id);
                HmChildEntity entity;
                lock (_lock)
                {
                    if (_entities.TryGetValue(device.Id, out entity)) _entities.Remove(device.Id);
                }
                Replace(null, entity);
            }
            DefineScenes();
            _deviceStore.Save(Controller.Devices);
            UpdateDevices();
        }

        /// <summary>Registers an added entity and removes an old one, then publishes the managed devices.</summary>
        private void Replace(HmChildEntity added, HmChildEntity removed)
        {
            // The old child is stopped before it is unregistered, and it is disposed only after
            // unregistering.
            removed?.Stop();
            UpdateSubControllers(
                added == null ? new ConfigurableDriverEntity[0] : new[] { new ConfigurableDriverEntity(added.ControllerId, added, null) },
                removed == null || added?.ControllerId == removed.ControllerId ? new string[0] : new[] { removed.ControllerId });
            removed?.Dispose();
            NotifyPropertyChanged("platform:managedDevices", CreateValueForEntries(ManagedDevices));
        }

        private HmChildEntity Create(HmDevice device)
        {
            // Device 7 becomes "hm7", and the invariant culture keeps the digits plain.
            string id = "hm" + device.Id.ToString(CultureInfo.InvariantCulture);
            string dir = _args.DriverDataDirectoryPath;
            switch (device.Kind)
            {
                case HmKind.Switch:
                case HmKind.Dimmer:
                case HmKind.Rgb:
                    return new HmLightEntity(id, device, this, _resources, dir);
                case HmKind.Trigger:
                    return new HmTriggerEntity(id, device, this, _resources, dir);
                case HmKind.Shade:
                    return new HmShadeEntity(id, device, this, _resources, dir);
                case HmKind.AirConditioner:
                case HmKind.Thermostat:
                    return new HmThermostatEntity(id, device, this, _resources, dir);
                case HmKind.Temperature:
                case HmKind.LightSensor:
                case HmKind.Motion:
                case HmKind.Contact:
                    return new HmSensorEntity(id, device, this, _resources, dir);
                case HmKind.Lock:
                    return new HmLockEntity(id, device, this, _resources, dir);
                case HmKind.Keypad:
                    return new HmKeypadEntity(id, device, this, _resources, dir);
                // Scenes, unsupported devices and any other kinds get no entity; scenes are
                // offered through runScene instead.
                default:
                    return null;
            }
        }

        private static DeviceUxCategory Category(HmDevice device)
        {
            switch (device.Kind)
            {
                case HmKind.Switch:
                case HmKind.Dimmer:
                case HmKind.Rgb: return DeviceUxCategory.Light;
                case HmKind.Shade: return DeviceUxCategory.Shade;
                case HmKind.AirConditioner: return DeviceUxCategory.Hvac;
                case HmKind.Thermostat: return DeviceUxCategory.Thermostat;
                case HmKind.Temperature:
                case HmKind.LightSensor:
                case HmKind.Motion:
                case HmKind.Contact: return DeviceUxCategory.Sensor;
                case HmKind.Lock: return DeviceUxCategory.Lock;
                // Triggers are shown as garage doors.
                case HmKind.Trigger: return DeviceUxCategory.GarageDoor;
                default: return DeviceUxCategory.Other;
            }
        }

        /// <summary>Cenarios nao viram entity: o comando runScene oferece os cenarios da Smart Center.</summary>
        private void DefineScenes()
        {
            // The key joins id=name pairs, so scenes 3 "Noite" and 8 "Sair" give "3=Noite|8=Sair".
            // An unchanged key returns early, so the command is redefined only when the scenes
            // change.
            var scenes = Controller.Devices.Where(d => d.Kind == HmKind.Scene)
                .Select(d => new KeyValuePair<string, string>(d.Id.ToString(CultureInfo.InvariantCulture), d.DisplayName)).ToList();
            string key = string.Join("|", scenes.Select(s => s.Key + "=" + s.Value));
            lock (_lock)
            {
                if (key == _sceneKey) return;
                _sceneKey = key;
            }
            // The command is replaced while DefinitionLock is held.
            using (DefinitionLock.Enter())
                AddCommand(this, "runScene", DynamicDefinitions.ChoiceCommand("runScene", "Run Scene", "Scene", scenes, value =>
                {
                    int id;
                    // The chosen value is the scene id as text. A non-numeric value sends nothing;
                    // otherwise "X" is sent to that id.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) Controller.Send(id, "X");
                }));
            // DefinitionChanged is raised only after Start.
            if (_started) RaiseDefinitionChangedEvent();
        }

        #endregion

        public override void Dispose()
        {
            // The connection and the licence client are disposed first, then their scheduler and
            // transport, and then every child is stopped and disposed.
            Controller.Dispose();
            _license.Dispose();
            _scheduler.Dispose();
            _transport.Dispose();
            foreach (HmChildEntity entity in Entities())
            {
                entity.Stop();
                entity.Dispose();
            }
            base.Dispose();
        }
    }
}
