// Stand-in for the CredentialManagement package's VistaPrompt, which shows the Windows credential
// dialog. That dialog is not to be had here: this one is a plain Windows Forms dialog.
using System.Net;
using System.Security;
using System.Windows.Forms;

namespace CredentialManagement
{
    /// <summary>
    /// Asks the user for a user name and password.
    /// </summary>
    public class VistaPrompt
    {
        public bool GenericCredentials { get; set; }
        public bool ShowSaveCheckBox { get; set; }
        public bool SaveChecked { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Username { get; set; }
        public SecureString SecurePassword { get; set; }

        /// <summary>
        /// Shows the dialog and keeps what the user entered.
        /// </summary>
        /// <returns><see cref="DialogResult.OK"/> when the user confirmed; otherwise, <see cref="DialogResult.Cancel"/>.</returns>
        public DialogResult ShowDialog()
        {
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true };
            var username = new TextBox { Text = Username, Width = 260 };
            var password = new TextBox { UseSystemPasswordChar = true, Width = 260 };
            var save = new CheckBox { Text = "Remember my credentials", Checked = SaveChecked, Visible = ShowSaveCheckBox, AutoSize = true };
            var ok = new Button { Text = "OK", DialogResult = System.Windows.Forms.DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel };
            layout.Controls.AddRange(new Control[]
            {
                new Label { Text = Message, AutoSize = true }, new Label { Text = "User name", AutoSize = true }, username,
                new Label { Text = "Password", AutoSize = true }, password, save, ok, cancel
            });

            using (var form = new Form { Text = Title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, AcceptButton = ok, CancelButton = cancel, StartPosition = FormStartPosition.CenterScreen })
            {
                form.Controls.Add(layout);
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return DialogResult.Cancel;
                }
            }

            Username = username.Text;
            SecurePassword = new NetworkCredential(string.Empty, password.Text).SecurePassword;
            SaveChecked = save.Checked;
            return DialogResult.OK;
        }
    }
}
