/*
 * Two HTTP GET operations returning the response for a URI; DesktopInstaller downloads through
 * GetStreamAsync.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sylalix.Desktop.Host
{
    public interface IHttpClient
    {
        Task<HttpResponseMessage> GetAsync(Uri uri);
        Task<HttpResponseMessage> GetStreamAsync(Uri uri);
    }
}
