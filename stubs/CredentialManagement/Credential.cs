// Stand-in for the CredentialManagement package's Credential, which wraps the Windows Credential
// Manager. Neither is to be had here: this one keeps each target's user name and password in a file
// of its own in the user's profile, so that a later process finds them.
using System;
using System.IO;
using System.Net;
using System.Security;

namespace CredentialManagement
{
    /// <summary>
    /// A generic credential stored under a target name.
    /// </summary>
    public class Credential
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public SecureString SecurePassword { get; set; }
        public PersistanceType PersistanceType { get; set; }

        private string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CredentialManagement",
                    Uri.EscapeDataString(Target));
            }
        }

        /// <summary>
        /// Loads the user name and password stored for the target.
        /// </summary>
        /// <returns><c>true</c> if a credential is stored for the target; otherwise, <c>false</c>.</returns>
        public bool Load()
        {
            if (!File.Exists(FilePath))
            {
                return false;
            }

            var lines = File.ReadAllLines(FilePath);
            Username = lines[0];
            SecurePassword = new NetworkCredential(string.Empty, lines[1]).SecurePassword;
            return true;
        }

        /// <summary>
        /// Stores the user name and password for the target.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var password = new NetworkCredential(string.Empty, SecurePassword).Password;
            File.WriteAllLines(FilePath, new[] { Username, password });
        }

        /// <summary>
        /// Removes the credential stored for the target.
        /// </summary>
        public void Delete()
        {
            File.Delete(FilePath);
        }
    }
}
