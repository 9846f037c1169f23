/*
 * A dialog that collects a domain, a user name and a password and returns them through its public
 * fields. success becomes true only after OK passes. When the domain is empty or ".", the local
 * account is looked up. If it is absent, the account is created enabled, with the given password
 * and a password that never expires. For any other domain, nothing is checked or created.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Windows;

namespace fax_att_setup
{
    /// <summary>
    /// Asks for the Windows user that the fax services log on as. With no domain the local user
    /// is created when it does not exist yet.
    /// </summary>
    public partial class new_win_user : Window
    {
        public bool success;
        public string m_domain;
        public string m_userName;
        public string m_Password;

        public new_win_user()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            m_domain = domain.Text.Trim();
            m_userName = userName.Text.Trim();
            // The password is kept as typed, unlike the two trimmed fields.
            m_Password = password.Password;
            // The fields are already filled at this point; only success stays false while the
            // dialog remains open.
            if (m_userName == "")
            {
                MessageBox.Show("Please enter a user name", "Windows user", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                if (m_domain == "" || m_domain == ".")
                {
                    using (PrincipalContext machine = new PrincipalContext(ContextType.Machine))
                    {
                        if (UserPrincipal.FindByIdentity(machine, m_userName) == null)
                        {
                            using (UserPrincipal user = new UserPrincipal(machine, m_userName, m_Password, true) { PasswordNeverExpires = true })
                            {
                                user.Save();
                            }
                            myUtils.write_log(string.Format("Windows user {0} created\n", m_userName));
                        }
                    }
                }
                success = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open and success is unchanged, so the user can correct the
                // entry and press OK again.
                MessageBox.Show("Can not create the user : " + ex.Message, "Windows user", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
