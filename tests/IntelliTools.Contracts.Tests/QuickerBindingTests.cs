using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IntelliTools.Contracts.Rpc;
using IntelliTools.Contracts.Rpc.QuickerRpc;
using StreamJsonRpc;
using Xunit;

namespace IntelliTools.Contracts.Tests;

public class QuickerBindingTests
{
    /// <summary>
    /// This opens a pipe whose service side serves the fake and, when one is given, a vote
    /// submitter. The caller owns the returned pair and must dispose it.
    /// </summary>
    private static async Task<(PipePair Pipe, IIntelliToolsQuickerRpcService Client)> OpenAsync(
        FakeQuicker service,
        IQuickerVoteSubmit? voteSubmit = null)
    {
        var pipe = await PipePair.OpenAsync(c => PipeRpcBindings.RegisterQuickerService(c, service, voteSubmit));
        return (pipe, PipeRpcBindings.CreateQuickerClient(pipe.Client));
    }

    [Fact]
    public async Task Handshake_ReturnsPingAndVersions()
    {
        var (pipe, client) = await OpenAsync(new FakeQuicker());
        // The discard holds the pair until the end of the test and disposes it there.
        using var _ = pipe;

        Assert.Equal("pong", await client.PingAsync());
        Assert.Equal(3, await client.GetProtocolVersionAsync());
        Assert.Equal("quicker-1.0", await client.GetQuickerVersionAsync());
        Assert.Equal("plugin-2.0", await client.GetPluginVersionAsync());
    }

    [Fact]
    public async Task Actions_ReachTheService()
    {
        var service = new FakeQuicker();
        var (pipe, client) = await OpenAsync(service);
        using var _ = pipe;

        await client.InvokeActionAsync("a1", "{\"x\":1}");
        await client.InvokeActionAsync("a2");
        await client.VoteAsync("a3");

        // The calls are awaited in turn, so Calls holds them in order. An omitted in-params
        // arrives as null and is printed as <null>.
        Assert.Equal(new[] { "invoke a1 {\"x\":1}", "invoke a2 <null>", "vote a3" }, service.Calls);
        Assert.Equal("menu:a4", await client.GetActionContextMenuDataAsync("a4"));
        Assert.Equal("template:a5", await client.GetActionTemplateIdAsync("a5"));
    }

    [Fact]
    public async Task SubmitVote_GoesToTheSubmitterAndIsUnknownWithoutOne()
    {
        var submitter = new FakeQuicker();
        // Two separate fakes are used, so the assert on submitter.Calls shows which one received
        // the submission.
        var (pipe, client) = await OpenAsync(new FakeQuicker(), submitter);
        using (pipe)
        {
            // The client proxy also implements IQuickerVoteSubmit, so this cast succeeds.
            await ((IQuickerVoteSubmit)client).SubmitVoteAsync("a1");
            Assert.Equal(new[] { "submit a1" }, submitter.Calls);
        }

        // This second pair has no submitter, so the method is absent on the service side.
        var (bare, bareClient) = await OpenAsync(new FakeQuicker());
        using var _ = bare;
        await Assert.ThrowsAsync<RemoteMethodNotFoundException>(
            () => ((IQuickerVoteSubmit)bareClient).SubmitVoteAsync("a1"));
    }

    [Fact]
    public async Task Browser_ReturnsTabsAndBookmarks()
    {
        var (pipe, client) = await OpenAsync(new FakeQuicker());
        using var _ = pipe;

        Assert.NotNull(await client.GetCurrentBrowserTabAsync());
        Assert.Equal(2, (await client.GetAllBrowserTabsAsync()).Length);
        Assert.Equal("[bookmarks]", await client.GetBrowserBookmarksTreeAsync());
    }

    [Fact]
    public async Task EvaluateExpression_CarriesExpressionAndParametersAsSent()
    {
        var (pipe, client) = await OpenAsync(new FakeQuicker());
        using var _ = pipe;

        // The parameters JSON must come back exactly as sent, spacing included.
        Assert.Equal("$=1+1|{\"a\": [1]}", await client.EvaluateExpressionAsync("$=1+1", "{\"a\": [1]}"));
        Assert.Equal("$=2|<null>", await client.EvaluateExpressionAsync("$=2"));
    }

    [Fact]
    public async Task CloudState_ReadsBackTheSavedValue()
    {
        var (pipe, client) = await OpenAsync(new FakeQuicker());
        using var _ = pipe;

        await client.SaveQuickerCloudStateAsync("key", "value");

        Assert.Equal("value", await client.ReadQuickerCloudStateAsync("key"));
    }

    [Fact]
    public async Task Catalogue_PassesRequestsThroughAndReturnsResults()
    {
        var service = new FakeQuicker();
        var (pipe, client) = await OpenAsync(service);
        using var _ = pipe;

        Assert.Equal(2, (await client.GetQuickerActionMetadataBatchAsync(new[] { "a1", "a2" })).Length);
        Assert.NotNull(await client.SearchQuickerActionsAsync("copy", 5, 20));
        // Calls[^1] is the call recorded most recently.
        Assert.Equal("search copy 5 20", service.Calls[^1]);
        // This is a raw call with only Query set. It shows that when the params omit skip and
        // take, the service sees 0 and 100.
        await pipe.Client.CallAsync<QuickerActionSearchResultDto>("quicker.searchActions", new { Query = "paste" });
        Assert.Equal("search paste 0 100", service.Calls[^1]);
        Assert.NotNull(await client.GetActionStepsSummaryAsync("steps"));
        Assert.NotNull(await client.GetActionStepsPresentationAsync("steps"));
        Assert.Equal(3, (await client.GetActionStepsSummariesBatchAsync(new[] { "s1", "s2", "s3" })).Length);
    }

