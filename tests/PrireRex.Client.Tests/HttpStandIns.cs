/*
 * Runs HttpStubs on a port picked by FreePort until disposal, which cancels serving and waits for
 * the listener loop to return.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrireRex.Stubs;

namespace PrireRex.Client.Tests;

/// <summary>
/// The HTTP stand-ins served on a free local port for one test.
/// </summary>
internal sealed class HttpStandIns : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _serving;

    public HttpStandIns()
    {
        var port = FreePort();
        BaseUrl = $"http://localhost:{port}";
        _serving = new HttpStubs().ServeAsync(port, _cts.Token);
    }

    public string BaseUrl { get; }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _serving;
    }

    public static int FreePort()
    {
        // Port 0 asks the system for an unused port, which is read back from the bound endpoint
        // and released so the caller can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
