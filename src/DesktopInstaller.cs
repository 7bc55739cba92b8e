/*
 * Brings the installed desktop client to a target version. EnsureClientIsUpToDate first rejects a
 * target older than the host. It then either reuses the client already on disk for that version,
 * or downloads the package to a randomly named temp zip, checks its integrity and extracts it into
 * the version's folder. The settings store is the shared state: the recorded client version and
 * the upgrade-required flag change only once the target version's client is on disk. Download
 * failures that wrap a WebException become SylalixOfflineException, which callers can use to fall
 * back to an existing install.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Serilog;

namespace Sylalix.Desktop.Host
{
    public class DesktopInstaller
    {
        /// <summary>
        /// Supplied by the caller. Program hands the same instance to DesktopClientVersionService,
        /// so the version lookup and the download share one client.
        /// </summary>
        private readonly IHttpClient _httpClient;

        public DesktopInstaller(IHttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns the target version string on every path that doesn't throw. The compatibility
        /// check runs before the on-disk lookup, so an incompatible target throws even when its
        /// files are already present. If the client file for that version exists, only the settings
        /// are brought in line and nothing is downloaded.
        /// </summary>
        public async Task<string> EnsureClientIsUpToDate(DesktopClientVersion targetVersion)
        {
            Log.Information("Ensuring client is up to date with version {TargetVersion}", targetVersion.Version);

            var currentVersion = ApplicationSettings.GetDesktopClientVersion();
            EnsureClientVersionIsValidForHost(targetVersion);
            var existingClientFileInfo = ApplicationSettings.GetDesktopClientFileInfo(targetVersion.Version);

            if (existingClientFileInfo.Exists)
            {
                if (currentVersion == targetVersion.Version)
                {
                    Log.Information("Sylalix Desktop Client is already up to date.");
                }
                else
                {
                    Log.Information($"Sylalix Desktop Client version is already downloaded: {targetVersion.Version}");
                    // The files are already present but the settings point at another version, so
                    // switching to this one is only a settings update.
                    ApplicationSettings.SetDesktopClientVersion(targetVersion.Version);
                }

                // Cleared on both branches; StartClient in Program repeats its loop while this
                // flag is set.
                ApplicationSettings.ClearUpgradeRequired();
                return targetVersion.Version;
            }

            var tempClientFileInfo = GetTemporaryClientFileInfo();
            Log.Information($"Downloading client {targetVersion.Version} to: {tempClientFileInfo.FullName}");
            // An HTTP status, integrity or offline failure propagates from here before the
            // destination folder is created.
            await DownloadDesktopClient(targetVersion, tempClientFileInfo);

            var destinationFolder = ApplicationSettings.GetDesktopClientFolderPath(targetVersion.Version);

            Log.Information($"Sylalix Desktop Client update downloaded successfully. Extracting new version to: {destinationFolder}");
            // The version is recorded only after extraction succeeds. If extraction throws, the
            // temp zip is kept, the version setting is left unchanged and the partly extracted
            // folder is removed, so a later run can extract the same version again.
            Directory.CreateDirectory(destinationFolder);
            try
            {
                ZipFile.ExtractToDirectory(tempClientFileInfo.FullName, destinationFolder);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to extract client package. Please make sure nothing is interfering with your internet connection.");
                Console.WriteLine(e);
                Directory.Delete(destinationFolder, true);
                throw;
            }

            Log.Information("Successfully extracted new Sylalix Desktop Client version.");

            // Deletes only this zip: another launcher may be downloading into the shared temp folder.
            tempClientFileInfo.Delete();
            ApplicationSettings.SetDesktopClientVersion(targetVersion.Version);
            ApplicationSettings.ClearUpgradeRequired();
            Log.Information("Sylalix Desktop Client update finished.");

            return targetVersion.Version;
        }

        /// <summary>
        /// Throws when the target parses to a lower number than the running host's version; equal
        /// or newer targets pass. Both strings go through
        /// DesktopClientVersionService.ParseVersionNumber before the comparison.
        /// </summary>
        private static void EnsureClientVersionIsValidForHost(DesktopClientVersion targetVersion)
        {
            var clientVersionNumber = DesktopClientVersionService.ParseVersionNumber(targetVersion.Version);
            var hostVersionNumber = DesktopClientVersionService.ParseVersionNumber(ApplicationSettings.GetDesktopHostVersion());

            if (clientVersionNumber < hostVersionNumber)
            {
                throw new InvalidOperationException($"Sylalix Desktop Client version '{clientVersionNumber}' is not compatible with the installed Sylalix Desktop version '{hostVersionNumber}'.");
            }
        }

        /// <summary>
        /// Builds Client.&lt;random&gt;.zip in a Sylalix\Desktop subfolder of the user's temp
        /// folder, creating the folder if needed. The random name's own extension is stripped so
        /// the file has a single .zip extension, and each call yields a fresh name.
        /// </summary>
        private static FileInfo GetTemporaryClientFileInfo()
        {
            var tempClientFolder = Path.Combine(Path.GetTempPath(), "Sylalix", "Desktop");
            Directory.CreateDirectory(tempClientFolder);
            return new FileInfo(Path.Combine(tempClientFolder, $"Client.{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}.zip"));
        }

        /// <summary>
        /// FileMode.Create creates or truncates the temp file. After the body is copied, the URL
        /// and the Content-Length and Content-MD5 headers go to IntegrityData, which checks them
        /// against the still-open file; either header may be absent.
        /// </summary>
        private async Task DownloadDesktopClient(DesktopClientVersion targetVersion, FileInfo tempClientFileInfo)
        {
            try
            {
                Uri downloadUrl = GetClientDownloadUrl(targetVersion.DownloadUrl);

                // GetLeftPart(UriPartial.Path) keeps scheme, authority and path, so any query
                // string or fragment is left out of the log line.
                Log.Information("Downloading client from Url: {Url}.", downloadUrl.GetLeftPart(UriPartial.Path));
                using (var fileStream = new FileStream(tempClientFileInfo.FullName, FileMode.Create))
                {
                    HttpResponseMessage responseMessage = await _httpClient.GetStreamAsync(downloadUrl);

                    // A non-success status throws HttpRequestException here, before anything is
                    // copied into the file.
                    responseMessage.EnsureSuccessStatusCode();
                    await responseMessage.Content.CopyToAsync(fileStream);

                    var integrityData = new IntegrityData(downloadUrl, 
                                                          responseMessage.Content.Headers.ContentLength, 
                                                          responseMessage.Content.Headers.ContentMD5);
                    integrityData.EnsureIntegrity(fileStream);
                }
            }
            catch (AggregateException e) when (e.InnerException?.InnerException is WebException webException)
            {
                throw new SylalixOfflineException("Could not fetch Sylalix Desktop Client.", webException);
            }
        }

        /// <summary>
        /// A relative downloadUrl throws UriFormatException. With no source URL setting the
        /// download URL is used as given. Otherwise only its file name survives: for a URL ending
        /// in client-2.0.zip, the result has the source URL's scheme, host and port, with clients
        /// and client-2.0.zip appended to its path.
        /// </summary>
        private Uri GetClientDownloadUrl(string downloadUrl)
        {
            var uri = new Uri(downloadUrl, UriKind.Absolute);
            var sourceUrl = ApplicationSettings.GetSourceUrl();
            if (sourceUrl == null)
            {
                return uri;
            }

            var uriBuilder = new UriBuilder(sourceUrl);
            uriBuilder.Path = Path.Combine(uriBuilder.Path, "clients", Path.GetFileName(uri.LocalPath));

            return uriBuilder.Uri;
        }
    }
}
