/*
 * Adds TLS 1.1 and 1.2 with |= to the process-wide protocols, keeping any already enabled.
 */
using System.Net;

namespace Sylalix.Desktop.Host
{
    public static class ServicePointManagerConfiguration
    {
        public static void Configure()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 |
                                                    SecurityProtocolType.Tls12;
        }
    }
}
