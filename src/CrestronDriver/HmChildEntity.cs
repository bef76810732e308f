/*
 * Base for driver entities that each stand for one Home Manager device under the platform driver.
 * The constructor loads a UI definition from a folder under the driver data directory, throwing if
 * it is absent, and registers it together with the extension command executors and the label
 * properties. Property writes go through Set, which stores only changed values and sends a change
 * only while Suppress is false; Start lifts suppression and Refresh re-sends the current values.
 * The online indicator combines the controller state with a per-device offline flag that any
 * received status clears. Subclasses supply ApplyStatus and reach the device through Send, usually
 * after checking Blocked.
 */
using System;
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// A device component of the Smart Center driver, with the public properties onlineIndicator, readyIndicator, deviceLabel, tileStatus and hmDeviceInfo.
    ///</summary>
    internal abstract class HmChildEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Loaded once in the constructor; Start pushes its value, because it is not backed by a
        /// Set field.
        /// </summary>
        readonly UiDefinitionProperty _uiDefinition;

        /// <summary>
        /// _deviceOffline is set by MarkDeviceOffline and cleared by ReceiveStatus; UpdateOnline
        /// reads it.
        /// </summary>
        bool _isOnline, _isReady, _deviceOffline;
        string _deviceLabel, _tileStatus, _deviceInfo;

        /// <summary>
        /// Throws InvalidOperationException when the folder has no UI definition; for the keypad
        /// entity the folder is driverDataDirectoryPath combined with "keypad".
        /// </summary>
        protected HmChildEntity(string controllerId, string uiFolder, HmDevice device, HmPlatformDriver platform, DriverImplementationResources resources, string driverDataDirectoryPath) : base(controllerId)
        {
            Platform = platform;
            Device = device;

            string folder = System.IO.Path.Combine(driverDataDirectoryPath, uiFolder);
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(folder, resources.InitLogger, LogEntryLevel.Info)
                ?? throw new InvalidOperationException("UiDefinition not found at '" + folder + "'.");

            AddProperty(this, "extension:uiDefinition", _uiDefinition);
            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // Platform.Strings is passed as a lambda, so it is read again each time the label
            // properties are notified.
            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => Platform.Strings);
        }

        #region References

        protected HmPlatformDriver Platform { get; }
        /// <summary>
        /// Controller may be null; UpdateOnline, Refresh and Send all check for this.
        /// </summary>
        protected HmController Controller => Platform.Controller;
        protected Strings S => Platform.Strings;

        /// <summary>
        /// The device this component controls.
        /// </summary>
        public HmDevice Device { get; private set; }

        /// <summary>
        ///  Home Manager device identifier.
        /// </summary>
        public int HmId => Device.Id;

        /// <summary>
        /// The device type.
        /// </summary>
        public HmKind Kind => Device.Kind;

        #endregion

        #region Public entity model properties

        /// <summary>
        /// When this is true, property changes are not notified. It stays true until the component is started.
        /// </summary>
        protected bool Suppress { get; set; } = true;

        /// <summary>
        /// It is true from the moment the platform driver has started.
        /// </summary>
        protected bool Started { get; private set; }

        protected bool DeviceOffline => _deviceOffline;

        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline { get => _isOnline; private set => Set("onlineIndicator:isOnline", value, ref _isOnline); }

        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady { get => _isReady; private set => Set("readyIndicator:isReady", value, ref _isReady); }

        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceLabel { get => _deviceLabel; protected set => Set("deviceLabel", value, ref _deviceLabel); }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus { get => _tileStatus; protected set => Set("tileStatus", value, ref _tileStatus); }

        [EntityProperty(Id = "hmDeviceInfo", FriendlyName = "Home Manager Device", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string HmDeviceInfo { get => _deviceInfo; private set => Set("hmDeviceInfo", value, ref _deviceInfo); }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Started is set before Suppress is cleared, and the ready and online values are set after
        /// it, so those changes are notified; Refresh then re-sends everything stored while
        /// suppressed.
        /// </summary>
        public void Start()
        {
            Started = true;
            Suppress = false;
            ReadyIndicatorIsReady = true;
            UpdateOnline();

            // GetValue can return null, and then no UI definition change is sent.
            var uiValue = _uiDefinition.GetValue(null, null);
            if (uiValue != null)
                NotifyPropertyChanged("extension:uiDefinition", uiValue.Value);

            Refresh();
        }

        /// <summary>
        /// Started and Suppress are left as they are, so changes made after Stop are still
        /// notified.
        /// </summary>
        public virtual void Stop()
        {
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        /// <summary>
        /// Online needs a controller, the controller online and the device not marked offline; with
        /// the controller online but MarkDeviceOffline called, this stays false until the next
        /// ReceiveStatus.
        /// </summary>
        public void UpdateOnline() => OnlineIndicatorIsOnline = Controller != null && Controller.IsOnline && !_deviceOffline;

        #endregion

        #region Device

        /// <summary>
        /// Device is replaced first because HmId and Kind read it; the info text has the form "ID
        /// 12 - type - MODULE=3", with the type description in the language chosen by
        /// S.IsPortuguese.
        /// </summary>
        public virtual void ApplyDevice(HmDevice device)
        {
            Device = device;

            DeviceLabel = device.DisplayName;
            HmDeviceInfo = "ID " + device.Id + " - " + HmProtocol.TypeDescription(device.Type, S.IsPortuguese) + " - MODULE=" + device.Module;
        }

        public void ReceiveStatus(string status)
        {
            // Any status from the device is taken as proof that it answers again, so the flag is
            // cleared before ApplyStatus runs.
            if (_deviceOffline)
            {
                _deviceOffline = false;
                UpdateOnline();
            }

            ApplyStatus(status);
        }

        protected abstract void ApplyStatus(string status);

        /// <summary>
        /// Logs on every call, even when the device was already marked offline.
        /// </summary>
        public void MarkDeviceOffline()
        {
            _deviceOffline = true;
            UpdateOnline();
            Platform.LogInfo(DeviceLabel + ": " + S.Offline);
        }

        /// <summary>
        /// Order: label texts, device data, then the controller's last cached status for this
        /// device, so the status is applied on top of fresh device data.
        /// </summary>
        public virtual void Refresh()
        {
            LabelProperties.NotifyAll(NotifyPropertyChanged, S);
            ApplyDevice(Device);

            string last = Controller?.LastStatus(HmId);
            if (last != null) ApplyStatus(last);
            // Set skips values that did not change, so what was set while suppressed is sent here.
            Notify("deviceLabel", DeviceLabel);
            Notify("hmDeviceInfo", HmDeviceInfo);
            Notify("tileStatus", TileStatus);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Returns false without logging when there is no controller; otherwise returns the
        /// controller's result.
        /// </summary>
        protected bool Send(string value)
        {
            if (Controller == null) return false;
            Platform.LogInfo("Enviando comando para " + DeviceLabel + " (ID " + HmId + "): VALOR=" + value);
            return Controller.Send(HmId, value);
        }

        /// <summary>
        /// It returns true when the operation is not permitted under the license or version of the Smart Center, leaving the device unchanged.
        /// </summary>
        protected bool Blocked()
        {
            if (Platform.CommandsEnabled) return false;
            Platform.LogInfo(ControllerId + ": comando ignorado (licença ou versão da Smart Center)");
            return true;
        }

        #endregion

        #region State management

        /// <summary>
        /// Events are dropped until Start; an exception while raising is logged with its message
        /// and not rethrown.
        /// </summary>
        protected void RaiseEvent(ManuallyRaisedEventInstance ev)
        {
            if (ev == null || !Started) return;
            try { ev.RaiseEvent(null); }
            catch (Exception e) { Platform.LogError("Evento de " + DeviceLabel + " falhou: " + e.Message); }
        }

        protected void Set(string id, string value, ref string field)
        {
            // Null is stored as the empty string, so null and "" count as equal and never notify.
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            // The field is updated even while suppressed; Refresh later sends the stored value
            // with Notify.
            field = value;
            if (!Suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        protected void Set(string id, bool value, ref bool field)
        {
            if (field == value) return;
            field = value;
            if (!Suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        protected void Set(string id, double value, ref double field)
        {
            // Equals treats NaN as equal to NaN, unlike ==, so a repeated NaN sends no change.
            if (field.Equals(value)) return;
            field = value;
            if (!Suppress) NotifyPropertyChanged(id, new DriverEntityValue(value));
        }

        /// <summary>
        /// Unlike Set, these send even when the value did not change, but only while not
        /// suppressed.
        /// </summary>
        protected void Notify(string id, string value) { if (!Suppress) NotifyPropertyChanged(id, new DriverEntityValue(value ?? string.Empty)); }
        protected void Notify(string id, bool value) { if (!Suppress) NotifyPropertyChanged(id, new DriverEntityValue(value)); }
        protected void Notify(string id, double value) { if (!Suppress) NotifyPropertyChanged(id, new DriverEntityValue(value)); }

        #endregion
    }
}
