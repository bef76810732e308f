// Stand-in for the Crestron device-driver SDK (no registry serves it): only what this project's driver and example host call, written from those calls.

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel { Debug, Info, Warning, Error }

    /// <summary>Where the driver writes its log; the host supplies it.</summary>
    public interface IDriverLogger
    {
        void Log(string controllerId, LogEntryLevel level, string message);
    }
}
