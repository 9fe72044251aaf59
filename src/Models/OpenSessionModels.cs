/*
 * Plain data shapes for a JSON reply about an open session: an outer envelope with a success flag,
 * an optional message and an optional payload, plus an inner record of session fields. Every
 * property except Ok is nullable, so a missing key becomes null, while a missing "ok" becomes
 * false.
 */
using System.Text.Json.Serialization;

namespace PrireRex.Client.Models;

public sealed class OpenSessionResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("data")]
    public OpenSessionData? Data { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// host_public_id is read at both levels independently; nothing here reconciles the outer value
    /// with Data.HostPublicId.
    /// </summary>
    [JsonPropertyName("host_public_id")]
    public long? HostPublicId { get; set; }
}

public sealed class OpenSessionData
{
    [JsonPropertyName("cod_cia")]
    public string? CodCia { get; set; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("host_public_id")]
    public long? HostPublicId { get; set; }

    [JsonPropertyName("controller_device_id")]
    public string? ControllerDeviceId { get; set; }

    [JsonPropertyName("plan_code")]
    public string? PlanCode { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Kept as raw text; no date parsing happens at this layer.
    /// </summary>
    [JsonPropertyName("started_at")]
    public string? StartedAt { get; set; }

    /// <summary>
    /// The three counters are whole seconds and stay null when the server omits them.
    /// </summary>
    [JsonPropertyName("allowed_sec")]
    public int? AllowedSec { get; set; }

    [JsonPropertyName("elapsed_sec")]
    public int? ElapsedSec { get; set; }

    [JsonPropertyName("left_sec")]
    public int? LeftSec { get; set; }
}
