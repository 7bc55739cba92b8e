/*
 * Gets proxy credentials for the target named in settings from the Windows credential store, or
 * asks the user for them in a credential dialog and optionally stores them. Retrieval and deletion
 * both go through the same store lookup, keyed only by that target.
 */
using System;
using CredentialManagement;

namespace Sylalix.Desktop.Host
{
    public static class ProxyCredentialsManager
    {
        public static Credential RetrieveAndSaveProxyCredentials()
        {
            if (TryGetStoredProxyCredentials(out var storedProxyCredentials))
            {
                return storedProxyCredentials;
            }

            return PromptForProxyCredentials();
        }

        public static void DeleteProxyCredentials()
        {
            if (TryGetStoredProxyCredentials(out var storedProxyCredentials))
            {
                storedProxyCredentials.Delete();
            }
        }

        /// <summary>
        /// Cancel throws InvalidOperationException. Otherwise the entered user name and secure
        /// password are returned, and they are saved for the local computer only when the save box,
        /// checked by default, stays ticked.
        /// </summary>
        private static Credential PromptForProxyCredentials()
        {
            var prompt = new VistaPrompt
            {
                GenericCredentials = true,
                ShowSaveCheckBox = true,
                SaveChecked = true,
                Title = $"Connecting to proxy server for {ApplicationSettings.GetProxyCredentialManagerTarget()}",
                Message = "Enter your credentials"
            };

            if (prompt.ShowDialog() == DialogResult.Cancel)
            {
                throw new InvalidOperationException("Proxy login was canceled.");
            }

            var credential = new Credential
            {
                Target = ApplicationSettings.GetProxyCredentialManagerTarget(),
                Username = prompt.Username,
                SecurePassword = prompt.SecurePassword,
                PersistanceType = PersistanceType.LocalComputer
            };

            if (prompt.SaveChecked)
            {
                credential.Save();
            }

            return credential;
        }

        /// <summary>
        /// The out credential is always assigned, carrying only the target; Load's result tells
        /// whether a stored entry was found.
        /// </summary>
        private static bool TryGetStoredProxyCredentials(out Credential storedProxyCredentials)
        {
            storedProxyCredentials = new Credential { Target = ApplicationSettings.GetProxyCredentialManagerTarget() };
            return storedProxyCredentials.Load();
        }
    }
}
