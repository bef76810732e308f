/*
 * Maps the buttons of a Home Manager keypad onto 16 fixed slots, each exposing label, visibility
 * and status properties, and keeps one event per action of each programmed button. ApplyDevice
 * refreshes the slots and rebuilds the events whenever button numbers or names change. An incoming
 * status is parsed into a button number and action and handed to that button's ButtonState.
 * ButtonState uses a one-shot timer of Platform.ClickDelayMs to turn presses, releases and clicks
 * into Click, DoubleClick or Hold. Report then updates the status property, logs the action and
 * raises the matching event, either on the status path or on a timer thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using EvvoNia.HomeManager.Core;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// A keypad in the Smart Center driver. Up to 16 buttons with their own labels, availability, status and events.
    /// </summary>
    internal sealed class HmKeypadEntity : HmChildEntity
    {
        /// <summary>
        /// Button numbers outside 1 to 16 are ignored by Buttons, UpdateDefinitions and
        /// ApplyStatus.
        /// </summary>
        public const int MaxButtons = 16;

        /// <summary>
        /// All three arrays are indexed by button number minus one.
        /// </summary>
        readonly string[] _labels = new string[MaxButtons];
        readonly bool[] _visible = new bool[MaxButtons];
        readonly string[] _status = new string[MaxButtons];

        /// <summary>
        /// Maps an event id such as "button3Hold" to its event; UpdateDefinitions rebuilds it.
        /// </summary>
        readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>(StringComparer.Ordinal);

        /// <summary>
        /// Empty means no event set has been built yet, so the next build raises no
        /// definition-changed event.
        /// </summary>
        string _definitionsKey = string.Empty;

        public HmKeypadEntity(string controllerId, HmDevice device, HmPlatformDriver platform, DriverImplementationResources resources, string dataDir) : base(controllerId, "keypad", device, platform, resources, dataDir)
        {
            for (int i = 0; i < MaxButtons; i++)
            {
                // Each lambda needs its own copy of the index; the loop variable is shared, so
                // capturing i would make every lambda read index 16.
                int slot = i;
                string n = Slot(i);

                _labels[i] = string.Empty;
                _status[i] = string.Empty;
                // _buttons is filled here although it is declared further down; field initializers
                // run before the constructor body.
                _buttons[i] = new ButtonState(this, i + 1);

                AddProperty(this, "btn" + n + "Label", DynamicDefinitions.Text(e => ((HmKeypadEntity)e)._labels[slot]));
                AddProperty(this, "btn" + n + "Visible", DynamicDefinitions.Flag(e => ((HmKeypadEntity)e)._visible[slot]));
                AddProperty(this, "btn" + n + "Status", DynamicDefinitions.Text(e => ((HmKeypadEntity)e)._status[slot]));
            }

            // Runs while Suppress is still true, so the Notify calls send nothing, and while
            // Started is false, so building the events raises no definition-changed event.
            ApplyDevice(device);
        }

        /// <summary>
        /// number is 1-based; 0 or more than 16 throws IndexOutOfRangeException.
        /// </summary>
        internal string ButtonLabel(int number) => _labels[number - 1];
        internal string ButtonStatus(int number) => _status[number - 1];
        internal bool ButtonVisible(int number) => _visible[number - 1];

        public override void ApplyDevice(HmDevice device)
        {
            base.ApplyDevice(device);
            TileStatus = S.InputsCount(Buttons(device).Count);

            var buttons = Buttons(device);
            for (int slot = 0; slot < MaxButtons; slot++)
            {
                // When two buttons share a number, the first wins; with no button numbered 5, slot
                // 5 gets an empty label and is hidden.
                var b = buttons.FirstOrDefault(x => x.Number == slot + 1);
                string n = Slot(slot);

                string label = b == null ? string.Empty : Name(b);
                if (_labels[slot] != label)
                {
                    _labels[slot] = label;
                    Notify("btn" + n + "Label", label);
                }

                bool visible = b != null;
                if (_visible[slot] != visible)
                {
                    _visible[slot] = visible;
                    Notify("btn" + n + "Visible", visible);
                }
            }

            UpdateDefinitions(buttons);
        }

        // A keypad state arrives as press, release, click or hold of one button.

        readonly ButtonState[] _buttons = new ButtonState[MaxButtons];

        /// <summary>
        /// A status that fails to parse or names a button outside 1 to 16 is logged and dropped,
        /// leaving every ButtonState unchanged.
        /// </summary>
        protected override void ApplyStatus(string status)
        {
            int number;
            KeyAction action;
            if (!KeypadStatus.TryParse(status, out number, out action) || number < 1 || number > MaxButtons)
            {
                Platform.LogInfo(DeviceLabel + ": formato incorreto no feedback da tecla: " + status);
                return;
            }

            _buttons[number - 1].Handle(action);
        }

        public override void Refresh()
        {
            base.Refresh();

            // base.Refresh already called this ApplyDevice, but the key was unchanged; clearing it
            // forces the events to be rebuilt, and because the key is empty at that point no
            // definition-changed event is raised.
            _definitionsKey = string.Empty;
            ApplyDevice(Device);

            // ApplyDevice notifies only slots that changed, so every slot is sent here.
            for (int i = 0; i < MaxButtons; i++)
            {
                string n = Slot(i);
                Notify("btn" + n + "Label", _labels[i]);
                Notify("btn" + n + "Visible", _visible[i]);
                Notify("btn" + n + "Status", _status[i]);
            }
        }

        /// <summary>
        /// Updates and notifies the button status, logs the action and raises its event.
        /// </summary>
        void Report(int number, string suffix, KeyAction action, int clicks)
        {
            int index = number - 1;
            string text = S.KeyAction(action, clicks);

            _status[index] = text;
            Notify("btn" + Slot(index) + "Status", text);

            // Falls back to the default button name when the slot has no label.
            Platform.LogInfo(DeviceLabel + " - " + (string.IsNullOrEmpty(_labels[index]) ? S.ButtonName(number) : _labels[index]) + ": " + text);

            ManuallyRaisedEventInstance ev;
            // With no event for this id, for example a button without programming, nothing is
            // raised.
            if (_events.TryGetValue("button" + Slot(index) + suffix, out ev))
                RaiseEvent(ev);
        }

        /// <summary>
        /// Events follow the programming: one per programmed button and action, labelled with the user defined name.
        /// </summary>
        void UpdateDefinitions(List<HmButton> buttons)
        {
            // A key such as "1=Lights|3=Scene" follows the order of the list, so a reorder alone
            // also counts as a change.
            string key = string.Join("|", buttons.Select(b => b.Number + "=" + Name(b)));
            if (key == _definitionsKey) return;

            using (DefinitionLock.Enter())
            {
                // RemoveEvent does not touch _events, so the keys can be walked before Clear.
                foreach (var id in _events.Keys)
                    RemoveEvent(id);
                _events.Clear();

                foreach (var b in buttons.Where(b => b.Number >= 1 && b.Number <= MaxButtons))
                {
                    string n = b.Number.ToString(CultureInfo.InvariantCulture);
                    string name = Name(b);
                    AddButtonEvent("button" + n + "Press", name + " Press");
                    AddButtonEvent("button" + n + "Release", name + " Release");
                    AddButtonEvent("button" + n + "Click", name + " Click");
                    AddButtonEvent("button" + n + "DoubleClick", name + " Double Click");
                    AddButtonEvent("button" + n + "Hold", name + " Hold");
                }
            }

            // Only a rebuild that replaces an earlier set counts as a change, and it is announced
            // only after Start.
            bool changed = _definitionsKey.Length > 0;
            _definitionsKey = key;

            if (changed && Started)
                RaiseDefinitionChangedEvent();
        }

        void AddButtonEvent(string id, string friendlyName)
        {
            var ev = DynamicDefinitions.Event(id, friendlyName);
            AddEvent(this, id, ev);
            _events[id] = ev;
        }

        List<HmButton> Buttons(HmDevice device) =>
            device.Buttons.Where(b => b.Number >= 1 && b.Number <= MaxButtons).ToList();

        /// <summary>
        /// A label that is only whitespace falls back to the default name.
        /// </summary>
        string Name(HmButton b) =>
            !string.IsNullOrWhiteSpace(b.Label) ? b.Label : S.ButtonName(b.Number);

        /// <summary>
        /// Turns index 0 into "1".
        /// </summary>
        static string Slot(int index) => (index + 1).ToString(CultureInfo.InvariantCulture);

        public override void Dispose()
        {
            foreach (var b in _buttons)
                b.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// One keypad button: a press still held when the click delay runs out becomes a hold, otherwise the releases and clicks counted in that delay become a click or a double click.
        /// </summary>
        sealed class ButtonState : IDisposable
        {
            readonly HmKeypadEntity _owner;
            readonly int _number;
            readonly Timer _timer;
            readonly object _lock = new object();

            /// <summary>
            /// Cleared by StopTimer, so a callback already queued sees false in Expired and does
            /// nothing.
            /// </summary>
            bool _timerRunning;
            KeyAction _action;
            int _clicks;

            public ButtonState(HmKeypadEntity owner, int number)
            {
                _owner = owner;
                _number = number;
                // Created disabled; StartTimer arms it once.
                _timer = new Timer(_ => Expired(), null, Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// Press then Release within the delay gives clicks 1 and a Click at expiry; Press,
            /// Release, Press, Release gives clicks 2 and a DoubleClick; a Press still held at
            /// expiry becomes a Hold.
            /// </summary>
            public void Handle(KeyAction action)
            {
                switch (action)
                {
                    case KeyAction.Press:
                        lock (_lock) { _action = KeyAction.Press; StartTimer(); }
                        // Report is called outside the lock, so events and logging never run while
                        // it is held.
                        _owner.Report(_number, "Press", KeyAction.Press, 0);
                        break;

                    case KeyAction.Release:
                        lock (_lock) { if (_action == KeyAction.Press) _clicks++; _action = KeyAction.Release; }
                        _owner.Report(_number, "Release", KeyAction.Release, 0);
                        break;

                    case KeyAction.Click:
                        // A click is counted here and reported only when the timer expires.
                        lock (_lock) { _clicks++; _action = KeyAction.Click; StartTimer(); }
                        break;

                    case KeyAction.Hold:
                        // A hold sent by the device cancels the pending timer and clicks; with
                        // _action at Hold, a later Release adds no click.
                        lock (_lock) { StopTimer(); _clicks = 0; _action = KeyAction.Hold; }
                        _owner.Report(_number, "Hold", KeyAction.Hold, 0);
                        break;
                }
            }

            void Expired()
            {
                KeyAction action;
                int clicks;

                lock (_lock)
                {
                    if (!_timerRunning) return;

                    _timerRunning = false;
                    action = _action;
                    clicks = _clicks;
                    _clicks = 0;

                    // Setting Hold keeps the Release that follows a timed hold from counting as a
                    // click.
                    if (action == KeyAction.Press)
                        _action = KeyAction.Hold;
                }

                if (action == KeyAction.Press)
                {
                    _owner.Report(_number, "Hold", KeyAction.Hold, 0);
                    return;
                }

                // With no clicks counted nothing is reported; two or more are all reported as a
                // double click, passing the count to the text.
                if (clicks == 1)
                    _owner.Report(_number, "Click", KeyAction.Click, 1);
                else if (clicks >= 2)
                    _owner.Report(_number, "DoubleClick", KeyAction.Click, clicks);
            }

            void StartTimer()
            {
                // A running timer is not restarted, so the delay is measured from the first press
                // or click of a sequence.
                if (_timerRunning) return;
                _timerRunning = true;
                // An infinite period makes it fire once.
                _timer.Change(TimeSpan.FromMilliseconds(_owner.Platform.ClickDelayMs), Timeout.InfiniteTimeSpan);
            }

            void StopTimer()
            {
                _timerRunning = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// Called by the entity's Dispose for each button before base.Dispose.
            /// </summary>
            public void Dispose() => _timer.Dispose();
        }
    }
}
