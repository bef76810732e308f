/*
 * Two child entities turn device status strings into entity properties, events and tile text, and
 * turn entity commands into device sends. The sensor's constructor picks its events by device
 * kind. Its ApplyStatus reads the status as on/off for motion and contact, or as a number for
 * other kinds, then refreshes value, labels and icon, and raises an event only when the reading
 * changes. When motion stops, a one-shot timer is armed that raises a timeout event. The shade
 * shows 0 as closed and 100 as open while the device uses inverted percentages; percentage moves
 * are shown at once but sent after a 400 ms debounce, and device status is ignored while one is
 * pending.
 */
using System;
using System.Globalization;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace EvvoNia.HomeManager.CrestronDriver
{
    // Sensor and shade entities.
    internal sealed class HmSensorEntity : HmChildEntity
    {
        /// <summary>
        /// Created disabled and only armed from ApplyBinary for motion sensors; its callback raises
        /// the timeout event on a timer thread.
        /// </summary>
        private readonly Timer _noMotionTimer;
        /// <summary>
        /// Which of these are assigned depends on the kind: motion sets active, inactive and
        /// timeout, contact sets active and inactive, and every other kind sets only changed; the
        /// rest stay null.
        /// </summary>
        private readonly ManuallyRaisedEventInstance _activeEvent, _inactiveEvent, _changedEvent, _timeoutEvent;
        private double _value;
        /// <summary>
        /// _hasStatus tells "no reading yet" apart from false or zero, so the first reading always
        /// counts as a change and labels show the unknown text until then.
        /// </summary>
        private bool _isActive, _hasStatus, _hasValue;
        private string _valueLabel = string.Empty, _tileIcon = "icGenericSecurity";

        public HmSensorEntity(string controllerId, Core.HmDevice device, HmPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, "sensor", device, platform, resources, dataDir)
        {
            _noMotionTimer = new Timer(delegate(object _) { RaiseEvent(_timeoutEvent); }, null, Timeout.Infinite, Timeout.Infinite);
            // The default branch covers Temperature and any other kind, so every kind not named
            // here gets a temperature event.
            switch (device.Kind)
            {
                case Core.HmKind.Motion:
                    _activeEvent = AddSensorEvent("motionDetected", "Motion Detected");
                    _inactiveEvent = AddSensorEvent("motionStopped", "Motion Stopped");
                    _timeoutEvent = AddSensorEvent("noMotionTimeout", "No Motion Timeout");
                    break;
                case Core.HmKind.Contact:
                    _activeEvent = AddSensorEvent("opened", "Opened");
                    _inactiveEvent = AddSensorEvent("closed", "Closed");
                    break;
                case Core.HmKind.LightSensor:
                    _changedEvent = AddSensorEvent("lightLevelChanged", "Light Level Changed");
                    break;
                default:
                    _changedEvent = AddSensorEvent("temperatureChanged", "Temperature Changed");
                    break;
            }
            // Runs after the events are registered, and its override then computes the initial
            // labels.
            ApplyDevice(device);
        }

        // Read-only sensor surface: value, active state, formatted reading, icon.
        [EntityProperty(Id = "value", FriendlyName = "Value", Type = DriverEntityValueType.Double)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double Value { get { return _value; } private set { Set("value", value, ref _value); } }
        [EntityProperty(Id = "isActive", FriendlyName = "Active", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsActive { get { return _isActive; } private set { Set("isActive", value, ref _isActive); } }
        [EntityProperty(Id = "valueLabel", FriendlyName = "Reading", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ValueLabel { get { return _valueLabel; } private set { Set("valueLabel", value, ref _valueLabel); } }
        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return _tileIcon; } private set { Set("tileIcon", value, ref _tileIcon); } }

        private string Icon()
        {
            switch (Kind)
            {
                case Core.HmKind.Temperature: return "icClimateRegular";
                case Core.HmKind.LightSensor: return "icSun";
                case Core.HmKind.Contact:
                    // Contact icon has three states; for motion and any other kind that falls to
                    // default, the security icon is on only when a reading exists and is active.
                    return !_hasStatus ? "icDoorUnknownDisabled" : _isActive ? "icDoorOpen" : "icDoorClosed";
                default: return _hasStatus && _isActive ? "icSecurityOn" : "icSecurityOff";
            }
        }

        protected override void ApplyStatus(string status)
        {
            // A null status is treated as empty, so it never throws here and falls through as
            // inactive or non-numeric.
            string value = (status ?? string.Empty).Trim();
            switch (Kind)
            {
                case Core.HmKind.Motion:
                    // Motion is active when the trimmed status ends with "ON" in any case;
                    // anything else, including empty, means no motion.
                    ApplyBinary(value.EndsWith("ON", StringComparison.OrdinalIgnoreCase));
                    break;
                case Core.HmKind.Contact:
                    // Contact is reported open (active) for "OFF" in any case or "0"; every other
                    // status, including empty, means closed.
                    ApplyBinary(value.Equals("OFF", StringComparison.OrdinalIgnoreCase) || value == "0");
                    break;
                default:
                    double number;
                    // A non-numeric status is ignored entirely: no value, label or event changes.
                    if (!Core.HmProtocol.TryNumber(value, out number)) return;
                    // Example: first reading 21.5 counts as changed because no value was held; a
                    // repeat 21.5 still sets Value and labels but raises no event.
                    var changed = !_hasValue || !_value.Equals(number);
                    _hasValue = _hasStatus = true;
                    Value = number;
                    UpdateLabels();
                    if (changed) RaiseEvent(_changedEvent);
                    break;
            }
        }

        private void ApplyBinary(bool active)
        {
            // Change is judged against the old state, so this must run before the fields are
            // overwritten.
            var changed = !_hasStatus || active != _isActive;
            _hasStatus = true;
            IsActive = active;
            Value = active ? 1 : 0;
            UpdateLabels();
            // A repeated identical status refreshes labels but raises no event and leaves the
            // timer untouched.
            if (!changed) return;
            RaiseEvent(active ? _activeEvent : _inactiveEvent);
            // Detection cancels any pending timeout; stopping arms it once for
            // Platform.MotionDelaySeconds, so the timeout event fires only after that long with no
            // new detection. A first reading of no motion also arms it, since it counts as a
            // change.
            if (Kind == Core.HmKind.Motion)
            {
                if (active) _noMotionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                else _noMotionTimer.Change(TimeSpan.FromSeconds(Platform.MotionDelaySeconds), Timeout.InfiniteTimeSpan);
            }
        }

        public override void ApplyDevice(Core.HmDevice device) { base.ApplyDevice(device); UpdateLabels(); }
        public override void Refresh() { base.Refresh(); UpdateLabels(); }
        private void UpdateLabels()
        {
            // Unknown wins until any status arrives; after that the text depends on kind, with the
            // temperature text used for every kind not named.
            string label = !_hasStatus ? S.Unknown
                : Kind == Core.HmKind.Motion ? (_isActive ? S.Motion : S.NoMotion)
                : Kind == Core.HmKind.Contact ? (_isActive ? S.ContactOpen : S.ContactClosed)
                : Kind == Core.HmKind.LightSensor ? S.LightLevel(_value) : S.Celsius(_value);
            ValueLabel = label;
            // The same text feeds both the reading property and the tile status.
            TileStatus = label;
            TileIcon = Icon();
        }

        private ManuallyRaisedEventInstance AddSensorEvent(string id, string name)
        {
            // The event is registered under the same id it was created with, and the returned
            // instance is kept for later RaiseEvent calls.
            var ev = DynamicDefinitions.Event(id, name);
            AddEvent(this, id, ev);
            return ev;
        }

        public override void Dispose() { _noMotionTimer.Dispose(); base.Dispose(); }
    }

    internal sealed class HmShadeEntity : HmChildEntity
    {
        /// <summary>
        /// Each SetPosition restarts this window, so in a burst of slider moves only the last value
        /// is sent.
        /// </summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);
        private readonly Timer _positionTimer;
        /// <summary>
        /// Guards _pendingPosition between command calls and the timer callback.
        /// </summary>
        private readonly object _lock = new object();
        private double _position;
        /// <summary>
        /// Non-null while a percentage move waits to be sent; ApplyStatus drops device status
        /// during that time so the shown position does not jump back.
        /// </summary>
        private double? _pendingPosition;
        private bool _isOpen, _hasStatus;
        private string _tileIcon = "icShadesSemiOpen";

        public HmShadeEntity(string controllerId, Core.HmDevice device, HmPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, "shade", device, platform, resources, dataDir)
        {
            _positionTimer = new Timer(delegate(object _) { FlushPosition(); }, null, Timeout.Infinite, Timeout.Infinite);
            // Range 0 to 100 in steps of 5 percent; the getter reads _position straight from the
            // entity instance.
            AddProperty(this, "position", DynamicDefinitions.Number("Position", 0, 100, 5, "%",
                delegate(object e) { return ((HmShadeEntity)e)._position; }));
            ApplyDevice(device);
        }

        // Shade surface: open/close state and direct percentage position (100 open, 0 closed).
        [EntityProperty(Id = "isOpen", FriendlyName = "Open", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOpen { get { return _isOpen; } private set { Set("isOpen", value, ref _isOpen); } }
        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return _tileIcon; } private set { Set("tileIcon", value, ref _tileIcon); } }
        /// <summary>
        /// No setter; every change goes through PublishPosition so open state and tile stay in
        /// step.
        /// </summary>
        public double Position { get { return _position; } }

        [EntityCommand(Id = "setIsOpen", FriendlyName = "Set Open")]
        public void SetIsOpen([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        { if (value) Open(); else Close(); }

        [EntityCommand(Id = "setPosition", FriendlyName = "Set Position")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetPosition([EntityParameter(Id = "value", Type = DriverEntityValueType.Double)] double value)
        {
            // When blocked, the current position and open state are re-notified so the UI reverts
            // to them.
            if (Blocked()) { Resync(); return; }
            value = Core.HmProtocol.RoundShade(value);
            // The pending value is stored before publishing, so UpdateTile treats the state as
            // known.
            lock (_lock) _pendingPosition = value;
            PublishPosition(value);
            _positionTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }
        [EntityCommand(Id = "open", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void Open() { SendLevel("0", 100); }
        [EntityCommand(Id = "close", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void Close() { SendLevel("100", 0); }
        [EntityCommand(Id = "stop", FriendlyName = "Stop")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopShade()
        {
            // A stop also cancels a pending percentage move.
            if (Blocked()) return;
            // This runs after the Blocked check, so a blocked stop leaves a pending move in place.
            _pendingPosition = null;
            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Send("STP");
        }
        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle() { if (!Blocked()) Send("INV"); }

        protected override void ApplyStatus(string status)
        {
            double value;
            // The device value is clamped to 0–100, then inverted: device 30 gives 70, device 120
            // gives 0.
            if (_pendingPosition.HasValue || !Core.HmProtocol.TryNumber(status, out value)) return;
            _hasStatus = true;
            PublishPosition(100 - Math.Max(0, Math.Min(100, value)));
        }

        public override void ApplyDevice(Core.HmDevice device) { base.ApplyDevice(device); UpdateTile(); }
        public override void Refresh() { base.Refresh(); Notify("position", _position); UpdateTile(); }
        private void Resync() { Notify("position", _position); Notify("isOpen", _isOpen); }

        // Keep position and open state synchronized.
        private void PublishPosition(double position)
        {
            // Position is notified only when it differs, but IsOpen and the tile are refreshed
            // every time; any position above 0 counts as open, so 5 is open.
            if (!_position.Equals(position)) { _position = position; Notify("position", position); }
            IsOpen = position > 0;
            UpdateTile();
        }

        private void UpdateTile()
        {
            // Before any status or pending move the shade shows semi-open with unknown text; then
            // 100 is open, 0 closed, and anything between, such as 40, semi-open with its
            // percentage.
            TileIcon = !_hasStatus && !_pendingPosition.HasValue ? "icShadesSemiOpen"
                : _position >= 100 ? "icShadesOpen" : _position <= 0 ? "icShadesClosed" : "icShadesSemiOpen";
            if (!_hasStatus && !_pendingPosition.HasValue) TileStatus = S.Unknown;
            else if (_position >= 100) TileStatus = S.ShadeOpen;
            else if (_position <= 0) TileStatus = S.ShadeClosed;
            else TileStatus = S.ShadeOpenPercent(_position);
        }

        private void SendLevel(string value, double position)
        {
            // Unlike StopShade, the pending move is cancelled before the Blocked check.
            _pendingPosition = null;
            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (Blocked()) { Resync(); return; }
            // On a successful send the target is published at once without waiting for the device;
            // on failure the last known state is re-notified.
            if (Send(value)) { _hasStatus = true; PublishPosition(position); }
            else Resync();
        }
        private void FlushPosition()
        {
            // This reads and clears the target at once, because the timer thread and command calls
            // both touch _pendingPosition.
            double? target;
            lock (_lock) { target = _pendingPosition; _pendingPosition = null; }
            // Empty when a stop, open or close cancelled the move or it was already flushed.
            if (!target.HasValue) return;
            // The device uses inverted percentages; the entity uses 0 closed and 100 open.
            _hasStatus = true;
            // Example: a target of 70 is sent as "30"; the position itself was already published
            // by SetPosition.
            Send((100 - Core.HmProtocol.RoundShade(target.Value)).ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// The timer is disposed before the base so no flush runs against a torn-down entity.
        /// </summary>
        public override void Dispose() { _positionTimer.Dispose(); base.Dispose(); }
    }
}
