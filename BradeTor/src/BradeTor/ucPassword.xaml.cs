/*
 * Shows a password dialog inside a window. Init picks one of two layouts: set mode has a single
 * entry plus a confirmation, and change mode has old, new and confirmation entries. The OK handler
 * stores the accepted entry in Password or NewPassword and closes the window with DialogResult
 * true. In change mode the caller must put the current password into Password before showing the
 * dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace BradeTor
{
    /// <summary>
    /// Set Password dialog: set mode asks for the password twice; change mode asks for the old
    /// password (it must equal Password) and the new one twice.
    /// </summary>
    public partial class ucPassword : UserControl
    {
        public string Password { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
        /// <summary>
        /// Only the Cancel button sets this, so closing the window any other way leaves it false.
        /// </summary>
        public bool IsCancel { get; set; }
        bool hasPassword;

        public ucPassword()
        {
            InitializeComponent();
        }

        public void Init(bool hasPassword)
        {
            this.hasPassword = hasPassword;
            Visibility set = hasPassword ? Visibility.Collapsed : Visibility.Visible;
            Visibility change = hasPassword ? Visibility.Visible : Visibility.Collapsed;
            labPassWord.Visibility = pwdPassWord.Visibility = set;
            labOldPassWord.Visibility = pwdOldPassWord.Visibility = change;
            labNewPassWord.Visibility = pwdNewPassWord.Visibility = change;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // pwdNewPassWord1 is the confirmation box in both layouts, so whichever entry is
            // visible is compared with it.
            PasswordBox entry = hasPassword ? pwdNewPassWord : pwdPassWord;
            // An empty or mismatched entry returns without any message and leaves the dialog open.
            if (entry.Password.Length == 0 || entry.Password != pwdNewPassWord1.Password) return;
            if (hasPassword)
            {
                // A wrong old password also keeps the dialog open, and NewPassword is left
                // unchanged.
                if (pwdOldPassWord.Password != Password) return;
                NewPassword = entry.Password;
            }
            else
            {
                Password = entry.Password;
            }
            // Setting DialogResult closes the window and makes ShowDialog return true, so the
            // window must have been opened with ShowDialog.
            Window.GetWindow(this).DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancel = true;
            Window.GetWindow(this).Close();
        }
    }
}
