/*
 * Login dialog that checks an email and password through LanterixAuthClient and, on success,
 * exposes the returned token and closes with DialogResult true. Each window creates its own
 * HttpClient and disposes it when the window closes. A link opens RegisterWindow as a modal child.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using PrireRex.Client.Services;

namespace PrireRex.Client
{
    public partial class LoginWindow : System.Windows.Window
    {
        private readonly LanterixAuthClient _auth;

        public string? Token { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();

            // The 25-second timeout bounds the login call, and a timeout reaches the catch block
            // and is shown as an error message.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            _auth = new LanterixAuthClient(http);
            Closed += (_, _) => http.Dispose();
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            var email = (TxtEmail.Text ?? string.Empty).Trim();
            var pass  = TxtPass.Password ?? string.Empty;

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass))
            {
                LblMsg.Text = "Indica correo y clave.";
                return;
            }

            // The button stays disabled during the request so a second click cannot start another
            // login, and the finally block re-enables it on every path.
            BtnLogin.IsEnabled = false;
            LblMsg.Text = "Validando credenciales…";

            try
            {
                var (ok, message, token) = await _auth.LoginAsync(email, pass, CancellationToken.None);

                // A rejected login shows the service's message and keeps the dialog open.
                if (!ok)
                {
                    LblMsg.Text = message;
                    return;
                }

                // Token must be set before DialogResult, because MainWindow reads it as soon as
                // ShowDialog returns true.
                Token = token;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                LblMsg.Text = "Error: " + ex.Message;
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }

        // Link “Crear cuenta sin email” (lo dejamos abriendo RegisterWindow)
        private void LinkRegister_Click(object sender, RoutedEventArgs e)
        {
            var win = new RegisterWindow();
            win.Owner = this;
            win.ShowDialog();
        }
    }
}
