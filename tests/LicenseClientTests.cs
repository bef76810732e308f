/*
 * Tests LicenseClient with in-memory implementations of the host identity, scheduler, key-value
 * store and HTTP transport, so no network or real timer is involved. Transport returns whatever
 * task Next holds, so a test sets an answer, runs CheckAsync and blocks on its result. Scheduler
 * records timers by name and supplies a settable clock for grace-period checks. Store lives for
 * the whole test instance, which is how a second client built by Client sees what the first one
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvvoNia.Crestron.Licensing;
using Xunit;

namespace EvvoNia.HomeManager.Tests
{
    public class LicenseClientTests
    {
        private const string Url = "http://127.0.0.1:1/license";
        /// <summary>
        /// A fixed starting clock makes elapsed days exact.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        private sealed class Host : ILicenseHost
        {
            public string Mac => "00:10:7f";
            public string InstanceId => "i 1";
            public string SystemVersion => "2.8";
            public string SystemType => "CP4";
            public string ProjectName => "Casa & Sala";
        }

        private sealed class Scheduler : ILicenseScheduler
        {
            /// <summary>
            /// Start replaces a timer of the same name, and tests invoke a stored callback by hand
            /// to run one tick.
            /// </summary>
            public readonly Dictionary<string, (TimeSpan Interval, bool Repeat, Action Callback)> Timers = new Dictionary<string, (TimeSpan, bool, Action)>();
            public DateTime UtcNow { get; set; } = T0;
            public void Start(string name, TimeSpan interval, bool repeat, Action callback) => Timers[name] = (interval, repeat, callback);
            public void Stop(string name) => Timers.Remove(name);
            public bool IsRunning(string name) => Timers.ContainsKey(name);
            public void Dispose() => Timers.Clear();
        }

        private sealed class Store : ILicenseStore
        {
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
            public string Get(string key) => _values.TryGetValue(key, out string v) ? v : null;
            public void Set(string key, string value) => _values[key] = value;
        }

        /// <summary>Answers with Next; a held answer never completes.</summary>
        private sealed class Transport : ILicenseTransport
        {
            public readonly List<string> Urls = new List<string>();
            /// <summary>
            /// The default Next never completes, so a check started without an answer stays
            /// pending.
            /// </summary>
            public Task<LicenseHttpResponse> Next = new TaskCompletionSource<LicenseHttpResponse>().Task;
            public Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
            {
                Urls.Add(url);
                return Next;
            }
            /// <summary>Status -1 is a transport failure.</summary>
            public void Answer(int status, string body) => Next = status < 0
                ? Task.FromException<LicenseHttpResponse>(new HttpRequestException("down"))
                : Task.FromResult(new LicenseHttpResponse(status, body));
        }

        private readonly Scheduler _scheduler = new Scheduler();
        private readonly Store _store = new Store();
        private readonly Transport _transport = new Transport();
        private readonly List<LicenseVerdict> _changes = new List<LicenseVerdict>();

        private LicenseClient Client(string url = Url)
        {
            // VerdictChanged feeds _changes so tests can count how often the verdict moved.
            var client = new LicenseClient(new Host(), _scheduler, _store, _transport) { Url = url };
            client.VerdictChanged += _changes.Add;
            return client;
        }

        private LicenseVerdict Check(LicenseClient client, int status, string body)
        {
            _transport.Answer(status, body);
            // Answer sets an already-completed or already-failed task, so .Result returns at once.
            return client.CheckAsync().Result;
        }

        [Theory]
        [InlineData(200, "OK", LicenseVerdict.Ok)]
        [InlineData(200, " pending\n", LicenseVerdict.Pending)]
        [InlineData(200, "Revoked", LicenseVerdict.Revoked)]
        [InlineData(403, "", LicenseVerdict.Revoked)]
        public void Answer_GivesVerdictAndOneChange(int status, string body, LicenseVerdict expected)
        {
            LicenseClient client = Client();
            Assert.Equal(expected, Check(client, status, body));
            Assert.Equal(expected, Check(client, status, body));
            Assert.Equal(new[] { expected }, _changes);
            Assert.Equal(expected, client.Verdict);
        }

        [Fact]
        public void Check_SendsIdentityEscaped()
        {
            Check(Client(), 200, "OK");
            // Each identity field is escaped: colons become %3A, spaces %20 and the ampersand %26,
            // so the project name stays one parameter.
            Assert.Equal(new[] { Url + "?mac=00%3A10%3A7f&instance=i%201&version=2.8&type=CP4&project=Casa%20%26%20Sala" }, _transport.Urls);
        }

        [Theory]
        [InlineData(Url, -1, "")]
        [InlineData(Url, 500, "OK")]
        [InlineData(Url, 200, "MAYBE")]
        [InlineData("", 200, "OK")]
        [InlineData("  ", 200, "OK")]
        public void NoUsableAnswer_PastGraceIsUnknown(string url, int status, string body)
        {
            LicenseClient client = Client();
            Check(client, 200, "OK");
            _transport.Urls.Clear();
            client.Url = url;
            _scheduler.UtcNow = T0 + LicenseClient.Grace;
            Assert.Equal(LicenseVerdict.Unknown, Check(client, status, body));
            Assert.Equal(string.IsNullOrWhiteSpace(url) ? 0 : 1, _transport.Urls.Count);
        }

        [Theory]
        [InlineData("OK", 6.9, LicenseVerdict.Ok)]
        [InlineData("OK", 7, LicenseVerdict.Unknown)]
        [InlineData("PENDING", 1, LicenseVerdict.Unknown)]
        public void NoAnswer_KeepsOkInsideGrace(string first, double days, LicenseVerdict expected)
        {
            LicenseClient client = Client();
            Check(client, 200, first);
            _scheduler.UtcNow = T0.AddDays(days);
            Assert.Equal(expected, Check(client, -1, ""));
        }

        [Theory]
        [InlineData("OK", 6.9, LicenseVerdict.Ok)]
        [InlineData("OK", 7.1, LicenseVerdict.Unknown)]
        [InlineData("REVOKED", 30, LicenseVerdict.Revoked)]
        public void Start_BeginsFromStoredVerdict(string first, double days, LicenseVerdict expected)
        {
            Check(Client(), 200, first);
            _changes.Clear();
            // The held answer keeps the restarted client's check from finishing, so Verdict shows
            // only what Start restored.
            _transport.Next = new TaskCompletionSource<LicenseHttpResponse>().Task;
            _scheduler.UtcNow = T0.AddDays(days);

            LicenseClient restarted = Client();
            restarted.Start();
            Assert.Equal(expected, restarted.Verdict);
            Assert.Equal(expected == LicenseVerdict.Unknown ? new LicenseVerdict[0] : new[] { expected }, _changes);
            Assert.Equal(2, _transport.Urls.Count);
        }

        [Fact]
        public void Timer_RechecksEveryIntervalUntilDisposed()
        {
            LicenseClient client = Client();
            _transport.Answer(200, "OK");
            client.Start();
            var timer = _scheduler.Timers[LicenseClient.TimerName];
            // Start registers a repeating six-hour timer under TimerName.
            Assert.Equal((TimeSpan.FromHours(6), true), (timer.Interval, timer.Repeat));

            _transport.Answer(403, "REVOKED");
            // Invoking the stored callback runs one recheck, and with the answer already complete
            // the 403 turns Ok into Revoked before the next line.
            timer.Callback();
            Assert.Equal(new[] { LicenseVerdict.Ok, LicenseVerdict.Revoked }, _changes);
            // Dispose must stop the named timer, which IsRunning confirms.
            client.Dispose();
            Assert.False(_scheduler.IsRunning(LicenseClient.TimerName));
        }
    }
}
