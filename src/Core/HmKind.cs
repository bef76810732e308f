namespace EvvoNia.HomeManager.Core
{
    /// <summary>Functional class a Smart Center device belongs to.</summary>
    public enum HmKind
    {
        /// <summary>
        /// Not controlled by this gateway. Unsupported, the first member and value 0, is also what
        /// KindOf returns for unmapped types.
        /// </summary>
        Unsupported,
        Switch,
        Dimmer,
        Rgb,
        Trigger,
        Shade,
        /// <summary>Condicionador de Ar.</summary>
        AirConditioner,
        Thermostat,
        Temperature,
        LightSensor,
        Motion,
        Contact,
        Lock,
        Keypad,
        Scene
    }
}
