/*
 * Runs the built launcher end to end for each of its jobs: start, offline start, force update in
 * server mode, online and offline uninstall. These run against the local server program and a
 * client library that only prints its calls. Each test builds its own Launcher, so it starts with
 * no client folder. It then checks the exit code, the printed client call with the folder the
 * client ran from, the log, registry values and the server's request lines. Exit code 0 is
 * expected of a successful run and 1 of a failed one.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static Sylalix.Desktop.Host.Tests.Launcher;

namespace Sylalix.Desktop.Host.Tests
{
    /// <summary>
    /// Each job of the launcher, run as a user runs it, against the stand-in server and client.
    /// </summary>
    public class LauncherJobTests
    {
        /// <summary>
        /// The user's Desktop subkey, where the recorded ClientVersion is read.
        /// </summary>
        private const string Desktop = User + @"\Desktop";

        [Fact]
        public void StartDownloadsRecordsAndStartsTheOfferedVersionOnce()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                launcher.UseServer();

                var first = launcher.Run("/autostart", "/tray");
                Assert.Equal(0, first.ExitCode);
                // The client prints the folder it was loaded from, so this shows that it ran from
                // the subfolder named after the offered version.
                Assert.Contains($"DesktopClient.Start(/autostart /tray) from {ClientsFolder}/1.2.0", first.Output);
                Assert.Equal("1.2.0", launcher.Get(Desktop, "ClientVersion"));

                var second = launcher.Run("/autostart");
                Assert.Contains("DesktopClient.Start(/autostart)", second.Output);
                // Across both runs exactly one download request is expected: with 1.2.0 recorded
                // and on disk, the second start must not fetch it again.
                Assert.Single(Regex.Matches(launcher.Requests, "GET /download/"));
            }
        }

        [Fact]
        public void AnExtractionThatFailsPartwayLeavesNothingThatStopsTheNextStart()
        {
            using (var launcher = new Launcher())
            {
                const string Resources = "Sylalix.Desktop.Client.Resources.dll";
                // The resources entry appears twice in this zip, and the first run is asserted to
                // fail with exit code 1. The second zip below has each name once and must then
                // start normally for the same version.
                launcher.StartServer(client: launcher.Zip(Resources, Resources, "Sylalix.Desktop.Client.dll"));
                launcher.UseServer();
                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                // Stopping frees this server. The next StartServer picks a new port, which is why
                // UseServer is called again.
                launcher.StopServer();

                launcher.StartServer(client: launcher.Zip(Resources, "Sylalix.Desktop.Client.dll"));
                launcher.UseServer();
                var result = launcher.Run("/autostart");
                Assert.Equal(0, result.ExitCode);
                Assert.Contains($"DesktopClient.Start(/autostart) from {ClientsFolder}/1.2.0", result.Output);
            }
        }

        [Fact]
        public void OfflineStartRunsTheRecordedVersionOnlyWhenItIsOnDisk()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                launcher.UseServer();
                launcher.Run("/autostart");
                launcher.StopServer();

                // With the server stopped, the start can rely only on the version recorded by the
                // run above and its files on disk.
                var offline = launcher.Run("/autostart");
                Assert.Equal(0, offline.ExitCode);
                Assert.Contains($"DesktopClient.Start(/autostart) from {ClientsFolder}/1.2.0", offline.Output);

                Directory.Delete(ClientsFolder, true);
                // Once the files are gone, the record alone must not let the start succeed, and
                // the log must report a failed download.
                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                Assert.Contains("Failed to download Sylalix Desktop Client", launcher.Log);
            }
        }

        [Fact]
        public void ServerModeNeedsAForceUpdateAndThenStartsWithoutTheServer()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                launcher.UseServer();
                // ServerMode is set in the machine key, where the user's settings cannot change
                // it.
                launcher.Set(Machine, "Options", "ServerMode");

                // In server mode an ordinary start is expected to fail, and the log must point to
                // /forceupdate.
                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                Assert.Contains("Use '/forceupdate'", launcher.Log);

                var update = launcher.Run("/forceupdate");
                Assert.Equal(0, update.ExitCode);
                Assert.Contains($"DesktopClient.ForceUpdate(/forceupdate) from {ClientsFolder}/1.2.0", update.Output);

                launcher.StopServer();
                // After the force update, a start succeeds with no server running.
                Assert.Contains($"DesktopClient.Start(/autostart) from {ClientsFolder}/1.2.0", launcher.Run("/autostart").Output);
            }
        }

        [Fact]
        public void UninstallRunsTheClientsUninstallOnlineOrElseOffline()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                launcher.UseServer();
                launcher.Run("/autostart");

                Assert.Contains($"Uninstaller.Uninstall() from {ClientsFolder}/1.2.0", launcher.Run("/uninstall").Output);
                Assert.DoesNotContain("Running offline uninstall", launcher.Log);
                Assert.False(Directory.Exists(ClientsFolder));
                // Get prints an empty string for a missing value, so this checks that the recorded
                // version is gone.
                Assert.Equal(string.Empty, launcher.Get(Desktop, "ClientVersion"));

                launcher.Run("/autostart");
                // Reinstalling and then stopping the server makes the second uninstall take the
                // offline path, which the log marks.
                launcher.StopServer();
                Assert.Contains($"Uninstaller.Uninstall() from {ClientsFolder}/1.2.0", launcher.Run("/uninstall").Output);
                Assert.Contains("Running offline uninstall", launcher.Log);
                Assert.False(Directory.Exists(ClientsFolder));
            }
        }

        [Fact]
        public void OfflineUninstallRunsTheHighestVersionOnDisk()
        {
            using (var launcher = new Launcher())
            {
                // The two versions are compared as versions: 1.10.0 is higher than 1.2.0, although
                // as strings "1.10.0" sorts before "1.2.0".
                foreach (var version in new[] { "1.2.0", "1.10.0" })
                {
                    Directory.CreateDirectory(Path.Combine(ClientsFolder, version));
                    File.Copy(ClientDll, Path.Combine(ClientsFolder, version, "Sylalix.Desktop.Client.dll"));
                }

                var result = launcher.Run("/offlineuninstall");
                Assert.Equal(0, result.ExitCode);
                // Trim together with Equal checks that the output is this one line and nothing
                // else.
                Assert.Equal($"Uninstaller.Uninstall() from {ClientsFolder}/1.10.0", result.Output.Trim());
                Assert.False(Directory.Exists(ClientsFolder));
            }
        }

        [Fact]
        public void ATargetOlderThanTheHostIsRefusedBeforeItIsDownloaded()
        {
            using (var launcher = new Launcher())
            {
                // The server offers 0.9.0, and the launcher must refuse it without ever requesting
                // the download.
                launcher.StartServer("0.9.0");
                launcher.UseServer();

                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                Assert.Contains("is not compatible with the installed Sylalix Desktop version", launcher.Log);
                Assert.DoesNotContain("/download/", launcher.Requests);
            }
        }

        [Fact]
        public void TheMessageOfAnUpgradeRequiredAnswerReachesTheLog()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer(lowestHostVersion: "2.0");
                launcher.UseServer();

                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                Assert.Contains("Sylalix Desktop 1.0.0.0 is no longer supported", launcher.Log);
            }
        }

        [Fact]
        public void WithASourceUrlTheClientComesFromItsClientsFolder()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                launcher.UseServer();
                // With SourceUrl set in the machine key, the zip must come from the /clients/ path
                // rather than from the downloadUrl the server offered.
                launcher.Set(Machine + @"\Desktop", "SourceUrl", $"http://127.0.0.1:{launcher.Port}/");

                Assert.Equal(0, launcher.Run("/autostart").ExitCode);
                Assert.Contains("GET /clients/Sylalix.Desktop.Client.1.2.0.zip", launcher.Requests);
                Assert.DoesNotContain("/download/", launcher.Requests);
            }
        }

        [Fact]
        public void AWrongTokenEndsTheStart()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                // A token that differs makes the server answer 401, and the run must end before
                // any client start, with 401 in the log.
                launcher.UseServer("wrong");

                var result = launcher.Run("/autostart");
                Assert.Equal(1, result.ExitCode);
                Assert.DoesNotContain("DesktopClient.Start", result.Output);
                Assert.Contains("401", launcher.Log);
            }
        }
    }
}
