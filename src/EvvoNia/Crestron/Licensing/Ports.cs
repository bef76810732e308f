/*
 * Contracts a licence checker depends on: the processor's identity, named timers with a clock, a
 * string key-value store, and an HTTPS GET.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>Identity of the running processor.</summary>
    public interface ILicenseHost
    {
        string Mac { get; }
        string InstanceId { get; }
        string SystemVersion { get; }
        string SystemType { get; }
        string ProjectName { get; }
    }

    public interface ILicenseScheduler : IDisposable
    {
        /// <summary>
        /// Timers are addressed by name, and repeat chooses between a recurring callback and a
        /// single one.
        /// </summary>
        void Start(string name, TimeSpan interval, bool repeat, Action callback);
        void Stop(string name);
        bool IsRunning(string name);
        DateTime UtcNow { get; }
    }

    public interface ILicenseStore
    {
        string Get(string key);
        void Set(string key, string value);
    }

    /// <summary>What performs the HTTPS call.</summary>
    public interface ILicenseTransport
    {
        Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken);
    }
}
