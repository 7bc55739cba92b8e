/*
 * Entry point of the desktop host. It enables TLS protocols, sets up logging, copies machine
 * settings to the user, then takes one path chosen by command-line switches. Offline uninstall is
 * checked before uninstall, and both return before settings are ensured. /forceupdate installs the
 * target client and passes the arguments to it; otherwise StartClient runs the client, installing
 * or updating it first unless server mode is on. Exceptions from these paths end in Main's catch,
 * which logs them, shows a message box only when no arguments were given, and exits with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Serilog;

namespace Sylalix.Desktop.Host
{
    public static class Program
    {
        /// <summary>
        /// Static initializer, so the path is computed once before first use; InitializeLogger
        /// creates the folder and writes the daily log files into it.
        /// </summary>
        public static string LogDirectory { get; } = Path.Combine(ApplicationSettings.GetSylalixDesktopLocalAppDataFolderPath(), "Logs");

        private static readonly string UninstallCommand = "/uninstall";
        private static readonly string OfflineUninstallCommand = "/offlineuninstall";
        private static readonly string ForceUpdateCommand = "/forceupdate";
        private static readonly string AutostartCommand = "/autostart";


        [STAThread]
        public static async Task Main(string[] args)
        {
            // Runs first so that every later HTTP request, including the version lookup and the
            // download, can use TLS 1.1 or 1.2.
            ServicePointManagerConfiguration.Configure();
            InitializeLogger();

            var arguments = args.Any() ? " with the following arguments: " + string.Join(" ", args) : " with no arguments.";
            Log.Information("Starting Sylalix Desktop. Version " + ApplicationSettings.GetDesktopHostVersion() + arguments);

            var doUninstall = args.Any(a => a == UninstallCommand);
            var doLocalUninstall = args.Any(a => a == OfflineUninstallCommand);
            var doForceUpdate = args.Any(a => a == ForceUpdateCommand);

            // Any argument at all suppresses the error dialog; failures are then only written to
            // the log.
            var showErrorDialog = args.Length == 0;

            ApplicationSettings.CopyLocalMachineSettingsToUser();

            try
            {
                if (doLocalUninstall)
                {
                    await DesktopUninstaller.Uninstall(false);
                    return;
                }

                if (doUninstall)
                {
                    await DesktopUninstaller.Uninstall(true);
                    return;
                }

                ApplicationSettings.EnsureSettings();

                if (doForceUpdate)
                {
                    await ForceUpdate(args);
                    return;
                }

                // StartClient skips downloading in server mode, so a missing client file there
                // means installation was never completed with the force-update switch.
                if (ApplicationSettings.IsServerModeEnabled() && !ApplicationSettings.GetDesktopClientFileInfo(null).Exists)
                {
                    throw new Exception($"No Sylalix Desktop Client installed. Use '{ForceUpdateCommand}' in order to complete the installation.");
                }

                await StartClient(args);
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while running Sylalix Desktop.");

                if (showErrorDialog)
                {
                    MessageBox.Show(e.GetBaseException().Message, "Sylalix Desktop", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // The catch does not rethrow; exit code 1 is how the failure reaches whatever
                // launched the host.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// The rolling file sink replaces {Date} to write one file per day, and shared: true lets
        /// several host processes append to the same file.
        /// </summary>
        private static void InitializeLogger()
        {
            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }

            var loggerConfiguration = new LoggerConfiguration()
                .WriteTo.RollingFile(Path.Combine(LogDirectory, "{Date}.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [Host] [{Level}] {Message}{NewLine}{Exception}",
                    shared: true);

            Log.Logger = loggerConfiguration
                .CreateLogger();
        }

        /// <summary>
        /// Both precondition failures throw ArgumentException, which Main logs and turns into exit
        /// code 1. Unlike StartClient there is no offline fallback here, and the client is invoked
        /// through ForceUpdate instead of Start.
        /// </summary>
        private static async Task ForceUpdate(string[] args)
        {
            if (!ApplicationSettings.IsServerModeEnabled())
            {
                throw new ArgumentException("Force update is only supported in server mode.");
            }

            if (!IsAdministrator())
            {
                throw new ArgumentException("Force update is only supported when running as an Administrator.");
            }

            Log.Information("Running a force update.");

            var httpClient = HttpClientFactory.CreateHttpClient(true);
            var desktopClientVersionService = new DesktopClientVersionService(httpClient);
            var desktopInstaller = new DesktopInstaller(httpClient);

            var targetDesktopClientVersion = await desktopClientVersionService.GetTargetDesktopClientVersion();

            await desktopInstaller.EnsureClientIsUpToDate(targetDesktopClientVersion);

            using (var client = DesktopClientWrapper.Create(null))
            {
                client.ForceUpdate(args);
            }
        }
        
        /// <summary>
        /// Each pass builds a fresh HTTP client and services and rereads the recorded client
        /// version. Outside server mode it installs the target version; only
        /// SylalixOfflineException is tolerated, and only when the client file for the previously
        /// recorded version exists. If the upgrade-required setting is set when the client returns,
        /// the host updates and starts it again.
        /// </summary>
        private static async Task StartClient(string[] args)
        {
            do
            {
                var httpClient = HttpClientFactory.CreateHttpClient(true);
                var desktopClientVersionService = new DesktopClientVersionService(httpClient);
                var desktopInstaller = new DesktopInstaller(httpClient);
                // Read before the update attempt, so the offline fallback looks for the version
                // that was installed before this pass.
                var existingClientVersion = ApplicationSettings.GetDesktopClientVersion();

                if (ApplicationSettings.IsServerModeEnabled())
                {
                    Log.Information($"Starting Sylalix Desktop Client in server mode. Version: {existingClientVersion}");
                }
                else
                {
                    try
                    {
                        var targetVersion = await desktopClientVersionService.GetTargetDesktopClientVersion();
                        await desktopInstaller.EnsureClientIsUpToDate(targetVersion);
                    }
                    catch (SylalixOfflineException e)
                    {
                        if (!ApplicationSettings.GetDesktopClientFileInfo(existingClientVersion).Exists)
                        {
                            throw new Exception("Failed to download Sylalix Desktop Client. Ensure you are online and start Sylalix Desktop again.", e);
                        }

                        Log.Information($"Starting Sylalix Desktop Client in offline mode. Version: {existingClientVersion}");
                    }
                }

                // The wrapper is disposed after Start returns, before the upgrade flag is checked.
                using (var client = DesktopClientWrapper.Create(null))
                {
                    client.Start(args);
                }
            } while (ApplicationSettings.IsUpgradeRequired());
        }

        /// <summary>
        /// Tests the current Windows identity for the built-in Administrators role; under UAC a
        /// non-elevated process of an admin user gets false.
        /// </summary>
        private static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();

            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
