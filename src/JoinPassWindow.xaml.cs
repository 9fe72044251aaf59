/*
 * Modal dialog that asks for the remote host's session password for a given host ID, returns it
 * through SessionPass with DialogResult true, and returns false on Cancel.
 */
using System;
using System.Windows;

namespace PrireRex.Client
{
    public partial class JoinPassWindow : Window
    {
        public long HostPublicId { get; }
        public string? SessionPass { get; private set; }

        public JoinPassWindow(long hostPublicId)
        {
            InitializeComponent();
            HostPublicId = hostPublicId;
            // The window is its own DataContext so its XAML can bind to HostPublicId, and the
            // password box takes focus once the window has loaded.
            DataContext = this;
            Loaded += (_, __) => Pwd.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SessionPass = Pwd.Password?.Trim();

            // A blank or whitespace password shows a notice and keeps the dialog open, even though
            // SessionPass has already been assigned.
            if (string.IsNullOrWhiteSpace(SessionPass))
            {
                MessageBox.Show("Indica la clave del equipo remoto.", "PrireRex",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
