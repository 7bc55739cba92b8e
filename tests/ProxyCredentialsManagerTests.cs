/*
 * Checks the proxy credential round trip inside the test process. A credential saved under the
 * host of the user's Url is expected back from RetrieveAndSaveProxyCredentials, and none is found
 * after DeleteProxyCredentials. Credential here comes from the stubs folder, which keeps each
 * target in a file under the application data folder.
 */
using System.Net;
using CredentialManagement;
using Microsoft.Win32;
using Sylalix.Desktop.Host;
using Xunit;

namespace Sylalix.Desktop.Host.Tests
{
    public class ProxyCredentialsManagerTests
    {
        private const string Host = "proxy-test.sylalix.invalid";

        /// <summary>
        /// Runs in this process's own registry, so it puts back the user's Url when it is done.
        /// </summary>
        [Fact]
        public void ReturnsTheStoredCredentialWithoutPromptAndFindsNoneAfterDelete()
        {
            var previousUrl = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Sylalix", "Url", null);
            // The test expects the credential target to be the host part of this Url.
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Sylalix", "Url", $"http://{Host}/");
            try
            {
                new Credential { Target = Host, Username = "alice", SecurePassword = new NetworkCredential("", "secret").SecurePassword }.Save();

                var credential = ProxyCredentialsManager.RetrieveAndSaveProxyCredentials();
                Assert.Equal("alice", credential.Username);
                Assert.Equal("secret", new NetworkCredential("", credential.SecurePassword).Password);

                ProxyCredentialsManager.DeleteProxyCredentials();
                Assert.False(new Credential { Target = Host }.Load());
            }
            finally
            {
                // When no Url existed before, the value is removed again. The false argument lets
                // DeleteValue pass quietly when the value is missing.
                if (previousUrl == null)
                {
                    Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Sylalix", true).DeleteValue("Url", false);
                }
                else
                {
                    Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Sylalix", "Url", previousUrl);
                }
            }
        }
    }
}
