using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Asks the licence server for the verdict of this processor at start, every Interval and on
    /// demand. The last answer and when it came are kept in the store, so a restart begins from
    /// them.
    /// </summary>
    public sealed class LicenseClient : IDisposable
    {
        public const string TimerName = "license";
        public static readonly TimeSpan Interval = TimeSpan.FromHours(6);
        /// <summary>How long a confirmed Ok holds while the server gives no usable answer.</summary>
        public static readonly TimeSpan Grace = TimeSpan.FromDays(7);

        private const string VerdictKey = "license.verdict";
        private const string ConfirmedKey = "license.confirmed";

        private readonly ILicenseHost _host;
        private readonly ILicenseScheduler _scheduler;
        private readonly ILicenseStore _store;
        private readonly ILicenseTransport _transport;
        private readonly object _lock = new object();
        private LicenseVerdict _verdict;
        // Last usable answer and when it came, as in the store.
        private LicenseVerdict _answered;
        private DateTime? _confirmed;

        public LicenseClient(ILicenseHost host, ILicenseScheduler scheduler, ILicenseStore store, ILicenseTransport transport)
        {
            _host = host;
            _scheduler = scheduler;
            _store = store;
            _transport = transport;
        }

        public string Url { get; set; }

        public LicenseVerdict Verdict
        {
            get { lock (_lock) return _verdict; }
        }

        /// <summary>Raised only when the verdict changes, with the new verdict.</summary>
        public event Action<LicenseVerdict> VerdictChanged;

        public void Start()
        {
            LicenseVerdict answered;
            Enum.TryParse(_store.Get(VerdictKey), out answered);
            DateTime confirmed;
            bool known = DateTime.TryParse(_store.Get(ConfirmedKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out confirmed);
            lock (_lock)
            {
                _answered = answered;
                _confirmed = known ? confirmed : (DateTime?)null;
                // Only an Ok loses its force with time.
                SetVerdict(answered == LicenseVerdict.Ok ? Fallback() : answered);
            }
            _scheduler.Start(TimerName, Interval, true, () => { _ = CheckAsync(); });
            _ = CheckAsync();
        }

        public async Task<LicenseVerdict> CheckAsync()
        {
            LicenseVerdict? answer = null;
            string url = Url;
            // Sem URL não há consulta; conta como falta de resposta.
            if (!string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    answer = Read(await _transport.GetAsync(RequestUrl(url), CancellationToken.None).ConfigureAwait(false));
                }
                catch (Exception)
                {
                    // Transport failure: no answer.
                }
            }

            lock (_lock)
            {
                if (answer != null)
                {
                    _answered = answer.Value;
                    _confirmed = _scheduler.UtcNow;
                    _store.Set(VerdictKey, _answered.ToString());
                    _store.Set(ConfirmedKey, _confirmed.Value.ToString("o", CultureInfo.InvariantCulture));
                    SetVerdict(_answered);
                }
                else
                {
                    SetVerdict(Fallback());
                }
                return _verdict;
            }
        }

        public void Dispose() => _scheduler.Stop(TimerName);

        /// <summary>
        /// Without an answer, the last Ok stays while it was confirmed less than Grace ago.
        /// </summary>
        private LicenseVerdict Fallback()
            => _answered == LicenseVerdict.Ok && _confirmed.HasValue && _scheduler.UtcNow - _confirmed.Value < Grace
                ? LicenseVerdict.Ok
                : LicenseVerdict.Unknown;

        /// <summary>
        /// Called under the lock, so listeners see the changes in order.
        /// </summary>
        private void SetVerdict(LicenseVerdict verdict)
        {
            if (verdict == _verdict)
                return;
            _verdict = verdict;
            VerdictChanged?.Invoke(verdict);
        }

        private string RequestUrl(string url)
            => url + "?mac=" + Escape(_host.Mac) + "&instance=" + Escape(_host.InstanceId) + "&version=" + Escape(_host.SystemVersion)
                + "&type=" + Escape(_host.SystemType) + "&project=" + Escape(_host.ProjectName);

        private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

        /// <summary>Null when the answer is not usable.</summary>
        private static LicenseVerdict? Read(LicenseHttpResponse response)
        {
            if (response?.StatusCode == 403)
                return LicenseVerdict.Revoked;
            if (response?.StatusCode != 200)
                return null;
            switch ((response.Body ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "OK": return LicenseVerdict.Ok;
                case "PENDING": return LicenseVerdict.Pending;
                case "REVOKED": return LicenseVerdict.Revoked;
                default: return null;
            }
        }
    }
}
