/*
 * Thin wrapper that turns each agent operation into a named IpcRequest, sends it over one
 * PipeClient and maps the reply to simple values. Query calls return the reply's Ok flag and error
 * with a data dictionary that is never null, substituting an empty case-insensitive one when the
 * reply carries none. Setter calls send flags as "1" or "0" text and return only Ok. Joining has a
 * numeric path and a text path, and both send the same join_session payload.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PrireRex.Shared;

namespace PrireRex.Client.Services;

public sealed class AgentApi
{
    /// <summary>
    /// One pipe client per AgentApi instance, shared by every call made through it.
    /// </summary>
    private readonly PipeClient _pipe = new();

    public async Task<(bool ok, Dictionary<string, string> data, string? error)> GetStatusAsync()
    {
        var r = await _pipe.SendAsync(new IpcRequest("get_status"));
        // Siempre devolvemos una data "usable" para no romper tu estado/perfil
        var data = r.Data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return (r.Ok, data, r.Error);
    }

    // Forzar rotación
    public async Task<string?> RotatePassAsync()
    {
        var r = await _pipe.SendAsync(new IpcRequest("rotate_pass"));
        // A failed reply and a reply without a non-blank sessionPass both give null, so the caller
        // cannot tell the two apart.
        if (!r.Ok) return null;
        if (r.Data != null && r.Data.TryGetValue("sessionPass", out var p) && !string.IsNullOrWhiteSpace(p))
            return p;
        return null;
    }

    public async Task<bool> SetStartWithWindowsUiAsync(bool enabled)
    {
        // Payload values are strings, so the flag is encoded as "1" or "0".
        var r = await _pipe.SendAsync(new IpcRequest("set_start_with_windows_ui", new(StringComparer.OrdinalIgnoreCase)
        {
            ["enabled"] = enabled ? "1" : "0"
        }));
        return r.Ok;
    }

    // Activa/desactiva el acceso fácil en el host.
    public async Task<bool> SetEasyAccessAsync(bool enabled)
    {
        var r = await _pipe.SendAsync(new IpcRequest("set_easy_access", new(StringComparer.OrdinalIgnoreCase)
        {
            ["enabled"] = enabled ? "1" : "0"
        }));
        return r.Ok;
    }

    public async Task<bool> SetLastSeenReleaseVersionAsync(string? version)
    {
        var r = await _pipe.SendAsync(new IpcRequest("set_last_seen_release_version", new(StringComparer.OrdinalIgnoreCase)
        {
            ["version"] = version ?? ""
        }));
        return r.Ok;
    }

    public async Task<(bool ok, Dictionary<string, string> data, string? error)> GetOpenSessionAsync()
    {
        var r = await _pipe.SendAsync(new IpcRequest("get_open_session"));
        var data = r.Data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return (r.Ok, data, r.Error);
    }

    /// <summary>
    /// Conexión cliente por ID numérico y contraseña; opcionalmente base_url.
    /// </summary>
    public async Task<(bool ok, Dictionary<string, string> data, string? error)> JoinSessionAsync(
        long hostPublicId,
        string sessionPass,
        string? baseUrl = null)
    {
        // The id is sent as its decimal text, e.g. 123456 becomes "123456"; a null password
        // becomes "".
        var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["host_public_id"] = hostPublicId.ToString(),
            ["session_pass"] = sessionPass ?? ""
        };
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            payload["base_url"] = baseUrl.Trim().TrimEnd('/');
        }

        var r = await _pipe.SendAsync(new IpcRequest("join_session", payload));
        var data = r.Data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return (r.Ok, data, r.Error);
    }

    // Compatibilidad: por si algún sitio aún usa (string, pass)
    public Task<(bool ok, Dictionary<string, string> data, string? error)> JoinSessionAsync(string hostPublicId, string sessionPass)
    {
        // Text that parses as a long after trimming takes the numeric path, e.g. " 42 " becomes
        // 42; anything else, including null or empty, is forwarded as raw text, with null turned
        // into "".
        if (long.TryParse(hostPublicId?.Trim(), out var id))
        {
            return JoinSessionAsync(id, sessionPass);
        }

        return JoinSessionRawAsync(hostPublicId ?? "", sessionPass ?? "", null);
    }

    /// <summary>
    /// Builds the same payload as the numeric overload, but the id is passed through exactly as
    /// given, without parsing or trimming.
    /// </summary>
    private async Task<(bool ok, Dictionary<string, string> data, string? error)> JoinSessionRawAsync(
        string hostPublicId,
        string sessionPass,
        string? baseUrl)
    {
        var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["host_public_id"] = hostPublicId,
            ["session_pass"] = sessionPass
        };
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            payload["base_url"] = baseUrl.Trim().TrimEnd('/');
        }

        var r = await _pipe.SendAsync(new IpcRequest("join_session", payload));
        var data = r.Data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return (r.Ok, data, r.Error);
    }
}
