/*
 * Drives AgentApi end to end against an AgentStub serving the real pipe in the same process. Each
 * test that needs an agent builds the nested Agent helper, which starts serving at construction,
 * records every request before handing it to the stub, and on disposal cancels and waits for
 * serving to end. Results are checked by reading state back through AgentApi or through the
 * recorded requests; the last test builds no Agent, to exercise the failure path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrireRex.Client.Services;
using PrireRex.Shared;
using PrireRex.Stubs;
using Xunit;

namespace PrireRex.Client.Tests;

/// <summary>
/// AgentApi through the real PipeClient and the agent stand-in serving the pipe. The pipe name is
/// fixed, so these tests share one class and run one at a time.
/// </summary>
public sealed class AgentApiTests
{
    private sealed class Agent : IAsyncDisposable
    {
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _serving;

        public AgentStub Stub { get; } = new();
        public List<IpcRequest> Seen { get; } = new();

        public Agent()
        {
            // ServeAsync answers each connection on its own task, so Seen is locked where it is
            // written, and it may be read from the test thread.
            _serving = AgentStub.ServeAsync(r => { lock (Seen) Seen.Add(r); return Stub.Handle(r); }, _cts.Token);
        }

        public async ValueTask DisposeAsync()
        {
            _cts.Cancel();
            // ServeAsync returns once the pending wait is cancelled and its idle server instance
            // is disposed; connections it has already handed off are not awaited here.
            await _serving;
        }
    }

    [Fact]
    public async Task Status_comes_back_with_the_agents_data()
    {
        await using var agent = new Agent();

        var (ok, data, _) = await new AgentApi().GetStatusAsync();

        Assert.True(ok);
        Assert.Equal(agent.Stub.PublicId, data["publicId"]);
        Assert.Equal(agent.Stub.SessionPass, data["sessionPass"]);
        Assert.Equal("1", data["isOnline"]);
    }

    [Fact]
    public async Task Rotate_gives_a_new_password_that_status_shows()
    {
        await using var agent = new Agent();
        var api = new AgentApi();
        var before = agent.Stub.SessionPass;

        var pass = await api.RotatePassAsync();

        Assert.NotNull(pass);
        Assert.NotEqual(before, pass);
        Assert.Equal(pass, (await api.GetStatusAsync()).data["sessionPass"]);
    }

    [Fact]
    public async Task Settings_that_are_set_are_read_back()
    {
        await using var agent = new Agent();
        var api = new AgentApi();

        Assert.True(await api.SetEasyAccessAsync(true));
        Assert.True(await api.SetStartWithWindowsUiAsync(true));
        Assert.True(await api.SetLastSeenReleaseVersionAsync("1.2.0"));
        var data = (await api.GetStatusAsync()).data;
        Assert.Equal("1", data["easyAccess"]);
        Assert.Equal("1", data["startWithWindows"]);
        Assert.Equal("1.2.0", data["lastSeenReleaseVersion"]);

        Assert.True(await api.SetEasyAccessAsync(false));
        // The stub stores "" whether the version key is missing or null, so this read-back holds
        // either way.
        Assert.True(await api.SetLastSeenReleaseVersionAsync(null));
        data = (await api.GetStatusAsync()).data;
        Assert.Equal("0", data["easyAccess"]);
        Assert.Equal("", data["lastSeenReleaseVersion"]);
    }

    [Fact]
    public async Task Join_sends_the_id_as_decimal_text_and_opens_a_session()
    {
        await using var agent = new Agent();
        var api = new AgentApi();
        // PublicId is nine digits with no leading zero, so parsing it and printing it back gives
        // the same text, which the check on host_public_id relies on.
        var id = long.Parse(agent.Stub.PublicId);

        Assert.Equal("NONE", (await api.GetOpenSessionAsync()).data["state"]);
        // The stub ignores base_url; the padded URL with a trailing slash is there to check,
        // through Seen, that it is sent trimmed and without the slash.
        var (ok, _, error) = await api.JoinSessionAsync(id, agent.Stub.SessionPass, " http://localhost:5080/ ");

        Assert.True(ok, error);
        var sent = agent.Seen.Single(r => r.Command == "join_session").Data!;
        Assert.Equal(agent.Stub.PublicId, sent["host_public_id"]);
        Assert.Equal("http://localhost:5080", sent["base_url"]);
        var open = (await api.GetOpenSessionAsync()).data;
        Assert.Equal("OPEN", open["state"]);
        Assert.Equal(agent.Stub.PublicId, open["host_public_id"]);
    }

    [Fact]
    public async Task No_agent_gives_not_ok_with_data_and_no_throw()
    {
        // No Agent here, so nothing serves the pipe, and PipeClient turns the failed connect into
        // an Ok=false response instead of an exception.
        var api = new AgentApi();

        var (ok, data, error) = await api.GetStatusAsync();

        Assert.False(ok);
        Assert.NotNull(data);
        Assert.False(string.IsNullOrWhiteSpace(error));
        Assert.Null(await api.RotatePassAsync());
    }
}
