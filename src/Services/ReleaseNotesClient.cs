/*
 * Fetches release notes for a product, language and starting version from one endpoint under a
 * configured base URL and returns them as a list that is never null. Each instance creates its own
 * HttpClient with a six-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PrireRex.Client.Services;

public sealed class ReleaseNotesClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ReleaseNotesClient(string baseUrl)
    {
        // Trailing slashes are removed so the fixed path joins the base with exactly one slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };
    }

    public async Task<List<ReleaseNoteItem>> GetReleaseNotesAsync(string product, string lang, string fromVersion)
    {
        // Each query value is escaped, so spaces or ampersands in any value cannot break the query
        // string.
        var url =
            $"{_baseUrl}/api/cds/release-notes?product={System.Uri.EscapeDataString(product)}&lang={System.Uri.EscapeDataString(lang)}&fromVersion={System.Uri.EscapeDataString(fromVersion)}";

        var result =
            await _http.GetFromJsonAsync<List<ReleaseNoteItem>>(url, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }).ConfigureAwait(false);

        // A JSON null body becomes an empty list; HTTP error statuses and timeouts still surface
        // as exceptions.
        return result ?? new List<ReleaseNoteItem>();
    }
}

/// <summary>
/// When a key is missing, each field defaults to empty text, except Type, which defaults to
/// "feature".
/// </summary>
public sealed class ReleaseNoteItem
{
    public string Title { get; set; } = "";
    public string Type { get; set; } = "feature";
    public string Body { get; set; } = "";
    public string VersionMin { get; set; } = "";
    public string PublishFrom { get; set; } = "";
}
