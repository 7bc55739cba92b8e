/*
 * Provides IHttpClient implementations: a plain HttpClient wrapper, or, when proxies are allowed,
 * a client that retries a failed request once through the system proxy, using credentials stored
 * for the server's host. After a 407 Proxy Authentication Required the retrying client swaps its
 * inner HttpClient and keeps the new one for later calls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CredentialManagement;

namespace Sylalix.Desktop.Host
{
    public static class HttpClientFactory
    {
        public static IHttpClient CreateHttpClient(bool allowProxy)
        {
            if (allowProxy)
            {
                return new HttpClientProxy();
            }
            return new HttpClientWrapper();
        }

        private class HttpClientProxy : IHttpClient
        {
            private HttpClient _httpClient;

            public HttpClientProxy()
            {
                _httpClient = new HttpClient();
            }

            public async Task<HttpResponseMessage> GetAsync(Uri uri)
            {
                return await GetAsync(uri, HttpCompletionOption.ResponseContentRead, false);
            }

            public async Task<HttpResponseMessage> GetStreamAsync(Uri uri)
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // streamed instead of buffered.
                return await GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, false);
            }

            private async Task<HttpResponseMessage> GetAsync(Uri uri, HttpCompletionOption httpCompletionOption, bool isRetry)
            {
                try
                {
                    return await _httpClient.GetAsync(uri, httpCompletionOption);
                }
                catch (Exception e)
                {
                    // The credential is looked up on every failure, before deciding whether to
                    // retry; a null credential means no retry.
                    var proxyCredentials = SettingsHelper.GetStoredCredential(ApplicationSettings.GetProxyCredentialManagerTarget());
                    // At most one retry: the recursive call passes isRetry true, so a second
                    // failure is rethrown.
                    if (!isRetry && proxyCredentials != null && IsProxyException(e))
                    {
                        _httpClient = CreateProxyHttpClient(proxyCredentials);
                        return await GetAsync(uri, httpCompletionOption, true);
                    }
                    throw;
                }
            }

            private HttpClient CreateProxyHttpClient(Credential proxyCredentials)
            {
                var desktopClientVersionEndpoint = DesktopClientVersionService.GetActiveClientVersionEndpoint();
                // Asks the system proxy settings which proxy handles the version endpoint;
                // GetProxy returns the same URI when the address bypasses the proxy, and a plain
                // client is used then.
                var proxyAddress = WebRequest.GetSystemWebProxy().GetProxy(desktopClientVersionEndpoint);

                if (desktopClientVersionEndpoint == proxyAddress)
                {
                    return new HttpClient();
                }

                var webProxy = new WebProxy(proxyAddress)
                {
                    Credentials = new NetworkCredential(proxyCredentials.Username, proxyCredentials.SecurePassword)
                };

                var httpClientHandler = new HttpClientHandler
                {
                    Proxy = webProxy,
                    UseProxy = true
                };

                return new HttpClient(httpClientHandler);
            }

            private bool IsProxyException(Exception ex)
            {
                // The WebException can arrive either directly or as the inner exception of
                // HttpRequestException, so both are unwrapped; only a response with status 407
                // counts.
                var webException = (ex as WebException) ?? (ex as HttpRequestException)?.InnerException as WebException;
                var httpWebResponse = webException?.Response as HttpWebResponse;
                if (httpWebResponse != null)
                {
                    return httpWebResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired;
                }
                return false;
            }
        }

        private class HttpClientWrapper : IHttpClient
        {
            private readonly HttpClient _httpClient;

            public HttpClientWrapper()
            {
                _httpClient = new HttpClient();
            }

            public Task<HttpResponseMessage> GetAsync(Uri uri)
            {
                return _httpClient.GetAsync(uri, HttpCompletionOption.ResponseContentRead);
            }

            public Task<HttpResponseMessage> GetStreamAsync(Uri uri)
            {
                // Both methods of this wrapper buffer the full body before returning.
                return _httpClient.GetAsync(uri, HttpCompletionOption.ResponseContentRead);
            }
        }
    }
}
