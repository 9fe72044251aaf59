/*
 * Client for login and registration that posts JSON bodies over HTTP and reduces each outcome to a
 * success flag plus a user-facing message. The base address and both endpoint paths come from
 * environment variables with built-in fallbacks and are fixed at construction, and BuildUri
 * resolves each path relative to that base. Both calls read the body as JSON first and fall back
 * to raw text for HTTP errors. Any exception, including cancellation, becomes a connection-error
 * message instead of being thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace PrireRex.Client.Services
{
    public sealed class LanterixAuthClient
    {
        /// <summary>
        /// Supplied by the caller and never disposed here; the caller keeps ownership.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Uri _baseUri;
        private readonly string _loginPath;
        private readonly string _registerPath;

        public LanterixAuthClient(HttpClient http)
        {
            _http = http;

            // 1) Base: LANTERIX_API_BASE
            var apiBase = (Environment.GetEnvironmentVariable("LANTERIX_API_BASE") ?? "https://api.prirerex.example").Trim().TrimEnd('/');
            if (!apiBase.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !apiBase.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                apiBase = "https://" + apiBase;
            }

            // The trailing slash keeps the base a directory, so BuildUri resolves paths below it
            // and a path segment in the base (e.g. "/lanterix") is kept.
            _baseUri = new Uri(apiBase + "/", UriKind.Absolute);

            // 2) Paths (por si quieres cambiarlos sin recompilar)
            _loginPath = NormalizePath(Environment.GetEnvironmentVariable("LANTERIX_LOGIN_PATH") ?? "/api/auth/login");
            _registerPath = NormalizePath(Environment.GetEnvironmentVariable("LANTERIX_REGISTER_PATH") ?? "/api/auth/register");
        }

        private static string NormalizePath(string path)
        {
            path = (path ?? string.Empty).Trim();
            // Empty or blank input maps to "/", i.e. the base itself.
            if (path.Length == 0) return "/";
            // A blank value maps to "/", which resolves to the base itself; e.g. "api/auth/login"
            // becomes "/api/auth/login", and BuildUri later strips the slash again.
            if (!path.StartsWith("/")) path = "/" + path;
            return path;
        }

        private Uri BuildUri(string path) => new Uri(_baseUri, path.TrimStart('/'));

        public async System.Threading.Tasks.Task<(bool ok, string message, string? token)> LoginAsync(
            string email,
            string password,
            System.Threading.CancellationToken ct = default)
        {
            var uri = BuildUri(_loginPath);

            try
            {
                // The anonymous object serializes to a JSON body with the keys email and password.
                using var res = await _http.PostAsJsonAsync(uri, new { email, password }, ct);

                AuthResponse? body = null;
                try
                {
                    // The body is parsed before the status is checked, so an error reply in JSON
                    // can still supply its message.
                    body = await res.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken: ct);
                }
                catch
                {
                    // Si no era JSON, al menos leemos el texto para dar un mensaje útil
                }

                if (!res.IsSuccessStatusCode)
                {
                    var raw = await SafeReadRawAsync(res, ct);
                    // The message is chosen in order: the JSON message, then the raw body, then
                    // the status code; e.g. an empty 503 reply yields "Error HTTP 503".
                    var msg = !string.IsNullOrWhiteSpace(body?.message) ? body.message
                        : !string.IsNullOrWhiteSpace(raw) ? raw
                        : $"Error HTTP {(int)res.StatusCode}";

                    return (false, msg, null);
                }

                // A 2xx reply whose body did not parse as JSON still counts as a failure.
                if (body == null)
                    return (false, "Respuesta inválida del servidor.", null);

                if (!body.ok)
                    return (false, body.message ?? "Credenciales inválidas.", null);

                // Only ok decides success, so the returned token can still be null on a successful
                // login.
                return (true, body.message ?? "OK", body.token);
            }
            catch (Exception ex)
            {
                // Transport errors, timeouts and cancellation all end up here alike.
                return (false, "Error de conexión: " + ex.Message, null);
            }
        }

        public async System.Threading.Tasks.Task<(bool ok, string message)> RegisterAsync(
            string company,
            string name,
            string email,
            string password,
            System.Threading.CancellationToken ct = default)
        {
            var uri = BuildUri(_registerPath);

            try
            {
                using var res = await _http.PostAsJsonAsync(uri, new { company, name, email, password }, ct);

                // Uses the same body-then-status handling as LoginAsync, with a response shape
                // that carries no token.
                BasicResponse? body = null;
                try
                {
                    body = await res.Content.ReadFromJsonAsync<BasicResponse>(cancellationToken: ct);
                }
                catch
                {
                }

                if (!res.IsSuccessStatusCode)
                {
                    var raw = await SafeReadRawAsync(res, ct);
                    var msg = !string.IsNullOrWhiteSpace(body?.message) ? body.message
                        : !string.IsNullOrWhiteSpace(raw) ? raw
                        : $"Error HTTP {(int)res.StatusCode}";

                    return (false, msg);
                }

                if (body == null)
                    return (false, "Respuesta inválida del servidor.");

                // Unlike login, a 2xx reply is passed back with the body's ok flag, and the
                // fallback message is chosen to match that flag.
                return (body.ok, body.message ?? (body.ok ? "Cuenta creada." : "No se pudo crear la cuenta."));
            }
            catch (Exception ex)
            {
                return (false, "Error de conexión: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the content cannot be read as text.
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> SafeReadRawAsync(HttpResponseMessage res, System.Threading.CancellationToken ct)
        {
            try
            {
                return await res.Content.ReadAsStringAsync(ct);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lowercase property names line up with the JSON keys ok and message; the class is not
        /// sealed so AuthResponse can add the token.
        /// </summary>
        private class BasicResponse
        {
            public bool ok { get; set; }
            public string? message { get; set; }
        }

        private sealed class AuthResponse : BasicResponse
        {
            public string? token { get; set; }
        }
    }
}
