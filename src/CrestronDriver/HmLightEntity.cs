/*
 * Exposes one controller device as a light entity covering three kinds: relay switches, which use
 * ON, OFF and INV commands; dimmers, which take a numeric level; and RGB fixtures, which take a
 * level plus a colour. Commands pass a Blocked check and then go to SendLevel or SendRgb, or onto
 * the slider path, which stores a pending level, publishes it at once and lets the timer's
 * FlushLevel send it later. Controller status enters through ApplyStatus and, unless a slider
 * level is still pending, reaches PublishLevel. PublishLevel is the one place that updates level,
 * isOn, the last on-level and the tile. Resync re-sends the known state when a command is refused
 * or fails, so the UI drops its optimistic value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Luz. Há dois motivos para ela ter uma classe própria:
    /// 1. o level precisa ser debounced — mexer no slider gera uma rajada
    ///    de comandos e cada um deles dispara um refresh no processador;
    /// 2. o nível do dimmer é arredondado (HmProtocol.RoundDimmer) e, ao ligar,
    ///    não fica abaixo de 5.
    /// </summary>
    internal sealed class HmLightEntity : HmChildEntity
    {
        /// <summary>
        /// Each SetLevel restarts this delay, so a burst of slider moves sends only the last value,
        /// 300 ms after the last move.
        /// </summary>
        static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// The callback runs FlushLevel on a thread-pool thread, concurrently with command calls,
        /// which is why _pendingLevel is read and written under _lock there.
        /// </summary>
        readonly Timer _levelTimer;
        readonly object _lock = new object();

        double _level;
        /// <summary>
        /// PublishLevel raises this on every level above zero and never lowers it to zero. After
        /// status reports 60 and then 0, TurnOn sends 60 again.
        /// </summary>
        double _lastOnLevel = 100;   // volta neste nível ao ligar (comportamento físico do dimmer)
        /// <summary>
        /// While this has a value, incoming status does not overwrite the optimistic level.
        /// SendLevel, SetLevelWithFade and FlushLevel clear it.
        /// </summary>
        double? _pendingLevel;
        bool _isOn;
        bool _isDimmable;
        bool _isRelay;
        bool _isRgb;
        /// <summary>
        /// Colour key, replaced by RGB status or by a successful SendRgb. Both the colour selector
        /// and the tile text read it.
        /// </summary>
        string _color = "w";
        /// <summary>
        /// Last known components, reused when only the level of an RGB light changes so the colour
        /// is re-sent unchanged.
        /// </summary>
        int _r = 255, _g = 255, _b = 255;
        /// <summary>
        /// Language the selector's colour names were built in. ApplyDevice compares it with the
        /// current language to decide on a rebuild.
        /// </summary>
        string _definitionsLanguage;
        string _tileIcon = "icLightsOffRegular";

        public HmLightEntity(string controllerId, HmDevice device, HmPlatformDriver platform,
                             DriverImplementationResources resources, string dataDir)
            : base(controllerId, "light", device, platform, resources, dataDir)
        {
            // Created disabled, with infinite due time and period. It only fires after SetLevel
            // arms it.
            _levelTimer = new Timer(_ => FlushLevel(), null, Timeout.Infinite, Timeout.Infinite);
            // A dynamic numeric property from 0 to 100 in steps of 1, read through the lambda from
            // _level.
            AddProperty(this, "level", DynamicDefinitions.Number("Level", 0, 100, 1, "%",
                                                                 e => ((HmLightEntity)e)._level));
            // raise is false because the entity has not started yet, so no definition-changed
            // event is due.
            DefineColorSelector(false);
            // Runs last, so the timer and both dynamic properties already exist when the flags and
            // tile are set.
            ApplyDevice(device);
        }

        [EntityProperty(Id = "isOn", FriendlyName = "On", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOn { get { return _isOn; } private set { Set("isOn", value, ref _isOn); } }

        [EntityProperty(Id = "isDimmable", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsDimmable { get { return _isDimmable; } private set { Set("isDimmable", value, ref _isDimmable); } }

        [EntityProperty(Id = "isRelay", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsRelay { get { return _isRelay; } private set { Set("isRelay", value, ref _isRelay); } }

        [EntityProperty(Id = "isRgb", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsRgb { get { return _isRgb; } private set { Set("isRgb", value, ref _isRgb); } }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return _tileIcon; } private set { Set("tileIcon", value, ref _tileIcon); } }

        public double Level { get { return _level; } }
        public string Color { get { return _color; } }

        [EntityCommand(Id = "setIsOn", FriendlyName = "Set On")]
        public void SetIsOn([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        { if (value) TurnOn(); else TurnOff(); }

        [EntityCommand(Id = "setLevel", FriendlyName = "Set Level")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevel([EntityParameter(Id = "value", Type = DriverEntityValueType.Double)] double value)
        {
            // While Blocked() is true nothing is sent. Resync pushes the known state back so the
            // UI reverts its optimistic change.
            if (Blocked()) { Resync(); return; }

            if (_isRelay)
            {
                // A relay has no level, so any value above zero means ON.
                if (value > 0) TurnOn(); else TurnOff();
                return;
            }

            // Clamped to 0–100: 130 becomes 100 and -5 becomes 0.
            value = Math.Max(0, Math.Min(100, value));

            // Otimista na UI + debounce no fio. O status que o processador
            // devolve depois do envio é a verdade.
            lock (_lock) _pendingLevel = value;
            // This also flips isOn and updates the tile right away, so dragging to 0 shows the
            // light off before anything is sent.
            PublishLevel(value);
            // Re-arming pushes the due time back again, and the infinite period makes the timer
            // fire once.
            _levelTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "setColor", FriendlyName = "Set Color")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetColor([EntityParameter(Id = "value", Type = DriverEntityValueType.String)] String value)
        {
            HmColor color;
            // Non-RGB lights and unknown colour names are ignored before the Blocked check, so
            // they get no resync either.
            if (!_isRgb || !HmColors.TryGet((value ?? String.Empty).Trim().ToLowerInvariant(), out color)) return;

            if (Blocked()) { Resync(); return; }
            // When the light is off the colour goes out with the last on-level, so picking a
            // colour also turns the light on.
            SendRgb(_isOn ? _level : _lastOnLevel, color.R, color.G, color.B, color.Key);
        }

        [EntityCommand(Id = "turnOn", FriendlyName = "On")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOn()
        {
            if (Blocked()) { Resync(); return; }

            if (_isRelay)
            {
                // State is published only when Send succeeds. A failed relay send leaves the UI
                // unchanged.
                if (Send("ON")) PublishLevel(100);
                return;
            }
            // Dimmers and RGB lights have no ON command, so turning on re-sends the remembered
            // level, which defaults to 100.
            SendLevel(_lastOnLevel);
        }

        [EntityCommand(Id = "turnOff", FriendlyName = "Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOff()
        {
            if (Blocked()) { Resync(); return; }

            if (_isRelay)
            {
                if (Send("OFF")) PublishLevel(0);
                return;
            }
            // Going through SendLevel also cancels any slider level still waiting on the timer.
            SendLevel(0);
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            if (Blocked()) { Resync(); return; }

            // INV no relé; nos demais o toggle é decidido pelo estado conhecido.
            if (_isRelay) { Send("INV"); return; }
            // Relies on _isOn, so a stale status makes the toggle pick the stale opposite.
            if (_isOn) TurnOff(); else TurnOn();
        }

        [EntityCommand(Id = "setLevelWithFade", FriendlyName = "Set Level With Fade")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevelWithFade(
            [EntityParameter(Id = "level", Type = DriverEntityValueType.Double)] double level,
            [EntityParameter(Id = "fadeSeconds", Type = DriverEntityValueType.Double)] double fadeSeconds)
        {
            if (Blocked()) { Resync(); return; }

            level = Math.Max(0, Math.Min(100, level));

            if (_isRelay)
            {
                // Relays have no fade, so fadeSeconds is ignored and only on or off is sent.
                if (level > 0) TurnOn(); else TurnOff();
                return;
            }
            // A fade supersedes a pending slider level, as a direct send does.
            _pendingLevel = null;
            // Disarms the timer so an older slider value is not sent after, and over, the fade.
            _levelTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // The RGB path sends no fade time.
            if (_isRgb) { SendRgb(level, _r, _g, _b, _color); return; }

            int v = (level > 0) ? HmProtocol.RoundDimmer(level) : 0;
            // The minimum of 5 used by SendLevel is not applied here. Example: fadeSeconds 1.5 on
            // a controller with version 81 appends ",TIME=1500". With fadeSeconds 0, or with no
            // controller, the plain number is sent.
            string cmd = v.ToString(CultureInfo.InvariantCulture);

            // TIME (em ms) só vai para controladores com versão acima de 80.
            if (fadeSeconds > 0 && Controller != null && Controller.Version > 80)
                cmd += ",TIME=" + ((int)Math.Round(fadeSeconds * 1000)).ToString(CultureInfo.InvariantCulture);

            if (Send(cmd)) PublishLevel(v);
        }

        [EntityCommand(Id = "setColorHex", FriendlyName = "Set Color (RRGGBB)")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetColorHex([EntityParameter(Id = "value", Type = DriverEntityValueType.String)] String value)
        {
            if (!_isRgb) return;

            // Not anchored, so the first six hex digits in a row anywhere in the string match.
            // "#FF8000" and "ff8000" both give 255, 128, 0, and fewer than six digits are ignored.
            var m = Regex.Match(value ?? String.Empty, "([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})([0-9A-Fa-f]{2})");
            if (!m.Success) return;

            if (Blocked()) { Resync(); return; }

            int r = Convert.ToInt32(m.Groups[1].Value, 16);
            int g = Convert.ToInt32(m.Groups[2].Value, 16);
            int b = Convert.ToInt32(m.Groups[3].Value, 16);

            // O Crestron manda RRGGBB; a cor nomeada mais próxima vai junto
            // (o RGBI só aceita a cor pelo nome).
            SendRgb(_isOn ? _level : _lastOnLevel, r, g, b, HmColors.Nearest(r, g, b));
        }

        public override void ApplyDevice(HmDevice device)
        {
            base.ApplyDevice(device);

            // Switch makes a relay and Rgb makes an RGB light. Every non-relay, RGB included,
            // counts as dimmable.
            IsRelay = device.Kind == HmKind.Switch;
            IsRgb = device.Kind == HmKind.Rgb;
            IsDimmable = !IsRelay;

            // Rebuilds only after a first definition exists and the UI language has changed since.
            if (_definitionsLanguage != null && _definitionsLanguage != (S.IsPortuguese ? "pt" : "en"))
                DefineColorSelector(true);

            UpdateTile();
        }

        protected override void ApplyStatus(string status)
        {
            if (_isRgb)
            {
                // RGB status carries the components, an optional colour key and the level.
                var rgb = RgbStatus.Parse(status);
                _r = rgb.R; _g = rgb.G; _b = rgb.B;
                // A null key keeps the previous colour, while the components are always taken.
                if (rgb.ColorKey != null && rgb.ColorKey != _color)
                {
                    _color = rgb.ColorKey;
                    Notify("color", _color);
                }
                // A pending slider value wins over the reported level until FlushLevel clears it,
                // but colour and tile still follow status.
                if (!_pendingLevel.HasValue) PublishLevel(rgb.Level);
                UpdateTile();
                return;
            }

            if (_isRelay)
            {
                // A relay maps to only 0 or 100.
                PublishLevel(HmProtocol.IsOn(status) ? 100 : 0);
                return;
            }

            double v;
            // A numeric status is clamped and published. A non-numeric status that is not "on"
            // means 0. A non-numeric "on" status keeps the current level.
            if (!_pendingLevel.HasValue && HmProtocol.TryNumber(status, out v))
                PublishLevel(Math.Max(0, Math.Min(100, v)));
            else if (!_pendingLevel.HasValue && !HmProtocol.IsOn(status))
                PublishLevel(0);
        }

        public override void Refresh()
        {
            base.Refresh();
            // The level and colour are notified here next to the base refresh, along with a fresh
            // tile.
            Notify("level", _level);
            Notify("color", _color);
            UpdateTile();
        }

        // ------------------------------------------------------------------

        void Resync()
        {
            // O UI mostra o estado que o driver conhece. Sem isso o slider
            // fica "mentindo" até o próximo poll.
            Notify("level", _level);
            // Notify sends the values even when they are unchanged, which is what undoes an
            // optimistic UI change.
            Notify("isOn", _isOn);
            Notify("color", _color);
        }

        void PublishLevel(double level)
        {
            // Only level is notified on change. isOn, _lastOnLevel and the tile are refreshed on
            // every call.
            if (!_level.Equals(level))
            {
                _level = level;
                Notify("level", level);
            }
            if (level > 0) _lastOnLevel = level;

            IsOn = level > 0;
            UpdateTile();
        }

        void UpdateTile()
        {
            TileIcon = _isOn ? "icLightsOnRegular" : "icLightsOffRegular";

            // An off light shows just "off". A relay shows "on". An RGB light shows the
            // percentage, " • " and the colour name. A dimmer shows only the percentage.
            if (!_isOn) { TileStatus = S.Off; return; }

            if (_isRelay) { TileStatus = S.On; return; }
            if (_isRgb)
            {
                TileStatus = S.Percent(_level) + " • " +
                             S.ColorName(HmColors.All.FirstOrDefault(c => c.Key == _color));
                return;
            }

            TileStatus = S.Percent(_level);
        }

        void SendLevel(double level)
        {
            // A direct send supersedes any slider value, so the pending value and timer are
            // cleared first.
            _pendingLevel = null;
            _levelTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (_isRgb) { SendRgb(level, _r, _g, _b, _color); return; }

            // Dimmer não tem "ON": é o nível. O mínimo útil é 5.
            int v = (level > 0) ? Math.Max(5, HmProtocol.RoundDimmer(level)) : 0;

            // Example: a requested level of 2 goes out as at least 5, and 0 stays 0. On failure
            // Resync reverts the UI.
            if (Send(v.ToString(CultureInfo.InvariantCulture))) PublishLevel(v);
            else Resync();
        }

        void SendRgb(double level, int r, int g, int b, string key)
        {
            // Rounds and clamps, so 47.6 becomes 48 and 120 becomes 100.
            int v = (int)Math.Round(Math.Max(0, Math.Min(100, level)));

            // RGBI: nível primeiro, cor como nome. RGB: nível_#RRGGBB.
            string cmd = Device.Type == "RGBI"
                       ? v.ToString(CultureInfo.InvariantCulture) + "_" + (key ?? HmColors.Nearest(r, g, b))
                       : v.ToString(CultureInfo.InvariantCulture) + "_#" +
                         r.ToString("X2", CultureInfo.InvariantCulture) + g.ToString("X2", CultureInfo.InvariantCulture) + b.ToString("X2", CultureInfo.InvariantCulture);

            // Nothing is stored unless the send succeeded, so failed colours never reach _r, _g,
            // _b or _color.
            if (!Send(cmd))
            {
                Resync();
                return;
            }

            _r = r; _g = g; _b = b;
            // With no key the nearest named colour is stored, matching what RGBI would have been
            // sent.
            string resolved = key ?? HmColors.Nearest(r, g, b);
            if (resolved != _color)
            {
                _color = resolved;
                Notify("color", _color);
            }
            PublishLevel(v);
        }

        void FlushLevel()
        {
            // Reading and clearing the pending value at once means a second firing sends nothing
            // and a level set meanwhile is not lost.
            double? level;
            lock (_lock) { level = _pendingLevel; _pendingLevel = null; }
            if (!level.HasValue) return;

            if (_isRgb) { SendRgb(level.Value, _r, _g, _b, _color); return; }

            // Same floor of 5 as SendLevel. Nothing is published here because the level was
            // already shown when SetLevel stored it.
            int v = (level.Value > 0) ? Math.Max(5, HmProtocol.RoundDimmer(level.Value)) : 0;
            Send(v.ToString(CultureInfo.InvariantCulture));
        }

        void DefineColorSelector(bool raise = false)
        {
            // S is read once, so the language tag and the colour names come from the same strings.
            var s = S;
            _definitionsLanguage = s.IsPortuguese ? "pt" : "en";

            var options = HmColors.All.Select(c => new KeyValuePair<string, string>(c.Key, s.ColorName(c))).ToList();
            using (DefinitionLock.Enter())
                AddProperty(this, "color", DynamicDefinitions.Selector("Color", options, e => ((HmLightEntity)e)._color));

            // The definition-changed event is raised only for a rebuild on a started entity.
            if (raise && Started) RaiseDefinitionChangedEvent();
        }

        public override void Dispose()
        {
            // Disposes the timer first so no FlushLevel starts once the base entity is disposed.
            _levelTimer.Dispose();
            base.Dispose();
        }
    }
}
