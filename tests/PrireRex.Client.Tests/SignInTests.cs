using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PrireRex.Client.Services;
using Xunit;

namespace PrireRex.Client.Tests;

/// <summary>
/// LanterixAuthClient reads LANTERIX_API_BASE from the environment, so these tests share one class
/// and run one at a time.
/// </summary>
public sealed class SignInTests
{
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<string> Seen { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add(request.RequestUri!.ToString());
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    private static LanterixAuthClient Client(HttpMessageHandler handler, string apiBase = "http://localhost:5080")
    {
        Environment.SetEnvironmentVariable("LANTERIX_API_BASE", apiBase);
        return new LanterixAuthClient(new HttpClient(handler));
    }

    [Fact]
    public async Task Register_then_login_against_the_sign_in_stand_in_gives_a_token()
    {
        await using var standIns = new HttpStandIns();
        var auth = Client(new HttpClientHandler(), standIns.BaseUrl);

        var (registered, registerMessage) = await auth.RegisterAsync("ACME", "Ana", "ana@acme.test", "secreto1");
        var (ok, message, token) = await auth.LoginAsync("ana@acme.test", "secreto1");

        Assert.True(registered, registerMessage);
        Assert.True(ok, message);
        Assert.False(string.IsNullOrWhiteSpace(token));
    }

    /// <summary>
    /// One case each for a JSON body with a message, a plain-text body and an empty body, whose
    /// message falls back to the status code.
    /// </summary>
    [Theory]
    [InlineData(401, "{\"ok\":false,\"message\":\"Credenciales inválidas.\"}", "Credenciales inválidas.")]
    [InlineData(502, "Bad gateway", "Bad gateway")]
    [InlineData(503, "", "Error HTTP 503")]
    public async Task An_error_status_gives_the_best_message_it_has(int status, string body, string expected)
    {
        var (ok, message, token) = await Client(new Reply((HttpStatusCode)status, body)).LoginAsync("ana@acme.test", "x");

        Assert.False(ok);
        Assert.Equal(expected, message);
        Assert.Null(token);
    }

    [Fact]
    public async Task A_2xx_with_ok_false_fails_with_its_message()
    {
        var auth = Client(new Reply(HttpStatusCode.OK, "{\"ok\":false,\"message\":\"Cuenta bloqueada.\"}"));

        // A 2xx status is not enough: ok false in the body still gives failure, with the body's
        // message.
        Assert.Equal((false, "Cuenta bloqueada.", (string?)null), await auth.LoginAsync("ana@acme.test", "x"));
        Assert.Equal((false, "Cuenta bloqueada."), await auth.RegisterAsync("ACME", "Ana", "ana@acme.test", "x"));
    }

    [Fact]
    public async Task An_unreachable_server_gives_a_connection_error()
    {
        // FreePort returns a port that nothing listens on, so the request fails to connect.
        var auth = Client(new HttpClientHandler(), $"http://localhost:{HttpStandIns.FreePort()}");

        var (ok, message, _) = await auth.LoginAsync("ana@acme.test", "x");

        Assert.False(ok);
        Assert.StartsWith("Error de conexión: ", message);
    }

    [Fact]
    public async Task A_base_with_a_path_segment_keeps_it()
    {
        var reply = new Reply(HttpStatusCode.OK, "{\"ok\":true,\"token\":\"t\"}");
        // Both the /lanterix segment and the trailing slash must survive into the request URIs, as
        // the expected list below shows.
        var auth = Client(reply, "http://localhost:5080/lanterix/");

        await auth.LoginAsync("ana@acme.test", "x");
        await auth.RegisterAsync("ACME", "Ana", "ana@acme.test", "x");

        Assert.Equal(new[] { "http://localhost:5080/lanterix/api/auth/login", "http://localhost:5080/lanterix/api/auth/register" },
            reply.Seen);
    }
}