    [Fact]
    public async Task NullReplies_AreMappedAsEachCallDocuments()
    {
        // With ReturnNulls, every reply is default, so each assert below pins how one call maps a
        // null reply.
        var (pipe, client) = await OpenAsync(new FakeQuicker { ReturnNulls = true });
        using var _ = pipe;

        Assert.Equal(string.Empty, await client.PingAsync());
        Assert.Null(await client.GetQuickerVersionAsync());
        Assert.Null(await client.GetCurrentBrowserTabAsync());
        Assert.Empty(await client.GetAllBrowserTabsAsync());
        Assert.Empty(await client.GetQuickerActionMetadataBatchAsync(new[] { "a1" }));
        // Among these calls, only search faults on a null reply instead of mapping it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SearchQuickerActionsAsync("x"));
        Assert.NotNull(await client.GetActionStepsSummaryAsync("steps"));
        Assert.NotNull(await client.GetActionStepsPresentationAsync("steps"));
        Assert.Empty(await client.GetActionStepsSummariesBatchAsync(new[] { "s1" }));
    }

    private sealed class FakeQuicker : IIntelliToolsQuickerRpcService, IQuickerVoteSubmit
    {
        private readonly Dictionary<string, string> _cloud = new();

        /// <summary>
        /// When set, Reply returns default instead of its value. Calls that only record are
        /// unaffected.
        /// </summary>
        public bool ReturnNulls { get; init; }

        public List<string> Calls { get; } = new();

        /// <summary>
        /// default! is null for reference types and 0 for int.
        /// </summary>
        private Task<T> Reply<T>(T value) => Task.FromResult(ReturnNulls ? default! : value);

        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }

        public Task<string> PingAsync(CancellationToken cancellationToken = default) => Reply("pong");

        public Task<int> GetProtocolVersionAsync(CancellationToken cancellationToken = default) => Reply(3);

        public Task<string> GetQuickerVersionAsync(CancellationToken cancellationToken = default) => Reply("quicker-1.0");

        public Task<string> GetPluginVersionAsync(CancellationToken cancellationToken = default) => Reply("plugin-2.0");

        public Task VoteAsync(string actionId, CancellationToken cancellationToken = default) => Record("vote " + actionId);

        public Task SubmitVoteAsync(string actionId, CancellationToken cancellationToken = default) => Record("submit " + actionId);

        public Task InvokeActionAsync(string actionId, string? quickerInParams = null, CancellationToken cancellationToken = default) =>
            Record($"invoke {actionId} {quickerInParams ?? "<null>"}");

        public Task<string> GetActionContextMenuDataAsync(string actionId, CancellationToken cancellationToken = default) =>
            Reply("menu:" + actionId);

        public Task<string> GetActionTemplateIdAsync(string actionId, CancellationToken cancellationToken = default) =>
            Reply("template:" + actionId);

        public Task<BrowserTabInfoDto> GetCurrentBrowserTabAsync(CancellationToken cancellationToken = default) =>
            Reply(new BrowserTabInfoDto());

        public Task<BrowserTabInfoDto[]> GetAllBrowserTabsAsync(CancellationToken cancellationToken = default) =>
            Reply(new[] { new BrowserTabInfoDto(), new BrowserTabInfoDto() });

        public Task<string> GetBrowserBookmarksTreeAsync(CancellationToken cancellationToken = default) => Reply("[bookmarks]");

        public Task<string> EvaluateExpressionAsync(string expression, string? parametersJson = null, CancellationToken cancellationToken = default) =>
            Reply($"{expression}|{parametersJson ?? "<null>"}");

        /// <summary>
        /// A key that was never saved makes the indexer throw KeyNotFoundException inside the
        /// handler.
        /// </summary>
        public Task<string> ReadQuickerCloudStateAsync(string cloudKey, CancellationToken cancellationToken = default) =>
            Reply(_cloud[cloudKey]);

        public Task SaveQuickerCloudStateAsync(string cloudKey, string value, CancellationToken cancellationToken = default)
        {
            _cloud[cloudKey] = value;
            return Task.CompletedTask;
        }

        public Task<QuickerActionMetadataDto[]> GetQuickerActionMetadataBatchAsync(string[] actionIds, CancellationToken cancellationToken = default) =>
            Reply(actionIds.Select(_ => new QuickerActionMetadataDto()).ToArray());

        public Task<QuickerActionSearchResultDto> SearchQuickerActionsAsync(string query, int skip = 0, int take = 100, CancellationToken cancellationToken = default)
        {
            // The call is recorded before the reply, so it is seen even when the reply is null.
            Calls.Add($"search {query} {skip} {take}");
            return Reply(new QuickerActionSearchResultDto());
        }

        public Task<QuickerActionStepsSummaryDto> GetActionStepsSummaryAsync(string stepData, CancellationToken cancellationToken = default) =>
            Reply(new QuickerActionStepsSummaryDto());

        public Task<QuickerActionStepsPresentationDto> GetActionStepsPresentationAsync(string stepData, CancellationToken cancellationToken = default) =>
            Reply(new QuickerActionStepsPresentationDto());

        public Task<QuickerActionStepsSummaryDto[]> GetActionStepsSummariesBatchAsync(string[] stepDataItems, CancellationToken cancellationToken = default) =>
            Reply(stepDataItems.Select(_ => new QuickerActionStepsSummaryDto()).ToArray());
    }
}
