/*
 * Main window of the client. It polls a local agent through AgentApi every two seconds and shows
 * the returned ID, session password, version, plan, toggle states and connection or session status
 * through bound properties that raise PropertyChanged. Agent replies are read by reflection,
 * accepting ok/success/Item1 and data/Item2 members, so the code does not rely on one reply shape.
 * Loading starts the timer, runs a first refresh and may then show release notes from the
 * configured base URL, and unloading stops the timer. Joining takes either a full ID-password code
 * or a bare ID plus a password from JoinPassWindow, and refreshes are skipped while the join
 * request is pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrireRex.Client.Services;

namespace PrireRex.Client
{
    public partial class MainWindow : System.Windows.Window, INotifyPropertyChanged
    {
        /// <summary>
        /// One agent client shared by every refresh, toggle, password rotation and join call.
        /// </summary>
        private readonly AgentApi _agent = new AgentApi();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Loaded once in the constructor, then read for the release-notes switch, the Cds base URL
        /// and the portal URLs.
        /// </summary>
        private readonly AppConfig _cfg;

        /// <summary>
        /// Ticks are async void, so a slow agent call could let the next 2-second tick start a
        /// second refresh; this flag drops such overlapping calls.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Set only by BtnJoin_Click, for the length of the join request.
        /// </summary>
        private bool _joining;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The bound texts start with display defaults, "—" for the ID and password, until a
        /// successful refresh replaces them.
        /// </summary>
        private string _publicId = "—";
        public string PublicId
        {
            get => _publicId;
            set
            {
                _publicId = value;
                OnPropertyChanged();
            }
        }

        private string _sessionPass = "—";
        public string SessionPass
        {
            get => _sessionPass;
            set
            {
                _sessionPass = value;
                OnPropertyChanged();
            }
        }

        private string _statusText = "Conectando...";
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Keeps its last value when a refresh carries no version, and is the version sent to the
        /// release-notes lookup and recorded as seen.
        /// </summary>
        private string _version = "1.0.0";
        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                OnPropertyChanged();
            }
        }

        private string _planText = "Plan: GRATIS";
        public string PlanText
        {
            get => _planText;
            set
            {
                _planText = value;
                OnPropertyChanged();
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;

            // appsettings.json se copia a la carpeta donde corre el exe (BaseDirectory)
            var settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
            _cfg = AppConfig.LoadFrom(settingsPath);

            // The timer is started only in MainWindow_Loaded, so no refresh runs before the window
            // is shown.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += Timer_Tick;

            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;
        }

        /// <summary>
        /// The timer starts before the first refresh, and a tick that lands during that refresh is
        /// dropped by the _refreshing guard. Release notes wait for the first refresh so that
        /// Version may already hold the agent's value.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _timer.Start();

            await RefreshAsync();

            if (_cfg.Client.ShowReleaseNotesOnStart)
                await TryShowReleaseNotesAsync();
        }

        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
        }

        private async void Timer_Tick(object? sender, EventArgs e)
        {
            await RefreshAsync();
        }

        /// <summary>
        /// Each pass reads the status, updates the ID, password, version, plan and toggles, and
        /// then reports offline, or reports ready and asks for the session state. Every early
        /// return still passes through the finally block, so _refreshing is always cleared.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (_joining) return;
            if (_refreshing) return;
            _refreshing = true;

            try
            {
                object? statusObj;
                // Any exception from the status call counts as offline and leaves the shown values
                // as they were.
                try { statusObj = await _agent.GetStatusAsync(); }
                catch { StatusText = "Sin conexión al servicio. Reintentando..."; return; }

                // A null reply or an ok of false shows the retry text and keeps the previous ID,
                // password and plan.
                if (!TryExtractOkAndData(statusObj, out bool ok, out var data) || !ok)
                {
                    StatusText = "Sin conexión al servicio. Reintentando...";
                    return;
                }

                // A missing or blank ID or password falls back to "—", while a missing version
                // keeps the current one.
                PublicId = data.TryGetValue("publicId", out var pid) && !string.IsNullOrWhiteSpace(pid) ? pid : "—";
                SessionPass = data.TryGetValue("sessionPass", out var sp) && !string.IsNullOrWhiteSpace(sp) ? sp : "—";
                Version = data.TryGetValue("version", out var v) && !string.IsNullOrWhiteSpace(v) ? v : Version;

                // Plan codes are matched case-sensitively, and anything else, including a missing
                // plan, shows the free plan; for example, "active" in lower case gives "Plan:
                // GRATIS".
                var plan = data.TryGetValue("plan", out var pv) && !string.IsNullOrWhiteSpace(pv) ? pv : "FREE";
                PlanText = plan switch
                {
                    "ACTIVE" => "Plan: ACTIVO",
                    "REGISTERED" => "Plan: REGISTRADO",
                    "BLOCKED" => "Plan: BLOQUEADO",
                    _ => "Plan: GRATIS"
                };

                // Toggles
                if (data.TryGetValue("startWithWindows", out var swWin)) ChkStartWithWindows.IsChecked = (swWin == "1");
                // A toggle is set only when its key exists, and only "1" checks it. Setting
                // IsChecked from code does not raise the Click handlers that write back to the
                // agent.
                if (data.TryGetValue("easyAccess", out var easy)) ChkEasyAccess.IsChecked = (easy == "1");

                // Conectividad
                if (!data.TryGetValue("isOnline", out var isOnline) || isOnline != "1")
                {
                    // isOnline must be exactly "1"; any other value skips the session query and
                    // leaves the offline text.
                    StatusText = "Sin conexión al servicio";
                    return;
                }

                StatusText = "Listo para conectar (conexión segura)";

                // Sesión
                var openState = await TryGetOpenSessionStateAsync();
                // Only Open and Active replace the ready text, so None and Unknown leave it in
                // place.
                if (openState == OpenSessionState.Open)
                {
                    StatusText = "Sesión abierta (esperando técnico)";
                }
                else if (openState == OpenSessionState.Active)
                {
                    StatusText = "Sesión activa";
                }
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Unknown means the answer could not be obtained or read, while None means the agent
        /// reported that no session exists.
        /// </summary>
        private enum OpenSessionState { Unknown, None, Open, Active }

        private async Task<OpenSessionState> TryGetOpenSessionStateAsync()
        {
            try
            {
                object? openObj;
                try { openObj = await _agent.GetOpenSessionAsync(); }
                catch { return OpenSessionState.Unknown; }

                if (TryExtractOkAndData(openObj, out bool ok, out var data))
                {
                    if (ok)
                    {
                        // "state" is read first, then "status". When both are missing, the empty
                        // string matches none of the three names and the session_id check decides.
                        var state = data.TryGetValue("state", out var st) ? st
                                  : (data.TryGetValue("status", out var st2) ? st2 : string.Empty);

                        if (state.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                            return OpenSessionState.None;

                        if (state.Equals("OPEN", StringComparison.OrdinalIgnoreCase))
                            return OpenSessionState.Open;

                        if (state.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase))
                            return OpenSessionState.Active;

                        // fallback por compat
                        if (data.TryGetValue("session_id", out var sid) && !string.IsNullOrWhiteSpace(sid))
                        {
                            // With a non-blank session_id, a status of OPEN, ACTIVE or ENDED
                            // decides the result; any other or missing status still counts as
                            // Open.
                            if (data.TryGetValue("status", out var status))
                            {
                                if (status.Equals("OPEN", StringComparison.OrdinalIgnoreCase)) return OpenSessionState.Open;
                                if (status.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)) return OpenSessionState.Active;
                                if (status.Equals("ENDED", StringComparison.OrdinalIgnoreCase)) return OpenSessionState.None;
                            }
                            return OpenSessionState.Open;
                        }

                        return OpenSessionState.None;
                    }
                    else
                    {
                        // For a failed reply the message is looked up by reflection, with Item3
                        // first for tuple-shaped replies. A text containing "No hay sesión
                        // abierta" or "404" means no session, and anything else is Unknown.
                        var message = GetMemberString(openObj, "Item3")
                                      ?? GetMemberString(openObj, "message")
                                      ?? GetMemberString(openObj, "Message")
                                      ?? GetMemberString(openObj, "error")
                                      ?? GetMemberString(openObj, "Error")
                                      ?? string.Empty;

                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            if (message.Contains("No hay sesión abierta", StringComparison.OrdinalIgnoreCase)) return OpenSessionState.None;
                            if (message.Contains("404", StringComparison.OrdinalIgnoreCase)) return OpenSessionState.None;
                        }

                        return OpenSessionState.Unknown;
                    }
                }

                // Reached only when the reply is null, since TryExtractOkAndData returns false in
                // no other case.
                return OpenSessionState.Unknown;
            }
            catch
            {
                return OpenSessionState.Unknown;
            }
        }

        private static bool TryExtractOkAndData(object? reply, out bool ok, out Dictionary<string, string> data)
        {
            ok = false;
            data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Only a null reply returns false. Any other reply returns true, with ok false and
            // empty data when the expected members are missing.
            if (reply == null) return false;

            var t = reply.GetType();

            // Names are tried in order and the first non-null value wins. Item1 and Item2 cover
            // tuple replies, whose value-tuple items are public fields that GetMemberValue reaches
            // through its field lookup.
            object? okVal =
                GetMemberValue(t, reply, "ok")
                ?? GetMemberValue(t, reply, "Ok")
                ?? GetMemberValue(t, reply, "success")
                ?? GetMemberValue(t, reply, "Success")
                ?? GetMemberValue(t, reply, "Item1");

            ok = ToBool(okVal);

            var dataVal =
                GetMemberValue(t, reply, "data")
                ?? GetMemberValue(t, reply, "Data")
                ?? GetMemberValue(t, reply, "Item2");

            // A reply without a data member still counts as read: ok is kept and data stays empty.
            if (dataVal == null) return true;

            // Null values become empty strings, so callers can use IsNullOrWhiteSpace and Equals
            // on any value without null checks.
            if (dataVal is IDictionary<string, string> dd)
            {
                foreach (var kv in dd)
                    data[kv.Key] = kv.Value ?? string.Empty;
                return true;
            }

            // Keys and values of a non-generic dictionary are converted with ToString and blank
            // keys are skipped. Because the target compares keys ignoring case, a later key
            // overwrites an earlier one that differs only in case.
            if (dataVal is IDictionary d)
            {
                foreach (DictionaryEntry e in d)
                {
                    var k = e.Key?.ToString();
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    data[k] = e.Value?.ToString() ?? string.Empty;
                }
                return true;
            }

            // Any other data type is ignored and leaves data empty.
            return true;
        }

        private static string? GetMemberString(object obj, string name)
        {
            return GetMemberValue(obj.GetType(), obj, name)?.ToString();
        }

        /// <summary>
        /// Looks up a public property first, then a public field, matching the name exactly. A
        /// missing member and a member holding null both give null.
        /// </summary>
        private static object? GetMemberValue(Type t, object obj, string name)
        {
            var p = t.GetProperty(name);
            if (p != null) return p.GetValue(obj);

            var f = t.GetField(name);
            if (f != null) return f.GetValue(obj);

            return null;
        }

        /// <summary>
        /// Examples: true gives true, " 1 " trims to "1" and gives true, "True" parses to true, and
        /// "False", "yes", null and blank text all give false.
        /// </summary>
        private static bool ToBool(object? v)
        {
            if (v == null) return false;
            if (v is bool b) return b;

            var s = v.ToString()?.Trim();
            if (string.IsNullOrEmpty(s)) return false;

            if (string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(s, "0", StringComparison.OrdinalIgnoreCase)) return false;

            return bool.TryParse(s, out var bb) && bb;
        }

        private async Task TryShowReleaseNotesAsync()
        {
            var baseUrl = _cfg.Cds.BaseUrl;
            // Skipped when the base URL is blank or contains TU-DOMINIO, and any fetch error just
            // returns, so the window stays usable without release notes.
            if (string.IsNullOrWhiteSpace(baseUrl) || baseUrl.Contains("TU-DOMINIO", StringComparison.OrdinalIgnoreCase))
                return;

            var client = new ReleaseNotesClient(baseUrl);

            List<ReleaseNoteItem> notes;
            try
            {
                notes = await client.GetReleaseNotesAsync(_cfg.Cds.Product, _cfg.Cds.Lang, Version);
            }
            catch
            {
                return;
            }

            if (notes.Count == 0)
                return;

            var win = new ReleaseNotesWindow(notes, Version) { Owner = this };

            // The agent records the version as seen only when the dialog returns true; closing it
            // any other way leaves it unrecorded, so the notes can appear again.
            if (win.ShowDialog() == true)
                await _agent.SetLastSeenReleaseVersionAsync(Version);
        }

        // ---------------- UI Events ----------------

        private void BtnCopyId_Click(object sender, RoutedEventArgs e)
        {
            // Spaces are removed so that an ID shown with spaces pastes as a single run of digits.
            Clipboard.SetText((PublicId ?? string.Empty).Replace(" ", ""));
            StatusText = "ID copiado al portapapeles.";
        }

        private void BtnCopyPass_Click(object sender, RoutedEventArgs e)
        {
            // Copies the shown text as is, which is "—" before the first successful refresh.
            Clipboard.SetText(SessionPass ?? string.Empty);
            StatusText = "Clave copiada al portapapeles.";
        }

        private async void BtnRotatePass_Click(object sender, RoutedEventArgs e)
        {
            // A null or blank result counts as failure and keeps the previous password on screen.
            var newPass = await _agent.RotatePassAsync();
            if (!string.IsNullOrWhiteSpace(newPass))
            {
                SessionPass = newPass;
                StatusText = "Clave regenerada.";
            }
            else
            {
                StatusText = "No se pudo regenerar la clave.";
            }
        }

        private async void BtnJoin_Click(object sender, RoutedEventArgs e)
        {
            long peerPublicId;
            string sessionPass;

            // Un código completo (ID-CLAVE) ya trae la clave, así que no se pide con JoinPassWindow.
            if (TryParseJoinCode(TxtJoinCode.Text ?? string.Empty, out var codeId, out var codePass, out _, out _))
            {
                // long.Parse runs on digits that TryParseJoinCode has already checked with
                // long.TryParse.
                peerPublicId = long.Parse(codeId);
                sessionPass = codePass;
            }
            else
            {
                // Without a full code, the whole trimmed text must be a positive number; for
                // example, "abc" or "0" shows the notice.
                if (!long.TryParse((TxtJoinCode.Text ?? string.Empty).Trim(), out peerPublicId) || peerPublicId <= 0)
                {
                    MessageBox.Show("Indica un ID válido (solo números).", "PrireRex",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var win = new JoinPassWindow(peerPublicId) { Owner = this };
                if (win.ShowDialog() != true) return;

                sessionPass = (win.SessionPass ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(sessionPass))
                {
                    MessageBox.Show("Debes indicar una clave válida.", "PrireRex",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            StatusText = "Solicitando conexión...";
            // While set, the 2-second refresh leaves the join status text and the answer alone.
            _joining = true;

            try
            {
                var baseUrl = _cfg?.Cds?.BaseUrl;

                // The configured base URL is passed even when it is null. A successful reply only
                // sets the waiting text and returns, and finally still clears _joining.
                var (ok, data, errorMsg) = await _agent.JoinSessionAsync(peerPublicId, sessionPass, baseUrl);

                if (ok)
                {
                    StatusText = "Solicitud enviada. Esperando respuesta del equipo remoto...";
                    return;
                }

                // The error text comes from errorMsg first, then from data["message"], and
                // otherwise from a generic message.
                var msg = errorMsg;
                if (string.IsNullOrWhiteSpace(msg) &&
                    data != null &&
                    data.TryGetValue("message", out var m))
                    msg = m;

                MessageBox.Show(string.IsNullOrWhiteSpace(msg) ? "No se pudo unir a la sesión." : msg, "PrireRex",
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                StatusText = "No se pudo unir a la sesión.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error uniendo a sesión.\n" + ex.Message, "PrireRex",
                    MessageBoxButton.OK, MessageBoxImage.Error);

                StatusText = "Error uniendo a sesión.";
            }
            finally
            {
                // Cleared on every path so the timer resumes, and the next refresh may then
                // overwrite the join result text.
                _joining = false;
            }
        }

        /// <summary>
        /// Takes the first two digit runs of the input, so any separator works: "10000001-503773"
        /// and "10000001 503773" both give ID 10000001 and password 503773, and any further runs
        /// are ignored. When the first run has exactly 6 digits and the second has more, the two
        /// are swapped, so "503773-10000001" gives the same result. The ID must fit in a long and
        /// the password must be 4 to 12 digits long; normalized joins them with a dash.
        /// </summary>
        private static bool TryParseJoinCode(
            string input,
            out string hostPublicId,
            out string sessionPass,
            out string normalized,
            out string error)
        {
            hostPublicId = "";
            sessionPass = "";
            normalized = "";
            error = "";

            var matches = Regex.Matches((input ?? "").Trim(), @"\d+");
            if (matches.Count < 2)
            {
                error = "Código inválido. Formato esperado: HOST_PUBLIC_ID-SESSION_PASS\nEjemplo: 10000001-503773";
                return false;
            }

            var a = matches[0].Value;
            var b = matches[1].Value;

            // Si por tipeo viene al revés (pass-id), corregimos: id suele ser 8 dígitos
            if (a.Length == 6 && b.Length > 6)
            {
                var tmp = a; a = b; b = tmp;
            }

            hostPublicId = a;
            sessionPass = b;

            if (!long.TryParse(hostPublicId, out _))
            {
                error = "HOST_PUBLIC_ID inválido (debe ser numérico).";
                return false;
            }

            if (sessionPass.Length < 4 || sessionPass.Length > 12)
            {
                error = "SESSION_PASS inválido. Verifica el código de sesión.";
                return false;
            }

            normalized = hostPublicId + "-" + sessionPass;
            return true;
        }

        private async void ChkStartWithWindows_Click(object sender, RoutedEventArgs e)
        {
            // Sends the new checkbox state to the agent at once, and later refreshes reload
            // whatever the agent reports.
            await _agent.SetStartWithWindowsUiAsync(ChkStartWithWindows.IsChecked == true);
        }

        private async void ChkEasyAccess_Click(object sender, RoutedEventArgs e)
        {
            await _agent.SetEasyAccessAsync(ChkEasyAccess.IsChecked == true);
        }

        private void BtnCfg_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("CFG: aquí abrirás la ventana de configuración.", "PrireRex",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // The token and email are copied only when the dialog returns true.
            var win = new LoginWindow { Owner = this };
            if (win.ShowDialog() != true) return;

            // LoginWindow sets Token before closing with true; the email is the one typed there.
            LanterixSession.Token = win.Token;
            LanterixSession.Email = (win.TxtEmail.Text ?? string.Empty).Trim();
            StatusText = $"Sesión iniciada como {LanterixSession.Email}.";
        }

        private void LinkRegister_Click(object sender, RoutedEventArgs e)
        {
            // Null means neither a direct URL nor a usable base URL is configured, and in that
            // case no browser is opened.
            var url = GetPortalUrl("register");
            if (url == null)
            {
                MessageBox.Show("Configura Cds:BaseUrl (portal) en appsettings.json.",
                    "PrireRex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            OpenExternalUrl(url);
            StatusText = "Abriendo portal de registro...";
        }

        /// <summary>
        /// Direct URLs are read by reflection from the Client section, so config types without
        /// those properties still work: PortalLoginUrl or LoginUrl for "login", and
        /// PortalRegisterUrl or RegisterUrl for any other kind. Otherwise the Cds base URL loses
        /// its trailing slashes and gets /portal/login or /portal/register appended, so a base
        /// ending in "/" still yields a single slash.
        /// </summary>
        private string? GetPortalUrl(string kind)
        {
            var client = _cfg.Client;
            var clientType = client.GetType();

            static string? ReadProp(Type t, object obj, string name)
                => t.GetProperty(name)?.GetValue(obj)?.ToString();

            var direct =
                kind.Equals("login", StringComparison.OrdinalIgnoreCase)
                    ? ReadProp(clientType, client, "PortalLoginUrl") ?? ReadProp(clientType, client, "LoginUrl")
                    : ReadProp(clientType, client, "PortalRegisterUrl") ?? ReadProp(clientType, client, "RegisterUrl");

            if (!string.IsNullOrWhiteSpace(direct))
                return direct;

            var baseUrl = _cfg.Cds.BaseUrl?.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;

            if (baseUrl.Contains("TU-DOMINIO", StringComparison.OrdinalIgnoreCase))
                return null;

            baseUrl = baseUrl.TrimEnd('/');

            return kind.Equals("login", StringComparison.OrdinalIgnoreCase)
                ? $"{baseUrl}/portal/login"
                : $"{baseUrl}/portal/register";
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default browser on .NET Core and
        /// later, and a failure is shown in a message box instead of being thrown.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el navegador.\n" + ex.Message,
                    "PrireRex", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises the
        /// matching notification without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
