// Starts the stand-ins the client talks to on this machine (see README.md) and runs until stopped
// with Ctrl+C. Options: --port N (the HTTP stand-ins' port, 5080 by default) and --version V (the
// agent's version, "1.0.0" by default).
using System;
using System.Threading;
using System.Threading.Tasks;
using PrireRex.Shared;
using PrireRex.Stubs;

var port = 5080;
var version = "1.0.0";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--version") version = args[i + 1];
}

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

var agent = new AgentStub(version);
Console.WriteLine($"Agente (sustituto) en la tubería {PipeClient.PipeName}: ID {agent.PublicId}, clave {agent.SessionPass}");
Console.WriteLine($"Inicio de sesión y notas de versión (sustitutos) en http://localhost:{port}/");

await Task.WhenAll(AgentStub.ServeAsync(agent.Handle, cts.Token), new HttpStubs().ServeAsync(port, cts.Token));
