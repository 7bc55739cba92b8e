/*
 * Reads and writes the host's configuration in the Windows registry, under SOFTWARE\Sylalix and
 * its Desktop subkey in either the current-user or the local-machine hive, and derives folder
 * paths and the host's own version and install location. Two generic helpers build a full key path
 * from a hive name and convert the stored value, and a third deletes a value only if it is
 * present. Server mode, read from the machine-wide Options value, decides which hive holds the
 * installed client version, so reading the version, writing it and locating the client file all
 * depend on it. The URL, source URL and token getters throw on bad configuration, which
 * EnsureSettings uses as an upfront check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Microsoft.Win32;
using Sylalix.Desktop.Host.Util;

namespace Sylalix.Desktop.Host
{
    /// <summary>
    /// Provides access to Sylalix Desktop settings.
    /// </summary>
    public static class ApplicationSettings
    {
        /// <summary>
        /// Registry value names; the method that reads each one fixes its hive, for example Url and
        /// Token from the current user, and Options and SourceUrl from the local machine.
        /// </summary>
        private static readonly string UrlValueName = "Url";
        private static readonly string SourceUrlValueName = "SourceUrl";
        private static readonly string TokenValueName = "Token";
        private static readonly string UserIdValueName = "UserId";
        private static readonly string UpgradeRequiredValueName = "UpgradeRequired";
        private static readonly string ParametersValueName = "Parameters";
        private static readonly string OptionsValueName = "Options";
        /// <summary>
        /// A token looked for inside the Options value, not a registry value name of its own.
        /// </summary>
        private static readonly string ServerModeOption = "ServerMode";
        private static readonly string ClientVersionValueName = "ClientVersion";

        /// <summary>
        /// Relative key paths; every access prefixes them with a hive name such as
        /// HKEY_CURRENT_USER, so the same path serves both hives.
        /// </summary>
        private static readonly string RelativeSylalixRegistryKey = @"SOFTWARE\Sylalix";
        private static readonly string RelativeSylalixDesktopRegistryKey = $@"{RelativeSylalixRegistryKey}\Desktop";

        /// <summary>
        /// Gets the desktop host version.
        /// </summary>
        /// <returns> The desktop host version. </returns>
        public static string GetDesktopHostVersion()
        {
            // Reads the file version resource of the host assembly on disk, which can differ from
            // its assembly version.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Ensures settings.
        /// </summary>
        public static void EnsureSettings()
        {
            // Each getter is called only for its exception: a present but malformed SourceUrl, a
            // missing or relative Url, or a blank Token throws here, in that order, and the
            // returned values are discarded.
            GetSourceUrl();
            GetUrl();
            GetToken();
        }

        /// <summary>
        /// Gets the desktop host installation location.
        /// </summary>
        /// <returns>The desktop host installation location.</returns>
        public static string GetDesktopHostInstallationLocation()
        {
            // The host folder is classified as one of two known install roots or returned
            // unchanged; the result is sent to the server as desktopHostInstallationLocation when
            // the version endpoint is built.
            var desktopHostDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (desktopHostDir == null)
            {
                return null;
            }

            // Prefix match: a host running from the Desktop folder under the user's local
            // application data, or from any folder below it, reports the short label instead of
            // the path.
            if (desktopHostDir.StartsWith(GetSylalixDesktopLocalAppDataFolderPath()))
            {
                return "LocalAppData";
            }

            var programFilesX86Folder =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "Sylalix",
                    "Desktop");
            // Same prefix test against the 32-bit Program Files folder; from anywhere else the
            // full directory path is returned.
            if (desktopHostDir.StartsWith(programFilesX86Folder))
            {
                return "ProgramFilesX86";
            }

            return desktopHostDir;
        }

        /// <summary>
        /// Gets the sylalix desktop local app data folder path.
        /// </summary>
        /// <returns>The sylalix desktop local app data folder path.</returns>
        public static string GetSylalixDesktopLocalAppDataFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Sylalix",
                "Desktop");
        }

        /// <summary>
        /// Gets the sylalix desktop program data folder path.
        /// </summary>
        /// <returns>The sylalix desktop program data folder path.</returns>
        public static string GetSylalixDesktopProgramDataFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Sylalix",
                "Desktop");
        }

        /// <summary>
        /// Gets the desktop clients folder path.
        /// </summary>
        /// <returns>The clients folder path.</returns>
        public static string GetDesktopClientsFolderPath()
        {
            // Each installed client lives in a subfolder of this one named after its version
            // string, for example Client\1.4.2-abc, which is what the version service enumerates.
            return Path.Combine(GetSylalixDesktopProgramDataFolderPath(), "Client");
        }

        /// <summary>
        /// Gets the desktop client folder path.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <returns>The desktop client folder path.</returns>
        public static string GetDesktopClientFolderPath(string version)
        {
            // A null or empty version yields null, so callers can tell that no client version is
            // recorded.
            if (string.IsNullOrEmpty(version))
            {
                return null;
            }

            return Path.Combine(GetDesktopClientsFolderPath(), version);
        }

        /// <summary>
        /// Gets the sylalix client file info.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <returns>The client file info.</returns>
        public static FileInfo GetDesktopClientFileInfo(string version = null)
        {
            // Without an explicit version the one recorded in the registry is used, and that
            // lookup follows server mode to pick the hive.
            var desktopClientFolderPath = GetDesktopClientFolderPath(version ?? GetDesktopClientVersion());
            if (string.IsNullOrWhiteSpace(desktopClientFolderPath))
            {
                // Returns a FileInfo for the relative name "null" instead of a null reference, so
                // callers such as DesktopClientWrapper.Create can test Exists without a null
                // check.
                return new FileInfo("null");
            }

            return new FileInfo(Path.Combine(desktopClientFolderPath, "Sylalix.Desktop.Client.dll"));
        }

        /// <summary>
        /// Gets the local client version.
        /// </summary>
        /// <returns>The local client version.</returns>
        public static string GetDesktopClientVersion()
        {
            // Server mode stores the installed client version machine-wide, otherwise per user;
            // SetDesktopClientVersion uses the same switch, so reads and writes meet in one hive.
            return IsServerModeEnabled()
                ? GetLocalMachineRegistryValue<string>(RelativeSylalixDesktopRegistryKey, ClientVersionValueName)
                : GetCurrentUserRegistryValue<string>(RelativeSylalixDesktopRegistryKey, ClientVersionValueName);
        }

        /// <summary>
        /// Sets the local client version.
        /// </summary>
        /// <param name="clientVersion">The client version.</param>
        public static void SetDesktopClientVersion(string clientVersion)
        {
            var registryKey = IsServerModeEnabled() ? Registry.LocalMachine : Registry.CurrentUser;

            // Null or empty clears the value instead of writing an empty string, which is how the
            // uninstaller forgets the client; deleting does nothing when the key or the value is
            // absent.
            if (string.IsNullOrEmpty(clientVersion))
            {
                DeleteRegistryValue(registryKey, RelativeSylalixDesktopRegistryKey, ClientVersionValueName);
                return;
            }

            // Registry.SetValue takes a full path, hence the hive name prefix; it creates the
            // Desktop key when missing and stores a string value.
            Registry.SetValue($@"{registryKey.Name}\{RelativeSylalixDesktopRegistryKey}", ClientVersionValueName,
                clientVersion);
        }

        /// <summary>
        /// Gets the URL.
        /// </summary>
        /// <returns>The URL.</returns>
        /// <exception cref="System.Exception">Invalid configuration of Sylalix Desktop URL</exception>
        public static Uri GetUrl()
        {
            Uri url;
            // Only absolute URIs pass: a missing value (null) or a relative string fails TryCreate
            // and reaches the throw.
            var value = GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, UrlValueName);

            if (Uri.TryCreate(value, UriKind.Absolute, out url))
            {
                return url;
            }

            throw new Exception("Invalid configuration of Sylalix Desktop URL");
        }

        /// <summary>
        /// Gets the alternative source URL.
        /// </summary>
        /// <returns>The alternative source URL.</returns>
        public static Uri GetSourceUrl()
        {
            // SourceUrl is optional and machine-wide: absent gives null, while a value that is not
            // an absolute URI throws with that value in the message.
            var url = GetLocalMachineRegistryValue<string>(RelativeSylalixDesktopRegistryKey, SourceUrlValueName);
            if (url == null)
            {
                return null;
            }

            Uri sourceUrl;

            if (Uri.TryCreate(url, UriKind.Absolute, out sourceUrl))
            {
                return sourceUrl;
            }

            throw new Exception(string.Format("The value of {0} \"{1}\" is not a valid URL.", SourceUrlValueName, url));
        }

        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <returns>The token.</returns>
        /// <exception cref="System.Exception">Invalid configuration of Sylalix Desktop Token</exception>
        public static string GetToken()
        {
            // Null, empty or whitespace-only counts as unset and throws.
            var value = GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, TokenValueName);

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new Exception("Invalid configuration of Sylalix Desktop Token");
            }

            return value;
        }

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <returns>The parameters.</returns>
        public static string GetParameters()
        {
            // Defaults to an empty string when either the value or the whole key is missing, so
            // callers never get null.
            return GetCurrentUserRegistryValue(RelativeSylalixRegistryKey, ParametersValueName, string.Empty);
        }

        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <returns>The options.</returns>
        public static string GetOptions()
        {
            // The empty-string default keeps the Split in IsServerModeEnabled from ever seeing
            // null.
            return GetLocalMachineRegistryValue(RelativeSylalixRegistryKey, OptionsValueName, string.Empty);
        }

        /// <summary>
        /// Gets the user identifier.
        /// </summary>
        /// <returns>The user identifier.</returns>        
        public static string GetUserId()
        {
            return GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, UserIdValueName);
        }

        /// <summary>
        /// Determines whether [is upgrade required].
        /// </summary>
        /// <returns><c>true</c> if [is upgrade required]; otherwise, <c>false</c>.</returns>
        public static bool IsUpgradeRequired()
        {
            // Convert.ChangeType turns a DWORD into true when it is nonzero, and a string only
            // when it reads "True" or "False" in any case; any other string throws. A missing
            // value means false.
            return GetCurrentUserRegistryValue(RelativeSylalixDesktopRegistryKey, UpgradeRequiredValueName, false);
        }

        /// <summary>
        /// Clears the upgrade required flag.
        /// </summary>
        public static void ClearUpgradeRequired()
        {
            DeleteRegistryValue(Registry.CurrentUser, RelativeSylalixDesktopRegistryKey, UpgradeRequiredValueName);
        }

        /// <summary>
        /// Determines whether server mode is enabled.
        /// </summary>
        /// <returns><c>true</c> if server mode enabled; otherwise, <c>false</c>.</returns>
        public static bool IsServerModeEnabled()
        {
            // Splits on commas and spaces, drops empty pieces and looks for an exact,
            // case-sensitive match: "Foo, ServerMode" gives [Foo, ServerMode] and true, while
            // "servermode" or "ServerModeX" gives false.
            var options = GetOptions().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return options.Contains(ServerModeOption);
        }

        /// <summary>
        /// Calls to this method are compiled away unless the calling code defines DEBUG; when
        /// either Url or Token is blank it writes both to the current user's key, overwriting the
        /// one that was set.
        /// </summary>
        [Conditional("DEBUG")]
        public static void SetDefaultDeveloperSettings()
        {
            var url = GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, UrlValueName);
            var token = GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, TokenValueName);

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
            {
                var registryKey = $@"{Registry.CurrentUser.Name}\{RelativeSylalixRegistryKey}";
                Registry.SetValue(registryKey, UrlValueName, "https://localhost:44300/?subdomain=sylalix");
                Registry.SetValue(registryKey, TokenValueName, "DEVELOPER_TOKEN_PLACEHOLDER");
            }
        }

        /// <summary>
        /// Copies Url and Token from the machine hive to the user hive only as a pair: nothing
        /// happens if the user already has either value or the machine lacks either one.
        /// </summary>
        public static void CopyLocalMachineSettingsToUser()
        {
            var userUrl = GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, UrlValueName);
            var userToken = GetCurrentUserRegistryValue<string>(RelativeSylalixRegistryKey, TokenValueName);

            if (!string.IsNullOrWhiteSpace(userUrl) || !string.IsNullOrWhiteSpace(userToken))
            {
                return;
            }

            var machineUrl = GetLocalMachineRegistryValue<string>(RelativeSylalixRegistryKey, UrlValueName);
            var machineToken = GetLocalMachineRegistryValue<string>(RelativeSylalixRegistryKey, TokenValueName);

            if (string.IsNullOrWhiteSpace(machineUrl) || string.IsNullOrWhiteSpace(machineToken))
            {
                return;
            }

            var registryKey = $@"{Registry.CurrentUser.Name}\{RelativeSylalixRegistryKey}";
            Registry.SetValue(registryKey, UrlValueName, machineUrl);
            Registry.SetValue(registryKey, TokenValueName, machineToken);
        }

        public static string GetProxyCredentialManagerTarget()
        {
            // Only the host of the configured URL, without scheme, port, path or query, names the
            // stored credential; GetUrl throws if no valid URL is configured.
            return GetUrl().Host;
        }

        /// <summary>
        /// Registry.GetValue returns null when the key is missing and the supplied default when
        /// only the value is missing, so both cases yield defaultValue; a stored value goes through
        /// Convert.ChangeType, which throws if it cannot become T.
        /// </summary>
        private static T GetCurrentUserRegistryValue<T>(string relativeKeyName, string valueName, T defaultValue = default(T))
        {
            var fullKeyPath = $@"{Registry.CurrentUser.Name}\{relativeKeyName}";
            var value = Registry.GetValue(fullKeyPath, valueName, defaultValue);

            return value != null ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
        }

        private static T GetLocalMachineRegistryValue<T>(string relativeKeyName, string valueName, T defaultValue = default(T))
        {
            var fullKeyPath = $@"{Registry.LocalMachine.Name}\{relativeKeyName}";
            var value = Registry.GetValue(fullKeyPath, valueName, defaultValue);

            return value != null ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
        }

        private static void DeleteRegistryValue(RegistryKey rootRegistryKey, string key, string valueName)
        {
            // Opens the key for writing; a missing key means there is nothing to delete.
            using (var registryKey = rootRegistryKey.OpenSubKey(key, true))
            {
                if (registryKey == null)
                {
                    return;
                }

                // DeleteValue throws for a name that does not exist, so the name is checked first.
                if (registryKey.GetValueNames().Contains(valueName))
                {
                    registryKey.DeleteValue(valueName);
                }
            }
        }
    }
}
