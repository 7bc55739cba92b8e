/*
 * Determines which Sylalix Desktop Client version to use, either from the client folders already
 * on disk or by asking the server. The server query is a GET to an endpoint built from the
 * configured URL, with the token, versions, install location, user, OS and settings added as query
 * parameters; it goes through the injected IHttpClient and the JSON reply is read into
 * DesktopClientVersion. The local lookup scans the clients folder, keeps only folders that contain
 * the client assembly and picks the highest parsed version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web;
using Sylalix.Desktop.Host.Util;

namespace Sylalix.Desktop.Host
{
    public class DesktopClientVersionService
    {
        private readonly IHttpClient _httpClient;

        public DesktopClientVersionService(IHttpClient httpClient)
        {
            _httpClient = httpClient;
        }
        
        public string GetLatestLocalDesktopClientVersion()
        {
            var versions = GetInstalledClientVersionDirectories();

            // Version compares numerically, so 1.10.0 beats 1.9.0; with no installed clients the
            // dictionary is empty, and Max over these reference-type keys then returns null.
            var maxVersion = versions.Keys.Max();
            if (maxVersion == null)
            {
                return null;
            }

            var maxVersionPath = versions[maxVersion];
            Serilog.Log.Information("Found Sylalix Desktop Client version {MaxVersion:l} on local machine in directory {ClientPath:l}.", maxVersion, maxVersionPath);
            
            // The result is the folder name, such as "1.4.2-abc", not a full path; callers pass it
            // back as a version to build the client path.
            return maxVersionPath;
        }

        public async Task<DesktopClientVersion> GetTargetDesktopClientVersion()
        {
            var endpoint = GetActiveClientVersionEndpoint();

            HttpResponseMessage responseMessage;
            try
            {
                responseMessage = await _httpClient.GetAsync(endpoint);
            }
            catch (Exception e)
            {
                // Any exception from the request becomes SylalixOfflineException, with the
                // original kept as the inner exception.
                throw new SylalixOfflineException("Could not fetch current Sylalix Desktop Client version information.", e);
            }

            // Status checks run in order: 410 Gone or 426 Upgrade Required throws
            // InvalidOperationException carrying the response body, any other non-success throws
            // HttpRequestException, and only a success reaches deserialization.
            await EnsureDesktopClientIsValid(responseMessage);
            responseMessage.EnsureSuccessStatusCode();

            using (var contentStream = await responseMessage.Content.ReadAsStreamAsync())
            {
                var dataContractJsonSerializer = new DataContractJsonSerializer(typeof(DesktopClientVersion));
                return (DesktopClientVersion) dataContractJsonSerializer.ReadObject(contentStream);
            }
        }

        /// <summary>
        /// Keeps the text before the first hyphen, so "2.3.1-9f8e" parses as 2.3.1; text that does
        /// not have two to four numeric parts throws from the Version constructor.
        /// </summary>
        public static Version ParseVersionNumber(string assemblyVersion)
        {
            // Beta version numbers are appended with git sha, so we remove it before parsing the version.
            return new Version(assemblyVersion.Split('-')[0]);
        }

        public static Uri GetActiveClientVersionEndpoint()
        {
            var urlBuilder = new UriBuilder(ApplicationSettings.GetUrl());
            // Setting Path replaces the configured URL's path but keeps its query, which is
            // extended below, so a parameter already in the URL survives unless one of these names
            // overwrites it.
            urlBuilder.Path = "api/Desktop/GetActiveDesktopClientVersion";

            var query = HttpUtility.ParseQueryString(urlBuilder.Query);
            query["token"] = ApplicationSettings.GetToken();
            query["desktopClientVersion"] = ApplicationSettings.GetDesktopClientVersion();
            query["desktopHostVersion"] = ApplicationSettings.GetDesktopHostVersion();
            query["desktopHostInstallationLocation"] = ApplicationSettings.GetDesktopHostInstallationLocation();
            query["userId"] = ApplicationSettings.GetUserId();
            query["osVersion"] = SystemInfoHelper.GetOSVersion();
            query["osLanguage"] = CultureInfo.CurrentUICulture.Name;
            query["parameters"] = ApplicationSettings.GetParameters();
            query["options"] = ApplicationSettings.GetOptions();

            // The collection from ParseQueryString URL-encodes names and values when converted to
            // a string.
            urlBuilder.Query = query.ToString();

            return urlBuilder.Uri;
        }

        private Dictionary<Version, string> GetInstalledClientVersionDirectories()
        {
            var versionDirectories = new Dictionary<Version, string>();

            var clientsFolderPath = ApplicationSettings.GetDesktopClientsFolderPath();
            if (!Directory.Exists(clientsFolderPath))
            {
                return versionDirectories;
            }

            var installedClientVersions = Directory.GetDirectories(clientsFolderPath)
                .Select((d) => new DirectoryInfo(d).Name);

            foreach(var installedClientVersion in installedClientVersions)
            {
                var sylalixClientFileInfo = ApplicationSettings.GetDesktopClientFileInfo(installedClientVersion);
                // Folders without the client assembly are skipped.
                if (!sylalixClientFileInfo.Exists)
                {
                    continue;
                }

                // A folder name whose prefix is not a version throws here; two folders such as
                // 1.4.2-a and 1.4.2-b map to one key, and the first one enumerated is kept.
                var version = ParseVersionNumber(installedClientVersion);
                if (!versionDirectories.ContainsKey(version))
                {
                    versionDirectories.Add(version, installedClientVersion);
                }
            }

            return versionDirectories;
        }

        private static async Task EnsureDesktopClientIsValid(HttpResponseMessage responseMessage)
        {
            switch (responseMessage.StatusCode)
            {
                case HttpStatusCode.Gone:
                case HttpStatusCode.UpgradeRequired:
                    throw new InvalidOperationException(await responseMessage.Content.ReadAsStringAsync());
            }
        }
    }
}
