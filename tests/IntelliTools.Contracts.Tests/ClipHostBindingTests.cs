using System;
using System.Threading;
using System.Threading.Tasks;
using IntelliTools.Contracts.Rpc;
using IntelliTools.Contracts.Rpc.ClipHost;
using IntelliTools.Contracts.Verb;
using StreamJsonRpc;
using Xunit;

namespace IntelliTools.Contracts.Tests;

public class ClipHostBindingTests
{
    [Fact]
    public async Task ControlPlane_ReturnsServiceAnswersAndDeliversShutdown()
    {
        var service = new FakeClipHost();
        using var pipe = await PipePair.OpenAsync(c => PipeRpcBindings.RegisterClipHostVerbService(c, service));
        var client = PipeRpcBindings.CreateClipHostVerbClient(pipe.Client);

        Assert.True(await client.GetIsDebugConfigurationAsync());
        Assert.Equal("1.2.3.4", await client.GetFileVersionAsync());
        await client.RequestGracefulShutdownAsync();
        // The flag is already set when the awaited call returns, because the reply is sent after
        // the handler has run.
        Assert.True(service.ShutdownRequested);
    }

    [Fact]
    public async Task RunVerb_CarriesLineAndContextAndReturnsTheResult()
    {
        var service = new FakeClipHost();
        using var pipe = await PipePair.OpenAsync(c => PipeRpcBindings.RegisterClipHostVerbService(c, service));
        var client = PipeRpcBindings.CreateClipHostVerbClient(pipe.Client);

        Assert.True(await client.RunVerbAsync("copy selection", new CmdVerbRunContext()));
        Assert.Equal("copy selection", service.LastLine);
        Assert.NotNull(service.LastContext);

        // An omitted context must reach the service as null, not as an empty context object.
        Assert.False(await client.RunVerbAsync("fail"));
        Assert.Equal("fail", service.LastLine);
        Assert.Null(service.LastContext);
    }

    [Fact]
    public async Task RunVerb_ParamsWithoutLine_GiveTheServiceAnEmptyLine()
    {
        var service = new FakeClipHost();
        using var pipe = await PipePair.OpenAsync(c => PipeRpcBindings.RegisterClipHostVerbService(c, service));

        // This is a raw call with a params object that has no Line member. The binding must hand
        // the service an empty string rather than null.
        await pipe.Client.CallAsync<bool>("cliphost.runVerb", new { RunContext = (object?)null });

        Assert.Equal(string.Empty, service.LastLine);
    }

    [Fact]
    public async Task HandlerException_FaultsTheCallerWithRemoteInvocationException()
    {
        var service = new FakeClipHost();
        using var pipe = await PipePair.OpenAsync(c => PipeRpcBindings.RegisterClipHostVerbService(c, service));
        var client = PipeRpcBindings.CreateClipHostVerbClient(pipe.Client);

        // The message of the service's exception travels to the caller inside
        // RemoteInvocationException.
        var error = await Assert.ThrowsAsync<RemoteInvocationException>(() => client.RunVerbAsync("throw"));
        Assert.Contains("verb failed", error.Message);
    }

    private sealed class FakeClipHost : IClipHostVerbRpc
    {
        public bool ShutdownRequested { get; private set; }

        public string? LastLine { get; private set; }

        public CmdVerbRunContext? LastContext { get; private set; }

        public Task<bool> GetIsDebugConfigurationAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(true);

        public Task<string> GetFileVersionAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult("1.2.3.4");

        public Task RequestGracefulShutdownAsync(CancellationToken cancellationToken = default)
        {
            ShutdownRequested = true;
            return Task.CompletedTask;
        }

        public Task<bool> RunVerbAsync(
            string line,
            CmdVerbRunContext? runContext = null,
            CancellationToken cancellationToken = default)
        {
            // This throws before anything is recorded, so LastLine and LastContext keep the values
            // from the previous call.
            if (line == "throw")
            {
                throw new InvalidOperationException("verb failed");
            }

            LastLine = line;
            LastContext = runContext;
            // "fail" is recorded like any other line but answers false.
            return Task.FromResult(line != "fail");
        }
    }
}
