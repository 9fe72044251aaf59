// Stand-ins for the HTTP servers the client calls, served with HttpListener on
// http://localhost:PORT/ (5080 by default):
// - the sign-in service (LanterixAuthClient): plain accounts kept in memory, register and login;
// - the release-notes server (ReleaseNotesClient): notes read from release-notes.json beside the
//   program, filtered by the query of each request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PrireRex.Stubs;

public sealed class HttpStubs
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Password by email; emails compare without case.
    /// </summary>
    private readonly Dictionary<string, string> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StoredNote> _notes;

    private sealed record AuthRequest(string? Company, string? Name, string? Email, string? Password);

    private sealed record StoredNote(string Product, string Lang, string Title, string Type, string Body,
        string VersionMin, string PublishFrom);

    public HttpStubs()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "release-notes.json");
        _notes = JsonSerializer.Deserialize<List<StoredNote>>(File.ReadAllText(path), Json) ?? new();
    }

    /// <summary>
    /// Serves until ct is cancelled, each request answered on its own task.
    /// </summary>
    public async Task ServeAsync(int port, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        using var stop = ct.Register(listener.Stop);

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        (int status, object body) answer;
        try
        {
            answer = (request.HttpMethod, request.Url!.AbsolutePath) switch
            {
                ("POST", "/api/auth/register") => Register(await ReadAsync(request)),
                ("POST", "/api/auth/login") => Login(await ReadAsync(request)),
                ("GET", "/api/cds/release-notes") => (200, ReleaseNotes(request.QueryString["product"],
                    request.QueryString["lang"], request.QueryString["fromVersion"])),
                _ => (404, new { ok = false, message = "No encontrado." })
            };
        }
        catch (JsonException)
        {
            answer = (400, new { ok = false, message = "Petición inválida." });
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer.body, Json);
        context.Response.StatusCode = answer.status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static async Task<AuthRequest> ReadAsync(HttpListenerRequest request)
        => await JsonSerializer.DeserializeAsync<AuthRequest>(request.InputStream, Json)
           ?? throw new JsonException("Cuerpo vacío.");

    private (int, object) Register(AuthRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.Company) || string.IsNullOrWhiteSpace(r.Name) ||
            string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.Password))
            return (400, new { ok = false, message = "Faltan datos: compañía, nombre, correo y contraseña." });

        lock (_accounts)
        {
            if (!_accounts.TryAdd(r.Email, r.Password))
                return (409, new { ok = false, message = "Ese correo ya está registrado." });
        }
        return (200, new { ok = true, message = "Cuenta creada." });
    }

    private (int, object) Login(AuthRequest r)
    {
        bool known;
        lock (_accounts)
        {
            known = _accounts.TryGetValue(r.Email ?? "", out var password) && password == r.Password;
        }
        if (!known)
            return (401, new { ok = false, message = "Credenciales inválidas." });

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return (200, new { ok = true, message = "Sesión iniciada.", token });
    }

    /// <summary>
    /// Notes of that product and language from fromVersion on (compared as versions; none when it
    /// is not one), whose publishFrom date has come.
    /// </summary>
    private object ReleaseNotes(string? product, string? lang, string? fromVersion)
    {
        Version.TryParse(fromVersion, out var from);
        return _notes
            .Where(n => string.Equals(n.Product, product, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(n.Lang, lang, StringComparison.OrdinalIgnoreCase)
                        && (from == null || Version.Parse(n.VersionMin) >= from)
                        && DateTime.Parse(n.PublishFrom, CultureInfo.InvariantCulture) <= DateTime.Now)
            .Select(n => new { n.Title, n.Type, n.Body, n.VersionMin, n.PublishFrom })
            .ToList();
    }
}
