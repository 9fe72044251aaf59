using System.Collections.Generic;

namespace PrireRex.Shared;

/// <summary>
/// One command for the agent service; Data carries its arguments, all as strings.
/// </summary>
public sealed record IpcRequest(string Command, Dictionary<string, string>? Data = null);

/// <summary>
/// The agent's answer: Data on success, Error with the reason when Ok is false.
/// </summary>
public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public string? Error { get; set; }
}
