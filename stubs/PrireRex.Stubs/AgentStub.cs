// Stand-in for the PrireRex agent service: serves the agent's named pipe from state kept in
// memory, so the client has an ID, a password, two settings and one host to join (itself).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrireRex.Shared;

namespace PrireRex.Stubs;

public sealed class AgentStub
{
    private readonly object _lock = new();
    private readonly string _version;
    private string _sessionPass = NewDigits(6);
    private string _startWithWindows = "0";
    private string _easyAccess = "0";
    private string _lastSeenReleaseVersion = "";
    private string? _openSessionId;

    public AgentStub(string version = "1.0.0")
    {
        _version = version;
    }

    public string PublicId { get; } = NewDigits(9);

    public string SessionPass
    {
        get { lock (_lock) return _sessionPass; }
    }

    public IpcResponse Handle(IpcRequest request)
    {
        var args = request.Data ?? new Dictionary<string, string>();
        lock (_lock)
        {
            switch (request.Command)
            {
                case "get_status":
                    // El plan es siempre FREE: nada en este sustituto lo vuelve de pago.
                    return Ok(new()
                    {
                        ["publicId"] = PublicId,
                        ["sessionPass"] = _sessionPass,
                        ["version"] = _version,
                        ["plan"] = "FREE",
                        ["startWithWindows"] = _startWithWindows,
                        ["easyAccess"] = _easyAccess,
                        ["isOnline"] = "1",
                        ["lastSeenReleaseVersion"] = _lastSeenReleaseVersion
                    });
                case "rotate_pass":
                    _sessionPass = NewDigits(6);
                    return Ok(new() { ["sessionPass"] = _sessionPass });
                case "set_start_with_windows_ui":
                    return SetFlag(args, ref _startWithWindows);
                case "set_easy_access":
                    return SetFlag(args, ref _easyAccess);
                case "set_last_seen_release_version":
                    _lastSeenReleaseVersion = args.GetValueOrDefault("version") ?? "";
                    return Ok(new());
                case "join_session":
                    return Join(args);
                case "get_open_session":
                    return Ok(_openSessionId == null
                        ? new() { ["state"] = "NONE" }
                        : new() { ["state"] = "OPEN", ["session_id"] = _openSessionId, ["host_public_id"] = PublicId });
                default:
                    return Fail("Comando desconocido: " + request.Command);
            }
        }
    }

    /// <summary>
    /// Only this machine is known: its own ID with its own password opens a session.
    /// </summary>
    private IpcResponse Join(Dictionary<string, string> args)
    {
        if (!long.TryParse(args.GetValueOrDefault("host_public_id"), out var hostId))
            return Fail("ID de equipo inválido.");
        if (hostId != long.Parse(PublicId))
            return Fail("Equipo remoto no encontrado.");
        if (args.GetValueOrDefault("session_pass") != _sessionPass)
            return Fail("Clave incorrecta.");

        _openSessionId = Guid.NewGuid().ToString("N");
        return Ok(new() { ["session_id"] = _openSessionId });
    }

    private static IpcResponse SetFlag(Dictionary<string, string> args, ref string flag)
    {
        var enabled = args.GetValueOrDefault("enabled");
        if (enabled != "1" && enabled != "0")
            return Fail("Valor inválido para enabled: se espera 1 o 0.");

        flag = enabled;
        return Ok(new());
    }

    private static IpcResponse Ok(Dictionary<string, string> data) => new() { Ok = true, Data = data };

    private static IpcResponse Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// Random digits with no leading zero, so the text and its number read the same.
    /// </summary>
    private static string NewDigits(int count)
        => RandomNumberGenerator.GetInt32((int)Math.Pow(10, count - 1), (int)Math.Pow(10, count)).ToString();

    /// <summary>
    /// Serves the agent's pipe until ct is cancelled, each connection answered on its own task:
    /// one JSON line in, one JSON line out, as PipeClient sends them. The next instance is made
    /// before a connection is answered, so the pipe never goes away between two clients.
    /// </summary>
    public static async Task ServeAsync(Func<IpcRequest, IpcResponse> handle, CancellationToken ct)
    {
        var server = NewServer();
        while (true)
        {
            try
            {
                await server.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            var connected = server;
            server = NewServer();
            _ = AnswerAsync(connected, handle);
        }
    }

    private static NamedPipeServerStream NewServer()
        => new(PipeClient.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task AnswerAsync(NamedPipeServerStream server, Func<IpcRequest, IpcResponse> handle)
    {
        await using (server)
        {
            try
            {
                using var reader = new StreamReader(server, leaveOpen: true);
                await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync();
                if (line == null) return;

                IpcResponse response;
                try
                {
                    response = handle(JsonSerializer.Deserialize<IpcRequest>(line) ?? new IpcRequest(""));
                }
                catch (JsonException ex)
                {
                    response = Fail("Petición inválida: " + ex.Message);
                }
                await writer.WriteLineAsync(JsonSerializer.Serialize(response));
            }
            catch (IOException)
            {
                // El cliente se fue antes de leer la respuesta.
            }
        }
    }
}
