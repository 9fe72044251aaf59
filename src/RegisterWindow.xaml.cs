/*
 * Window that collects company, name, email and password, checks them locally, and then submits a
 * registration through the auth client. The checks run in a fixed order and stop at the first
 * failure, showing a single message in the error text block. Each window builds its own HttpClient
 * for the auth client and disposes it on Closed, so the auth client cannot be used after the
 * window closes.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PrireRex.Client.Services;

namespace PrireRex.Client
{
    public partial class RegisterWindow : Window
    {
        /// <summary>
        /// Owns its own HttpClient per window instance, disposed when the window closes.
        /// </summary>
        private readonly LanterixAuthClient _auth;
        /// <summary>
        /// Token source for the registration request in flight; it is replaced on each submission
        /// after any earlier one is cancelled.
        /// </summary>
        private CancellationTokenSource? _cts;

        public RegisterWindow()
        {
            InitializeComponent();
            var http = new System.Net.Http.HttpClient();
            _auth = new LanterixAuthClient(http);
            Closed += (_, _) => http.Dispose();
        }

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Hides the error from a previous attempt before validating again.
            TxtError.Visibility = Visibility.Collapsed;

            var company  = (TxtCompany.Text ?? string.Empty).Trim();
            var name     = (TxtName.Text ?? string.Empty).Trim();
            var email    = (TxtEmail.Text ?? string.Empty).Trim();
            // Passwords are not trimmed, so leading or trailing spaces count toward the length and
            // the match check.
            var password = TxtPassword.Password ?? string.Empty;
            var password2 = TxtPassword2.Password ?? string.Empty;

            if (string.IsNullOrWhiteSpace(company) ||
                string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(password))
            {
                ShowError("Completa compañía, nombre, correo y contraseña.");
                return;
            }

            // Length counts UTF-16 characters, e.g. "abc12" (5) is rejected and "abc123" (6)
            // passes.
            if (password.Length < 6)
            {
                ShowError("La contraseña debe tener al menos 6 caracteres.");
                return;
            }

            if (password != password2)
            {
                ShowError("Las contraseñas no coinciden.");
                return;
            }

            // Disabled to block a second submission while the request runs; the finally block
            // re-enables it on every path, including the early return on failure.
            BtnCreate.IsEnabled = false;

            // Cancels a previous request, if one is still pending, before a fresh token is created
            // for this one.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            try
            {
                var (ok, msg) = await _auth.RegisterAsync(company, name, email, password, _cts.Token);
                if (!ok)
                {
                    // The server or connection message is shown as returned when it is non-blank.
                    ShowError(string.IsNullOrWhiteSpace(msg) ? "No se pudo crear la cuenta." : msg);
                    return;
                }

                MessageBox.Show(
                    this,
                    "Cuenta creada correctamente. Ahora puedes iniciar sesión.",
                    "PrireRex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // The finally block still runs after Close, so the button is re-enabled on a
                // window that is already closed.
                Close();
            }
            finally
            {
                // por si se cayó antes
                BtnCreate.IsEnabled = true;
            }
        }

        private void LinkBackToLogin_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // cerrar y volver a login
            Close();
        }

        private void ShowError(string msg)
        {
            TxtError.Text = msg;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}
