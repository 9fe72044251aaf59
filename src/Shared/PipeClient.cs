using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PrireRex.Shared;

/// <summary>
/// Talks to the agent service over its named pipe: one connection per request, one line of JSON
/// each way. SendAsync never throws; a missing or silent agent gives Ok=false with the reason in
/// Error.
/// </summary>
public sealed class PipeClient
{
    public const string PipeName = "PrireRex.Agent";

    /// <summary>
    /// Covers connect, send and reply together; MainWindow polls every 2 seconds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public async Task<IpcResponse> SendAsync(IpcRequest request)
    {
        using var cts = new CancellationTokenSource(Timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token);

            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), cts.Token);

            var line = await reader.ReadLineAsync(cts.Token);
            return (line == null ? null : JsonSerializer.Deserialize<IpcResponse>(line))
                ?? new IpcResponse { Ok = false, Error = "El servicio cerró la conexión sin responder." };
        }
        catch (OperationCanceledException)
        {
            return new IpcResponse { Ok = false, Error = "El servicio no respondió a tiempo." };
        }
        catch (Exception ex)
        {
            return new IpcResponse { Ok = false, Error = ex.Message };
        }
    }
}
