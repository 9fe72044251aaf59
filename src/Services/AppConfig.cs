/*
 * Application settings read from a JSON file with case-insensitive property names, split into
 * release-notes service settings and client behaviour flags.
 */
using System.IO;
using System.Text.Json;

namespace PrireRex.Client.Services;

public sealed class AppConfig
{
    public CdsConfig Cds { get; set; } = new CdsConfig();
    public ClientConfig Client { get; set; } = new ClientConfig();

    public static AppConfig LoadFrom(string path)
    {
        // A missing file or a literal null document yields all defaults; properties absent from
        // the file keep their initializer values.
        if (!System.IO.File.Exists(path)) return new AppConfig();

        var json = System.IO.File.ReadAllText(path);
        return JsonSerializer.Deserialize<AppConfig>(
            json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
        ) ?? new AppConfig();
    }
}

public sealed class CdsConfig
{
    public string BaseUrl { get; set; } = "";
    public string Product { get; set; } = "PrireRex";
    public string Lang { get; set; } = "es";
}

public sealed class ClientConfig
{
    public bool ShowReleaseNotesOnStart { get; set; } = true;
}
