using CredentialManagement;

namespace Sylalix.Desktop.Host
{
    /// <summary>
    /// Reads settings that are kept in the credential manager.
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Gets the credential stored for a target.
        /// </summary>
        /// <param name="target">The credential-manager target.</param>
        /// <returns>The stored credential, or null when none is stored.</returns>
        public static Credential GetStoredCredential(string target)
        {
            var credential = new Credential { Target = target };
            return credential.Load() ? credential : null;
        }
    }
}
