using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using PrireRex.Client.Services;
using Xunit;

namespace PrireRex.Client.Tests;

public sealed class ReleaseNotesTests
{
    [Fact]
    public async Task Notes_come_from_the_release_notes_stand_in()
    {
        await using var standIns = new HttpStandIns();

        var notes = await new ReleaseNotesClient(standIns.BaseUrl + "/").GetReleaseNotesAsync("PrireRex", "es", "1.0.0");

        Assert.NotEmpty(notes);
        Assert.All(notes, n => Assert.False(string.IsNullOrEmpty(n.Title) || string.IsNullOrEmpty(n.VersionMin)));
    }

    [Fact]
    public async Task Query_values_are_escaped_and_a_null_body_gives_an_empty_list()
    {
        var port = HttpStandIns.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();

        // The fetch is started before GetContextAsync so the listener has a request to accept; its
        // reply body is the JSON literal null.
        var fetch = new ReleaseNotesClient($"http://localhost:{port}/").GetReleaseNotesAsync("Prire Rex", "es&en", "1.2 beta");
        var context = await listener.GetContextAsync();
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync("null"u8.ToArray());
        context.Response.Close();

        Assert.Empty(await fetch);
        Assert.Equal("/api/cds/release-notes?product=Prire%20Rex&lang=es%26en&fromVersion=1.2%20beta", context.Request.RawUrl);
    }
}

public sealed class AppConfigTests
{
    [Fact]
    public void A_missing_file_gives_the_defaults()
    {
        // A fresh GUID name in the temp folder, so the file does not exist.
        var cfg = AppConfig.LoadFrom(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));

        Assert.Equal("", cfg.Cds.BaseUrl);
        Assert.Equal("PrireRex", cfg.Cds.Product);
        Assert.True(cfg.Client.ShowReleaseNotesOnStart);
    }

    [Fact]
    public void A_file_without_the_Client_section_keeps_its_defaults()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{\"cds\":{\"baseUrl\":\"http://localhost:5080\",\"lang\":\"en\"}}");

        var cfg = AppConfig.LoadFrom(path);
        File.Delete(path);

        Assert.Equal("http://localhost:5080", cfg.Cds.BaseUrl);
        Assert.Equal("en", cfg.Cds.Lang);
        Assert.True(cfg.Client.ShowReleaseNotesOnStart);
    }
}
