// Starts the stand-ins the client talks to on this machine (see README.md) and runs until stopped
// with Ctrl+C. Options: --version V (the agent's version, "1.0.0" by default).
using System;
using System.Threading;
using PrireRex.Shared;
using PrireRex.Stubs;

var version = "1.0.0";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--version") version = args[i + 1];
}

using var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

var agent = new AgentStub(version);
Console.WriteLine($"Agente (sustituto) en la tubería {PipeClient.PipeName}: ID {agent.PublicId}, clave {agent.SessionPass}");

await AgentStub.ServeAsync(agent.Handle, cts.Token);
