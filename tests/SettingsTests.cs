/*
 * Runs the built launcher with missing, blank or altered registry settings and checks what it logs
 * and what it writes back. Each case uses a fresh Launcher, so the user and machine keys start
 * empty, and a failed start is expected to exit with code 1.
 */
using Xunit;
using static Sylalix.Desktop.Host.Tests.Launcher;

namespace Sylalix.Desktop.Host.Tests
{
    /// <summary>
    /// The settings that a start needs, checked by the built launcher.
    /// </summary>
    public class SettingsTests
    {
        [Theory]
        [InlineData(null, null, "Invalid configuration of Sylalix Desktop URL")]
        [InlineData("http://127.0.0.1:1/", " ", "Invalid configuration of Sylalix Desktop Token")]
        public void AMissingUrlOrABlankTokenEndsTheStart(string url, string token, string message)
        {
            using (var launcher = new Launcher())
            {
                // Url and Token are written only together, so the null row leaves both unset.
                if (url != null)
                {
                    launcher.Set(User, "Url", url);
                    launcher.Set(User, "Token", token);
                }

                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                Assert.Contains(message, launcher.Log);
            }
        }

        [Fact]
        public void AnInvalidSourceUrlEndsTheStart()
        {
            using (var launcher = new Launcher())
            {
                // No server is started, so the invalid SourceUrl alone must end the start and be
                // named in the log.
                launcher.Set(Machine + @"\Desktop", "SourceUrl", "not a url");

                Assert.Equal(1, launcher.Run("/autostart").ExitCode);
                Assert.Contains("The value of SourceUrl \"not a url\" is not a valid URL.", launcher.Log);
            }
        }

        [Fact]
        public void TheMachinesUrlAndTokenAreCopiedOnlyToAUserWhoHasNone()
        {
            using (var launcher = new Launcher())
            {
                launcher.StartServer();
                var url = $"http://127.0.0.1:{launcher.Port}/";
                // Only the machine key holds Url and Token, so the first start must copy them to
                // the user, whose Url is then checked.
                launcher.Set(Machine, "Url", url);
                launcher.Set(Machine, "Token", "secret");

                Assert.Contains("DesktopClient.Start(/autostart)", launcher.Run("/autostart").Output);
                Assert.Equal(url, launcher.Get(User, "Url"));

                // The machine Url is changed afterwards, and the user's copied Url must stay as it
                // was.
                launcher.Set(Machine, "Url", "http://127.0.0.1:1/");
                launcher.Run("/autostart");
                Assert.Equal(url, launcher.Get(User, "Url"));
            }
        }
    }
}
