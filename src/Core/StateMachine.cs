/*
 * Connection states and the keypad button actions KeypadStatus.TryParse produces.
 */
namespace EvvoNia.HomeManager.Core
{
    public enum HmState
    {
        NotConfigured,
        Connecting,
        Online,
        Disconnected
    }

    public enum KeyAction
    {
        Release,
        Press,
        Click,
        Hold
    }
}
