/*
 * Removes the Sylalix Desktop Client by running the client's own Uninstaller, then deletes the
 * clients folder and clears the recorded client version. If asked, Uninstall first tries an online
 * path: fetch the server's active version, bring the local client up to date through
 * DesktopInstaller, and then uninstall with that version. If this is skipped or fails, the newest
 * locally installed client is used instead. The online steps, the client uninstall and the cleanup
 * each catch and log their own failures.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Sylalix.Desktop.Host
{
    public class DesktopUninstaller
    {
        private readonly DesktopInstaller _desktopInstaller;
        private readonly DesktopClientVersionService _desktopClientVersionService;

        private DesktopUninstaller(DesktopInstaller desktopInstaller, DesktopClientVersionService desktopClientVersionService)
        {
            _desktopInstaller = desktopInstaller;
            _desktopClientVersionService = desktopClientVersionService;
        }

        public static async Task Uninstall(bool tryOnline)
        {
            // A client without proxy-credential retry; the same instance serves both the installer
            // and the version service.
            IHttpClient httpClient = HttpClientFactory.CreateHttpClient(false);
            var desktopInstaller = new DesktopInstaller(httpClient);
            var desktopClientVersionService = new DesktopClientVersionService(httpClient);

            var desktopUninstaller = new DesktopUninstaller(desktopInstaller, desktopClientVersionService);

            var hasUninstalled = false;

            if (tryOnline)
            {
                hasUninstalled = await desktopUninstaller.TryOnlineUninstall();
            }

            // The offline path runs when online was not requested or returned false; the cleanup
            // below runs in both cases.
            if (!hasUninstalled)
            {
                desktopUninstaller.OfflineUninstall();
            }

            desktopUninstaller.DeleteDesktopClientsDirectory();
        }

        private async Task<bool> TryOnlineUninstall()
        {
            var activeDesktopClientVersion = await GetActiveClientVersionForUninstall();
            var success = activeDesktopClientVersion != null;

            if (success)
            {
                // Updating first means the uninstall runs the client version the server currently
                // marks as active.
                success = await TryUpdateDesktopClient(activeDesktopClientVersion);
            }

            if (success)
            {
                // Uses the server's version string, not the value EnsureClientIsUpToDate returned;
                // once this point is reached, true comes back even if the client's uninstall
                // threw, since ExecuteClientUninstall only logs that.
                ExecuteClientUninstall(activeDesktopClientVersion.Version);
                return true;
            }

            Serilog.Log.Information("Online uninstall was not successful.");

            return false;
        }

        private void OfflineUninstall()
        {
            Serilog.Log.Information("Running offline uninstall, searching for client on local machine.");
            var version = _desktopClientVersionService.GetLatestLocalDesktopClientVersion();
            if (version != null)
            {
                ExecuteClientUninstall(version);
                return;
            }
            Serilog.Log.Information("No Sylalix Desktop Client versions found on the local machine, unable to execute client uninstall.");
        }

        private void DeleteDesktopClientsDirectory()
        {
            try
            {
                var clientsDirectory = new DirectoryInfo(ApplicationSettings.GetDesktopClientsFolderPath());
                if (clientsDirectory.Exists)
                {
                    foreach (DirectoryInfo directoryInfo in clientsDirectory.GetDirectories())
                    {
                        try
                        {
                            // Each version folder is deleted recursively in its own try, so one
                            // folder that cannot be removed does not stop the others.
                            directoryInfo.Delete(true);
                        }
                        catch (Exception exception)
                        {
                            Serilog.Log.Error(exception, $"Failed to remove {directoryInfo.FullName}.");
                        }
                    }
                    // Non-recursive: this throws if anything is left, such as a folder whose
                    // delete failed, and the outer catch logs it.
                    clientsDirectory.Delete();
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Failed to remove the Sylalix Desktop Client folder.");
            }

            try
            {
                // Runs in a separate try, so the recorded version is cleared even when removing
                // the folders failed; null deletes the registry value.
                ApplicationSettings.SetDesktopClientVersion(null);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Failed to clear the Sylalix Desktop Client version.");
            }
        }

        private async Task<bool> TryUpdateDesktopClient(DesktopClientVersion activeDesktopClientVersion)
        {
            string desktopClientVersion = null;
            try
            {
                desktopClientVersion = await _desktopInstaller.EnsureClientIsUpToDate(activeDesktopClientVersion);
            }
            catch (Exception generalException)
            {
                Serilog.Log.Warning(generalException, "Failed to update Sylalix Desktop Client before uninstalling.");
            }
            // Only a non-null version from the installer counts as success; an exception counts as
            // failure.
            return (desktopClientVersion != null);
        }

        private void ExecuteClientUninstall(string desktopClientVersion)
        {
            try
            {
                // Execute uninstall on target Sylalix Desktop Client version
                using (var desktopClientWrapper = DesktopClientWrapper.Create(desktopClientVersion))
                {
                    desktopClientWrapper.Uninstall();
                }
            }
            catch (Exception generalException)
            {
                // Log and continue with removal of settings whether or not client succeeds in uninstalling.
                Serilog.Log.Error(generalException, "Error running Sylalix Desktop Client uninstall.");
            }

            // Logged whether or not the client uninstall succeeded.
            Serilog.Log.Information("Sylalix Desktop uninstall complete.");
        }

        private async Task<DesktopClientVersion> GetActiveClientVersionForUninstall()
        {
            DesktopClientVersion result = null;

            try
            {
                result = await _desktopClientVersionService.GetTargetDesktopClientVersion();
            }
            catch (Exception generalException)
            {
                // GetBaseException returns the innermost exception, so the log shows the
                // underlying cause rather than the wrapping SylalixOfflineException.
                Serilog.Log.Information("Uninstaller was not able to get Sylalix Desktop Client version: {Message}.", generalException.GetBaseException().Message);
            }

            return result;
        }
    }
}
