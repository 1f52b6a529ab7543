using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static Versus.Plugin;

namespace Versus.Misc
{
    /// <summary>
    /// HTTP client for the score service. It never returns a null response: a request that fails
    /// gives a WebResponse with status 0. The setting VERSUS_API_URL, when set, sends every request
    /// for the service's address to that address instead.
    /// </summary>
    public class VersusWebClient : IDisposable
    {
        private const string ServiceAddress = "https://scores.example";
        private readonly HttpClient _client = new HttpClient();
        private readonly string _serviceOverride = Environment.GetEnvironmentVariable("VERSUS_API_URL")?.TrimEnd('/');

        private string Address(string url) =>
            _serviceOverride != null && url.StartsWith(ServiceAddress, StringComparison.OrdinalIgnoreCase)
                ? _serviceOverride + url.Substring(ServiceAddress.Length)
                : url;

        public Task<WebResponse> GetAsync(string url, CancellationToken token = default, AuthenticationHeaderValue auth = null) =>
            SendAsync(HttpMethod.Get, url, null, token, auth);

        public Task<WebResponse> PostAsync(string url, object data, CancellationToken token = default, AuthenticationHeaderValue auth = null) =>
            SendAsync(HttpMethod.Post, url, data, token, auth);

        public async Task<byte[]> DownloadImage(string url, CancellationToken token = default, AuthenticationHeaderValue auth = null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, Address(url));
                request.Headers.Authorization = auth;
                using var response = await _client.SendAsync(request, token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Debug($"Unable to download image {url}: {e.Message}");
                return null;
            }
        }

        private async Task<WebResponse> SendAsync(HttpMethod method, string url, object data, CancellationToken token, AuthenticationHeaderValue auth)
        {
            try
            {
                using var request = new HttpRequestMessage(method, Address(url));
                request.Headers.Authorization = auth;
                if (data != null) request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                using var response = await _client.SendAsync(request, token).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return new WebResponse(response.StatusCode, response.ReasonPhrase, content);
            }
            catch (Exception e) when (!(e is OperationCanceledException) || !token.IsCancellationRequested)
            {
                return new WebResponse(0, e.Message, null);
            }
        }

        public void Dispose() => _client.Dispose();
    }
}
