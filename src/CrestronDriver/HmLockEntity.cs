using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Fechadura — no formato de fechadura da Crestron (isLocked + bateria),
    /// não como uma luz disfarçada. Cada coisa no seu lugar:
    /// - status de travada/destravada atualiza isLocked e dispara locked/unlocked quando muda;
    /// - lastAction mostra o texto do último status recebido;
    /// - bateria: batteryLabel + batteryLevel;
    /// - alarme e bateria baixa viram eventos próprios (regras de automação).
    /// </summary>
    internal sealed class HmLockEntity : HmChildEntity
    {
        /// <summary>
        /// Percent threshold. Readings below 30 add the low-battery suffix and can raise
        /// batteryLow, while 30 itself is not low.
        /// </summary>
        public const int BatteryLow = 30;

        readonly ManuallyRaisedEventInstance _lockedEvent;
        readonly ManuallyRaisedEventInstance _unlockedEvent;
        readonly ManuallyRaisedEventInstance _alarmEvent;
        readonly ManuallyRaisedEventInstance _batteryEvent;

        LockStatus _last;
        /// <summary>The last locked or unlocked status; alarms and other events leave it.</summary>
        LockStatus _lastState;
        bool _isLocked;
        /// <summary>
        /// False until the first well-formed status. Toggle and the tile treat the unknown state as
        /// unlocked.
        /// </summary>
        bool _hasStatus;
        double _battery;
        /// <summary>
        /// This latch makes batteryLow fire once per drop below the threshold. A reading of 30 or
        /// more clears it.
        /// </summary>
        bool _batteryWarned;
        string _lastAction = string.Empty;
        string _batteryLabel = string.Empty;
        string _tileIcon = "icLocksOff";

        public HmLockEntity(string controllerId, HmDevice device, HmPlatformDriver platform,
                            DriverImplementationResources resources, string dataDir)
            : base(controllerId, "lock", device, platform, resources, dataDir)
        {
            _lockedEvent = AddLockEvent("locked", "Locked");
            _unlockedEvent = AddLockEvent("unlocked", "Unlocked");
            _alarmEvent = AddLockEvent("alarm", "Alarm");
            _batteryEvent = AddLockEvent("batteryLow", "Battery Low");
            ApplyDevice(device);
        }

        [EntityProperty(Id = "isLocked", FriendlyName = "Locked", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsLocked { get { return _isLocked; } private set { Set("isLocked", value, ref _isLocked); } }

        [EntityProperty(Id = "lastAction", FriendlyName = "Last Action", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string LastAction { get { return _lastAction; } private set { Set("lastAction", value, ref _lastAction); } }

        [EntityProperty(Id = "batteryLabel", FriendlyName = "Battery", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string BatteryLabel { get { return _batteryLabel; } private set { Set("batteryLabel", value, ref _batteryLabel); } }

        [EntityProperty(Id = "batteryLevel", FriendlyName = "Battery Level", Type = DriverEntityValueType.Double)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double BatteryLevel { get { return _battery; } private set { Set("batteryLevel", value, ref _battery); } }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return _tileIcon; } private set { Set("tileIcon", value, ref _tileIcon); } }

        [EntityCommand(Id = "setIsLocked", FriendlyName = "Set Locked")]
        public void SetIsLocked([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        { if (value) Lock(); else Unlock(); }

        [EntityCommand(Id = "lock", FriendlyName = "Lock")]
        [EntityCommandMetadata(Programmable = true)]
        public void Lock() { SendLock("CLO"); }

        [EntityCommand(Id = "unlock", FriendlyName = "Unlock")]
        [EntityCommandMetadata(Programmable = true)]
        public void Unlock() { SendLock("OPN"); }

        /// <summary>
        /// Before any status has been received, this always sends lock.
        /// </summary>
        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            // Toggle decide pelo estado conhecido, como na luz: o comando OPN do
            // protocolo não alterna — ele sempre abre.
            if (_hasStatus && _isLocked) Unlock(); else Lock();
        }

        /// <summary>
        /// isLocked is not set on success. It changes only when the next status arrives.
        /// </summary>
        void SendLock(string value)
        {
            // Fora do ar o UI volta ao último estado conhecido.
            if (Blocked() || !Send(value)) Notify("isLocked", _isLocked);
        }

        protected override void ApplyStatus(string status)
        {
            var s = LockStatus.Parse(status);
            if (s == null)
            {
                // Status fora do formato não é status de isLocked: mantém o último estado bom.
                Platform.LogInfo(DeviceLabel + ": status da fechadura fora do formato: " + status);
                return;
            }

            // The previous locked or unlocked status is kept only to detect transitions, so
            // repeated identical statuses do not raise locked or unlocked again, an alarm between
            // them included.
            var prev = _lastState;
            _last = s;
            _hasStatus = true;

            if (s.Event == LockEvent.Locked || s.Event == LockEvent.Unlocked)
            {
                // Os demais eventos (alarme, senha errada) não mudam o estado físico.
                bool locked = s.Event == LockEvent.Locked;
                _lastState = s;
                // The first status since start counts as a change and raises an event.
                bool changed = prev == null || prev.Event != s.Event;

                IsLocked = locked;
                if (changed)
                    RaiseEvent(locked ? _lockedEvent : _unlockedEvent);
            }
            else
            {
                // Every other event raises alarm each time it arrives, repeats included.
                RaiseEvent(_alarmEvent);
            }

            // A status without a battery reading leaves the previous level and label unchanged.
            if (s.Battery.HasValue)
            {
                BatteryLevel = s.Battery.Value;
                BatteryLabel = S.Battery(s.Battery.Value) + (s.Battery.Value < BatteryLow ? " - " + S.BatteryLow : string.Empty);

                // Readings of 25, 20, 35 and 28 raise batteryLow at 25 and again at 28.
                if (s.Battery.Value < BatteryLow && !_batteryWarned)
                {
                    _batteryWarned = true;
                    RaiseEvent(_batteryEvent);
                }
                else if (s.Battery.Value >= BatteryLow)
                    _batteryWarned = false;
            }

            UpdateLabels();
        }

        public override void ApplyDevice(HmDevice device) { base.ApplyDevice(device); UpdateLabels(); }
        public override void Refresh() { base.Refresh(); UpdateLabels(); }

        void UpdateLabels()
        {
            // The locked icon appears only after a real status. Until then the icon shows off.
            TileIcon = (_hasStatus && _isLocked) ? "icLocksOn" : "icLocksOff";

            // Before any status, both lastAction and the tile show unknown.
            LastAction = _last == null ? S.Unknown : LockStatus.Text(_last, S.IsPortuguese);
            if (_last == null)
                TileStatus = S.Unknown;
            else if (_last.Event == LockEvent.Locked || _last.Event == LockEvent.Unlocked)
                TileStatus = _isLocked ? Platform.Strings.Label("lblLocked") : (S.IsPortuguese ? "Aberta" : "Unlocked");
            else
                TileStatus = LockStatus.Text(_last, S.IsPortuguese);
        }

        ManuallyRaisedEventInstance AddLockEvent(string id, string name)
        {
            var e = DynamicDefinitions.Event(id, name);
            AddEvent(this, id, e);
            return e;
        }
    }
}
