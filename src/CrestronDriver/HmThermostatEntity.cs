/*
 * Exposes a hub thermostat as an entity that behaves in one of two ways depending on the device
 * kind. A floor unit offers Off and Heat with a fixed 5–40 range. An air conditioner offers Off
 * and Cool, adds Heat when the platform enables it, and uses platform limits. Mode commands go
 * through SendMode, while setpoints are clamped, rounded and usually debounced on a timer before
 * Send. Hub status arrives through ApplyStatus. Both paths update _mode, _setpoint and
 * _pendingSetpoint, and PublishAll then derives every property and the tile text from those
 * fields, while UpdateDefinitions rebuilds the mode and setpoint definitions only when their
 * inputs change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
  internal sealed class HmThermostatEntity : HmChildEntity
  {
    public const double FloorMin = 5;
    public const double FloorMax = 40;
    /// <summary>
    /// Each queued setpoint restarts this window, so a burst of changes is sent 900 ms after its
    /// last change.
    /// </summary>
    private static readonly TimeSpan SetpointDebounce = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// Created stopped; QueueSetpoint arms it as a one-shot and FlushSetpoint runs on its thread.
    /// </summary>
    private readonly Timer _setpointTimer;
    /// <summary>
    /// Guards _pendingSetpoint between command callers and the timer thread.
    /// </summary>
    private readonly object _lock = new object();
    private readonly ManuallyRaisedEventInstance _onEvent, _offEvent;

    /// <summary>
    /// _lastOnMode keeps the most recent non-Off mode so PowerOn can return to it.
    /// </summary>
    private HvacMode _mode = HvacMode.Off, _lastOnMode;
    /// <summary>
    /// Non-null while a debounced value waits to be sent; it takes priority over _setpoint for
    /// display, and hub-reported setpoints are ignored meanwhile.
    /// </summary>
    private double? _pendingSetpoint;
    /// <summary>
    /// _setpoint starts at 24 and keeps that value until a status or a successful send changes it.
    /// </summary>
    private double _temperature, _setpoint = 24;
    /// <summary>
    /// _hasStatus stays false until the first status or successful mode command; until then no
    /// on/off events fire and the tile shows unknown.
    /// </summary>
    private bool _hasTemperature, _heating, _hasStatus;
    private bool _isOn, _thermostatCool, _thermostatHeat, _hasSetpoint;
    /// <summary>
    /// _definitionsKey starts empty, which no built key can equal because each contains separators,
    /// so the first UpdateDefinitions always builds.
    /// </summary>
    private string _definitionsKey = string.Empty, _temperatureLabel = string.Empty;
    private string _tileIcon = "icClimateRegular";

    public HmThermostatEntity(string controllerId, HmDevice device,
      HmPlatformDriver platform, DriverImplementationResources resources, string dataDir)
      : base(controllerId, "thermostat", device, platform, resources, dataDir)
    {
      _setpointTimer = new Timer(_ => FlushSetpoint(), null, Timeout.Infinite, Timeout.Infinite);
      // Mode restored by PowerOn before any non-Off mode has been seen.
      _lastOnMode = IsFloor ? HvacMode.Heat : HvacMode.Cool;

      _onEvent = DynamicDefinitions.Event("turnedOn", "Turned On");
      _offEvent = DynamicDefinitions.Event("turnedOff", "Turned Off");
      AddEvent(this, "turnedOn", _onEvent);
      AddEvent(this, "turnedOff", _offEvent);

      // Builds the mode selector and setpoint definitions before ApplyDevice publishes the first
      // values.
      UpdateDefinitions();
      ApplyDevice(device);
    }

    private bool IsFloor { get { return Device.Kind == HmKind.Thermostat; } }

    [EntityProperty(Id = "isOn", FriendlyName = "Power",
      Type = DriverEntityValueType.Boolean)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool IsOn
    {
      get { return _isOn; }
      private set { Set("isOn", value, ref _isOn); }
    }

    [EntityProperty(Id = "currentTemperature", FriendlyName = "Room Temperature",
      Type = DriverEntityValueType.Double)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public double CurrentTemperature
    {
      // Falls back to the setpoint until the first temperature reading arrives.
      get { return _hasTemperature ? _temperature : _setpoint; }
    }

    [EntityProperty(Id = "currentTemperatureLabel", FriendlyName = "Room Temperature Label",
      Type = DriverEntityValueType.String)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string CurrentTemperatureLabel
    {
      get { return _temperatureLabel; }
      private set { Set("currentTemperatureLabel", value, ref _temperatureLabel); }
    }

    [EntityProperty(Id = "temperatureUnits", FriendlyName = "Temperature Units",
      Type = DriverEntityValueType.String)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string TemperatureUnits { get { return "Celsius"; } }

    [EntityProperty(Id = "thermostatCool", Type = DriverEntityValueType.Boolean)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool ThermostatCool
    {
      get { return _thermostatCool; }
      private set { Set("thermostatCool", value, ref _thermostatCool); }
    }

    [EntityProperty(Id = "thermostatHeat", Type = DriverEntityValueType.Boolean)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool ThermostatHeat
    {
      get { return _thermostatHeat; }
      private set { Set("thermostatHeat", value, ref _thermostatHeat); }
    }

    /// <summary>
    /// Auto is never among the offered modes, so this is constantly false.
    /// </summary>
    [EntityProperty(Id = "thermostatAuto", Type = DriverEntityValueType.Boolean)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool ThermostatAuto { get { return false; } }

    [EntityProperty(Id = "hasSetpoint", Type = DriverEntityValueType.Boolean)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool HasSetpoint
    {
      get { return _hasSetpoint; }
      private set { Set("hasSetpoint", value, ref _hasSetpoint); }
    }

    [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string TileIcon
    {
      get { return _tileIcon; }
      private set { Set("tileIcon", value, ref _tileIcon); }
    }

    public HvacMode Mode { get { return _mode; } }
    public double Setpoint { get { return _setpoint; } }

    /// <summary>
    /// Limits for every setpoint command and for the numeric definitions.
    /// </summary>
    private double Min { get { return IsFloor ? FloorMin : Platform.AcSetpointMin; } }
    private double Max { get { return IsFloor ? FloorMax : Platform.AcSetpointMax; } }

    /// <summary>
    /// Ordered mode list used for command validation, the selector options and the definitions key.
    /// </summary>
    private IEnumerable<HvacMode> Modes
    {
      get
      {
        yield return HvacMode.Off;
        if (IsFloor) { yield return HvacMode.Heat; yield break; }
        yield return HvacMode.Cool;
        if (Platform.AcHeatEnabled) yield return HvacMode.Heat;
      }
    }

    [EntityCommand(Id = "setIsOn", FriendlyName = "Set Power")]
    public void SetIsOn([EntityParameter(Id = "value",
      Type = DriverEntityValueType.Boolean)] bool value)
    {
      if (value) PowerOn(); else PowerOff();
    }

    [EntityCommand(Id = "setHvacMode", FriendlyName = "Set Mode")]
    [EntityCommandMetadata(Programmable = true)]
    public void SetHvacMode([EntityParameter(Id = "value",
      Type = DriverEntityValueType.String)] string value)
    {
      HvacMode parsed;
      // Parsing ignores case; a value that fails or isn't offered for this kind only republishes
      // current state.
      if (!Enum.TryParse(value ?? string.Empty, true, out parsed) || !Modes.Contains(parsed)) { Resync(); return; }
      SendMode(parsed);
    }

    [EntityCommand(Id = "setCoolSetpoint", FriendlyName = "Set Cool Setpoint")]
    public void SetCoolSetpoint([EntityParameter(Id = "value",
      Type = DriverEntityValueType.Double)] double value)
    {
      // The cool, heat and auto commands all target the one setpoint this entity keeps.
      QueueSetpoint(value);
    }

    [EntityCommand(Id = "setHeatSetpoint", FriendlyName = "Set Heat Setpoint")]
    public void SetHeatSetpoint([EntityParameter(Id = "value",
      Type = DriverEntityValueType.Double)] double value)
    {
      QueueSetpoint(value);
    }

    [EntityCommand(Id = "setAutoSetpoint", FriendlyName = "Set Auto Setpoint")]
    public void SetAutoSetpoint([EntityParameter(Id = "value",
      Type = DriverEntityValueType.Double)] double value)
    {
      QueueSetpoint(value);
    }

    [EntityCommand(Id = "powerOn", FriendlyName = "Power On")]
    [EntityCommandMetadata(Programmable = true)]
    public void PowerOn() { SendMode(_lastOnMode); }

    [EntityCommand(Id = "powerOff", FriendlyName = "Power Off")]
    [EntityCommandMetadata(Programmable = true)]
    public void PowerOff() { SendMode(HvacMode.Off); }

    [EntityCommand(Id = "togglePower", FriendlyName = "Toggle Power")]
    [EntityCommandMetadata(Programmable = true)]
    public void TogglePower() { if (_mode == HvacMode.Off) PowerOn(); else PowerOff(); }

    /// <summary>
    /// Sends immediately, bypassing the debounce used by the other setpoint commands.
    /// </summary>
    [EntityCommand(Id = "setSetpoint", FriendlyName = "Set Setpoint")]
    [EntityCommandMetadata(Programmable = true)]
    public void SetSetpoint([EntityParameter(Id = "value",
      Type = DriverEntityValueType.Double)] double value)
    { SendSetpoint(value); }

    [EntityCommand(Id = "setpointUp", FriendlyName = "Setpoint Up")]
    [EntityCommandMetadata(Programmable = true)]
    public void SetpointUp() { QueueSetpoint((_pendingSetpoint ?? _setpoint) + 1); }

    [EntityCommand(Id = "setpointDown", FriendlyName = "Setpoint Down")]
    [EntityCommandMetadata(Programmable = true)]
    public void SetpointDown() { QueueSetpoint((_pendingSetpoint ?? _setpoint) - 1); }

    [EntityCommand(Id = "sendCommand", FriendlyName = "Send Command")]
    [EntityCommandMetadata(Programmable = true)]
    public void SendCommand([EntityParameter(Id = "value",
      Type = DriverEntityValueType.String)] string value)
    {
      // Raw commands are trimmed and sent without changing any local state.
      if (string.IsNullOrWhiteSpace(value) || Blocked()) return;
      Send(value.Trim());
    }

    protected override void ApplyStatus(string status)
    {
      if (IsFloor)
      {
        var floor = ThermostatStatus.Parse(status);
        if (floor == null) return; // defensive: never turn a null into Off
        // A status without a temperature keeps the previous reading.
        if (floor.Temperature != null) { _temperature = floor.Temperature.Value; _hasTemperature = true; }
        _heating = floor.Heating;
        // Skipped while a value is pending so the hub can't overwrite it before it is sent.
        if (floor.Setpoint != null && _pendingSetpoint == null) _setpoint = floor.Setpoint.Value;
        // Floor status gives only off or not, so anything not off maps to Heat.
        PublishMode(floor.IsOff ? HvacMode.Off : HvacMode.Heat);
      }
      else
      {
        var ac = AcStatus.Parse(status);
        if (ac.Setpoint != null && _pendingSetpoint == null) _setpoint = ac.Setpoint.Value;
        PublishMode(ac.Mode);
      }
      // Set after PublishMode, so the first status never raises a turned-on or turned-off event.
      _hasStatus = true;
      PublishAll();
    }

    public override void ApplyDevice(HmDevice device)
    {
      base.ApplyDevice(device);
      PublishAll();
    }

    public override void Refresh()
    {
      // The change event is raised only when the key changed and the entity is started.
      bool changed = UpdateDefinitions();
      base.Refresh();
      if (changed && Started) RaiseDefinitionChangedEvent();
      PublishAll();
    }

    private void PublishMode(HvacMode mode)
    {
      HvacMode previous = _mode;
      _mode = mode;
      if (mode != HvacMode.Off) _lastOnMode = mode;
      // Events fire only when crossing Off: Off to Cool raises turnedOn, Cool to Heat raises
      // nothing.
      if (_hasStatus && previous != mode && (previous == HvacMode.Off || mode == HvacMode.Off))
        RaiseEvent(mode == HvacMode.Off ? _offEvent : _onEvent);
    }

    private void PublishAll()
    {
      IsOn = _mode != HvacMode.Off;
      ThermostatCool = _mode == HvacMode.Cool;
      ThermostatHeat = _mode == HvacMode.Heat;
      HasSetpoint = _mode != HvacMode.Off;
      // The cooling icon is used only for an air conditioner in Cool; Off uses the neutral icon.
      TileIcon = _mode == HvacMode.Heat ? "icHeatingRegular" : _mode == HvacMode.Cool && !IsFloor ? "icCoolingRegular" : "icClimateRegular";
      // The pending value is shown so steppers reflect presses before the send.
      double shownSetpoint = _pendingSetpoint ?? _setpoint;
      Notify("hvacMode", _mode.ToString());
      // All three setpoint properties mirror the single value.
      foreach (string id in new[] { "coolSetpoint", "heatSetpoint", "autoSetpoint" })
        Notify(id, shownSetpoint);
      Notify("currentTemperature", CurrentTemperature);
      // A floor unit that isn't off appends heating or idle to the temperature; without a reading
      // the label is unknown.
      CurrentTemperatureLabel = _hasTemperature
        ? S.Celsius(_temperature) + (IsFloor && _mode != HvacMode.Off ? " - " + (_heating ? S.Heating : S.Idle) : string.Empty)
        : S.Unknown;

      if (!_hasStatus) { TileStatus = S.Unknown; return; }
      // Off shows the room temperature when known; other modes show the mode and the shown
      // setpoint.
      if (_mode == HvacMode.Off)
        TileStatus = S.ModeName(HvacMode.Off)
          + (_hasTemperature ? " • " + S.Celsius(_temperature) : string.Empty);
      else
        TileStatus = S.ModeName(_mode) + " • " + S.Celsius(shownSetpoint);
    }

    private void Resync()
    {
      // Pushes the stored isOn value directly, then republishes everything, so controls show the
      // stored state again after a rejected or blocked command.
      Notify("isOn", _isOn);
      PublishAll();
    }

    private void SendMode(HvacMode mode)
    {
      if (Blocked()) { Resync(); return; }
      // A floor unit has no mode value: on is sent as the rounded setpoint, so 23.6 becomes "24",
      // and off as "OFF".
      string command = IsFloor
        ? (mode == HvacMode.Off ? "OFF" : ((int)Math.Round(_setpoint)).ToString(CultureInfo.InvariantCulture))
        : AcStatus.ModeValue(mode);
      if (!Send(command)) { Resync(); return; }
      // State is published once the send succeeds, without waiting for the hub; PublishMode runs
      // before _hasStatus is set, so a command before any status raises no event.
      PublishMode(mode);
      _hasStatus = true;
      PublishAll();
    }

    // Debounces rapid setpoint traffic; a stepper control still sees
    // the pending value immediately and only the last setpoint is transmitted.
    private void QueueSetpoint(double value)
    {
      if (Blocked()) { Resync(); return; }
      // Clamp, then round with Math.Round's default half-to-even: for a floor unit 41.3 becomes 40
      // and 22.5 becomes 22.
      value = Math.Round(Math.Max(Min, Math.Min(Max, value)));
      lock (_lock) _pendingSetpoint = value;
      PublishAll();
      // Restarts the one-shot window on every call.
      _setpointTimer.Change(SetpointDebounce, Timeout.InfiniteTimeSpan);
    }

    private void SendSetpoint(double value)
    {
      // Stopping the timer and clearing the pending value come first, so a flush can't send this
      // or an earlier queued value again.
      _setpointTimer.Change(Timeout.Infinite, Timeout.Infinite);
      _pendingSetpoint = null;
      if (Blocked()) { Resync(); return; }
      value = Math.Round(Math.Max(Min, Math.Min(Max, value)));
      if (Send(((int)value).ToString(CultureInfo.InvariantCulture)))
      {
        _setpoint = value;
        // A numeric command is also how SendMode turns a floor unit on, so a setpoint sent while
        // Off is published as Heat.
        if (IsFloor && _mode == HvacMode.Off && _hasStatus) PublishMode(HvacMode.Heat);
      }
      PublishAll();
    }

    /// <summary>
    /// Runs on a timer thread once the debounce elapses. The lock keeps a setpoint queued meanwhile
    /// from being cleared unsent.
    /// </summary>
    private void FlushSetpoint()
    {
      lock (_lock) { if (_pendingSetpoint != null) SendSetpoint(_pendingSetpoint.Value); }
    }

    private bool UpdateDefinitions()
    {
      var s = S;
      var modes = Modes.ToList();
      // For a floor unit with non-Portuguese text the key is "Off,Heat|5|40|False"; a matching key
      // skips the rebuild.
      var key = string.Join(",", modes) + "|" + Min + "|" + Max + "|" + S.IsPortuguese;
      if (key == _definitionsKey) return false;
      // Both definition sets are replaced together while holding the definition lock.
      using (DefinitionLock.Enter())
      {
        // Option labels come from the strings captured at build time, which is why the language
        // flag is part of the key.
        AddProperty(this, "hvacMode", DynamicDefinitions.Selector("Mode",
          modes.Select(m => new KeyValuePair<string, string>(m.ToString(), s.ModeName(m))),
          e => ((HmThermostatEntity)e)._mode.ToString()));
        // Each getter reads the pending value first, matching what PublishAll notifies.
        foreach (string id in new[] { "coolSetpoint", "heatSetpoint", "autoSetpoint" })
          AddProperty(this, id, DynamicDefinitions.Number(id, Min, Max, 1, "Celsius",
            e => { var p = ((HmThermostatEntity)e)._pendingSetpoint; return p != null ? p.Value : ((HmThermostatEntity)e)._setpoint; }));
      }
      _definitionsKey = key;
      return true;
    }

    public override void Dispose()
    {
      // Disposing the timer stops further flushes, though a callback already running can still
      // finish.
      _setpointTimer.Dispose();
      base.Dispose();
    }
  }
}
