/*
 * Drives a one-shot output: Trigger sends a single command and, if it succeeds, shows a one-second
 * active pulse that a timer ends. Hub status is tracked separately in _hubActive, and only its
 * changes raise the active and inactive events. The pulse flag, _pulseEnd and the shown state are
 * shared by command, status and timer threads under _lock, and UpdateTile derives the icon and
 * status text from them.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
  // A push-button: every trigger produces a momentary active -> inactive pulse.
  internal sealed class HmTriggerEntity : HmChildEntity
  {
    private static readonly TimeSpan PulseDisplay = TimeSpan.FromSeconds(1);
    private readonly Timer _pulseTimer;
    private readonly object _lock = new object();
    private readonly ManuallyRaisedEventInstance _activeEvent, _inactiveEvent;

    /// <summary>
    /// _hubActive is the last hub state; _isActive is what is shown, which can differ during a
    /// pulse.
    /// </summary>
    private bool _isActive, _pulsing, _hubActive;
    /// <summary>
    /// Environment.TickCount at which the pulse ends; compared by subtraction so counter wraparound
    /// doesn't change the result.
    /// </summary>
    private int _pulseEnd;
    private string _tileIcon = "icGateClosed";

    public HmTriggerEntity(string controllerId, HmDevice device,
      HmPlatformDriver platform, DriverImplementationResources resources, string dataDir)
      : base(controllerId, "trigger", device, platform, resources, dataDir)
    {
      _pulseTimer = new Timer(_ => EndPulse(), null, Timeout.Infinite, Timeout.Infinite);
      _activeEvent = DynamicDefinitions.Event("becameActive", "Active");
      _inactiveEvent = DynamicDefinitions.Event("becameInactive", "Inactive");
      AddEvent(this, "becameActive", _activeEvent);
      AddEvent(this, "becameInactive", _inactiveEvent);
      ApplyDevice(device);
    }

    [EntityProperty(Id = "isActive", FriendlyName = "Active",
      Type = DriverEntityValueType.Boolean)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public bool IsActive
    {
      get { return _isActive; }
      private set { Set("isActive", value, ref _isActive); }
    }

    [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string TileIcon
    {
      get { return _tileIcon; }
      private set { Set("tileIcon", value, ref _tileIcon); }
    }

    [EntityCommand(Id = "trigger", FriendlyName = "Trigger")]
    [EntityCommandMetadata(Programmable = true)]
    public void Trigger()
    {
      // Nothing is shown unless the send succeeds.
      if (Blocked()) return;
      if (!Send("X")) return;
      lock (_lock)
      {
        _pulsing = true;
        // A repeated trigger moves the end out and restarts the timer, extending the pulse.
        _pulseEnd = Environment.TickCount + (int)PulseDisplay.TotalMilliseconds;
        IsActive = true;
        UpdateTile();
        _pulseTimer.Change(PulseDisplay, Timeout.InfiniteTimeSpan);
      }
    }

    /// <summary>
    /// Events are raised only when the hub state changes, during a local pulse too. The pulse
    /// itself raises none.
    /// </summary>
    protected override void ApplyStatus(string status)
    {
      bool active = HmProtocol.IsOn(status);
      lock (_lock)
      {
        // Statuses repeating the current hub state are ignored.
        if (active == _hubActive) return;
        _hubActive = active;
        IsActive = active;
        UpdateTile();
      }
      // Raised after the lock is released.
      RaiseEvent(active ? _activeEvent : _inactiveEvent);
    }

    public override void ApplyDevice(HmDevice device)
    {
      base.ApplyDevice(device);
      UpdateTile();
    }

    public override void Refresh()
    {
      base.Refresh();
      UpdateTile();
    }

    private void EndPulse()
    {
      // Example: triggers at 0 ms and 800 ms set the end to 1800; a callback from the first arming
      // running at 1000 ms sees 800 ms left, more than half of 1000, and returns.
      lock (_lock)
      {
        // A timer firing after the pulse has already ended does nothing, nor does one that fired
        // just as a new trigger restarted the pulse: the restarted timer ends that one.
        if (!_pulsing || _pulseEnd - Environment.TickCount > PulseDisplay.TotalMilliseconds / 2) return;
        _pulsing = false;
        // The hub's own state shows once the pulse ends.
        IsActive = _hubActive;
        UpdateTile();
      }
    }

    private void UpdateTile()
    {
      // While pulsing, the tile shows open and Triggered even if the hub reports inactive.
      TileIcon = _pulsing || _isActive ? "icGateOpen" : "icGateClosed";
      TileStatus = _pulsing ? S.Triggered : _isActive ? S.Active : S.Inactive;
    }

    public override void Dispose()
    {
      // Stops further pulse-end callbacks before base disposal.
      _pulseTimer.Dispose();
      base.Dispose();
    }
  }
}
