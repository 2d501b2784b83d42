/*
 * Edits a SQL Server connection string in a dialog. The constructor parses the given string into a
 * SqlConnectionStringBuilder and copies its server, authentication choice, user and password into
 * the controls. OK validates the fields and writes them back into that same builder. Choosing SQL
 * login (index 1) enables the login fields; integrated security clears them.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelraVia;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for ConnectionStringWindow.xaml: edits the server, authentication, user
    /// and password of the SQL connection string. ShowDialog returns true on OK, and
    /// ConnectionString then holds the result.
    /// </summary>
    public partial class ConnectionStringWindow : Window
    {
        public SqlConnectionStringBuilder ConnectionString { get; private set; }

        public ConnectionStringWindow() : this(string.Empty)
        {
        }

        /// <summary>Opens filled with the given connection string; an unreadable one starts empty.</summary>
        public ConnectionStringWindow(string connectionString)
        {
            InitializeComponent();

            try
            {
                // SqlConnectionStringBuilder throws ArgumentException on an unknown keyword or a
                // bad value, and that case starts from an empty builder, so nothing of the old
                // string is kept.
                ConnectionString = new SqlConnectionStringBuilder(connectionString);
            }
            catch (System.ArgumentException)
            {
                ConnectionString = new SqlConnectionStringBuilder();
            }

            txtServer.Text = ConnectionString.DataSource;
            // Index 0 is integrated security and 1 is SQL login; a string with neither Integrated
            // Security nor a user ID opens on integrated security.
            cbAuthentication.SelectedIndex = ConnectionString.IntegratedSecurity || string.IsNullOrEmpty(ConnectionString.UserID) ? 0 : 1;
            txtUser.Text = ConnectionString.UserID;
            pwdPassword.Password = ConnectionString.Password;

            topBar.AttachWindow(this);
        }

        private void CbAuthentication_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            spLogin.IsEnabled = cbAuthentication.SelectedIndex == 1;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            bool sqlLogin = cbAuthentication.SelectedIndex == 1;
            var checks = new List<bool> { Helpers.ValidateText("Server", txtServer.Text) };
            if (sqlLogin)
                checks.Add(Helpers.ValidateText("User", txtUser.Text));
            if (!checks.All(x => x))
                return;

            ConnectionString.DataSource = txtServer.Text.Trim();
            ConnectionString.IntegratedSecurity = !sqlLogin;
            ConnectionString.UserID = sqlLogin ? txtUser.Text.Trim() : string.Empty;
            ConnectionString.Password = sqlLogin ? pwdPassword.Password : string.Empty;
            if (!sqlLogin)
            {
                // Remove takes both keys out of the builder, so the resulting string has no User
                // ID or Password beside Integrated Security.
                ConnectionString.Remove("User ID");
                ConnectionString.Remove("Password");
            }

            DialogResult = true;
        }
    }
}
