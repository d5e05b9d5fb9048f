using System.Windows.Forms;

namespace Telrevex.UNC_Authenticator
{
    /// <summary>
    /// What the user typed in the login dialog.
    /// </summary>
    public class LoginInfo
    {
        public string UserName { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public bool SavePassword { get; set; }

        public bool UserCanceled { get; set; }
    }

    /// <summary>
    /// Asks the user for a user name and password (for a proxy or a share).
    /// </summary>
    public class LoginDialog : Form
    {
        private readonly TextBox userBox = new TextBox { Left = 120, Top = 40, Width = 200 };
        private readonly TextBox passwordBox = new TextBox { Left = 120, Top = 70, Width = 200, UseSystemPasswordChar = true };
        private readonly CheckBox saveBox = new CheckBox { Left = 120, Top = 100, Width = 200 };

        private LoginDialog(string title, string heading, string user, string password, string savePassword, string ok, string cancel)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(340, 170);
            saveBox.Text = savePassword;
            Button okButton = new Button { Text = ok, Left = 160, Top = 130, DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = cancel, Left = 245, Top = 130, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] {
                new Label { Text = heading, Left = 10, Top = 10, Width = 320 },
                new Label { Text = user, Left = 10, Top = 43, Width = 105 }, userBox,
                new Label { Text = password, Left = 10, Top = 73, Width = 105 }, passwordBox,
                saveBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Shows the dialog with the given texts and returns what the user entered
        /// </summary>
        public static LoginInfo GetLoginInfo(string title, string heading, string user, string password, string savePassword, string ok, string cancel)
        {
            using (LoginDialog dialog = new LoginDialog(title, heading, user, password, savePassword, ok, cancel))
            {
                LoginInfo info = new LoginInfo { UserCanceled = dialog.ShowDialog() != DialogResult.OK };
                if (!info.UserCanceled)
                {
                    info.UserName = dialog.userBox.Text;
                    info.Password = dialog.passwordBox.Text;
                    info.SavePassword = dialog.saveBox.Checked;
                }
                return info;
            }
        }
    }
}
