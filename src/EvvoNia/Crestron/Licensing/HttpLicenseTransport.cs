/*
 * Runs licence GET requests through one HttpClient with a 10-second timeout and returns the status
 * code with the body text for every response, error statuses included. Only network failures, the
 * timeout and cancellation surface as exceptions.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>ILicenseTransport over one HttpClient. Transport failures throw.</summary>
    public sealed class HttpLicenseTransport : ILicenseTransport, IDisposable
    {
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public async Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                // The body is read even for error statuses, and the response is disposed
                // afterwards.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return new LicenseHttpResponse((int)response.StatusCode, body);
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
