/*
 * Lets the user test the database connection with the entered server, database, user and password.
 * IsConnected holds the last test result, and any field edit resets it to false. ButtonIsVisible
 * fires after each test and edit, so the host window can re-read IsConnected.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared.DBRepository;

namespace Setup
{
    /// <summary>
    /// The database page: Next waits for a successful connection test.
    /// </summary>
    public partial class Ct3Database : UserControl
    {
        /// <summary>
        /// Raised with empty arguments; the host reads IsConnected itself.
        /// </summary>
        public event EventHandler ButtonIsVisible;

        public bool IsConnected { get; private set; }

        public Ct3Database()
        {
            InitializeComponent();
        }

        private void btnTestDbCon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The connection is only opened and then disposed; nothing is queried.
                using (IDbConnection connection = new DBConnectionFactory(txtDbServer.Text, txtDbName.Text, txtUserName.Text, txtPwd.Password).CreateConnection())
                {
                    connection.Open();
                }
                IsConnected = true;
                lblDBError.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                lblDBError.Text = "Could not connect to the database: " + ex.Message;
                lblDBError.Visibility = Visibility.Visible;
            }
            // Raised on success and failure alike.
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void Field_Changed(object sender, RoutedEventArgs e)
        {
            // Any edit cancels an earlier successful test until the connection is tested again.
            IsConnected = false;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }
    }
}
