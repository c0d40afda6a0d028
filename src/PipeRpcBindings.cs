using System;
using System.Threading;
using System.Threading.Tasks;

namespace IntelliTools.Contracts.Rpc;

/// <summary>
/// Host ↔ IntelliTool&lt;cliphost&gt; 与 IntelliTools ↔ Quicker 的管道 RPC 绑定。
/// 方法名固定为 <c>domain.action(PascalCaseParams)</c>——ClipHost 控制面一律 <c>cliphost.*</c>。
/// </summary>
public static class PipeRpcBindings
{
    /// <summary>
    /// Wire method names shared by both ends of the pipe: the clients send them and the Register
    /// methods register handlers under them.
    /// </summary>
    private static class PipeRpcMethods
    {
        public const string ClipHostGetIsDebugConfiguration = "cliphost.getIsDebugConfiguration";
        public const string ClipHostGetFileVersion = "cliphost.getFileVersion";
        public const string ClipHostRequestGracefulShutdown = "cliphost.requestGracefulShutdown";
        public const string ClipHostRunVerb = "cliphost.runVerb";

        public const string QuickerPing = "quicker.ping";
        public const string QuickerGetProtocolVersion = "quicker.getProtocolVersion";
        public const string QuickerGetVersion = "quicker.getVersion";
        public const string QuickerGetPluginVersion = "quicker.getPluginVersion";
        public const string QuickerVote = "quicker.vote";
        public const string QuickerSubmitVote = "quicker.submitVote";
        public const string QuickerInvokeAction = "quicker.invokeAction";
        public const string QuickerGetActionContextMenuData = "quicker.getActionContextMenuData";
        public const string QuickerGetActionTemplateId = "quicker.getActionTemplateId";
        public const string QuickerGetCurrentBrowserTab = "quicker.getCurrentBrowserTab";
        public const string QuickerGetAllBrowserTabs = "quicker.getAllBrowserTabs";
        public const string QuickerGetBrowserBookmarksTree = "quicker.getBrowserBookmarksTree";
        public const string QuickerEvaluateExpression = "quicker.evaluateExpression";
        public const string QuickerReadCloudState = "quicker.readCloudState";
        public const string QuickerSaveCloudState = "quicker.saveCloudState";
        public const string QuickerGetActionMetadataBatch = "quicker.getActionMetadataBatch";
        public const string QuickerSearchActions = "quicker.searchActions";
        public const string QuickerGetActionStepsSummary = "quicker.getActionStepsSummary";
        public const string QuickerGetActionStepsPresentation = "quicker.getActionStepsPresentation";
        public const string QuickerGetActionStepsSummariesBatch = "quicker.getActionStepsSummariesBatch";
    }

    /// <summary>
    /// Wraps the connection in a client that turns each ClipHost.IClipHostVerbRpc call into a pipe
    /// call. The client adds no null checks or fallbacks, so whatever the server returns reaches
    /// the caller as is.
    /// </summary>
    public static ClipHost.IClipHostVerbRpc CreateClipHostVerbClient(PipeRpcConnection connection)
    {
        return new ClipHostVerbPipeClient(connection);
    }

    /// <summary>
    /// Exposes a local ClipHost.IClipHostVerbRpc implementation over the connection.
    /// </summary>
    public static void RegisterClipHostVerbService(PipeRpcConnection connection, ClipHost.IClipHostVerbRpc service)
    {
        connection.RegisterHandler(
            PipeRpcMethods.ClipHostGetIsDebugConfiguration,
            service.GetIsDebugConfigurationAsync);
        connection.RegisterHandler(
            PipeRpcMethods.ClipHostGetFileVersion,
            service.GetFileVersionAsync);
        connection.RegisterHandler(
            PipeRpcMethods.ClipHostRequestGracefulShutdown,
            service.RequestGracefulShutdownAsync);
        // The wire carries one RunVerbParams object, so the lambda unpacks it into the separate
        // arguments RunVerbAsync takes. A missing Line arrives as the empty string from the
        // property default, not null.
        connection.RegisterHandler(
            PipeRpcMethods.ClipHostRunVerb,
            (RunVerbParams parameters, CancellationToken cancellationToken) =>
                service.RunVerbAsync(parameters.Line, parameters.RunContext, cancellationToken));
    }

    public static QuickerRpc.IIntelliToolsQuickerRpcService CreateQuickerClient(PipeRpcConnection connection)
    {
        return new QuickerPipeClient(connection);
    }

    /// <summary>
    /// Registers every Quicker method on the connection. voteSubmit is optional, and when it is
    /// null "quicker.submitVote" is never registered, so a client calling SubmitVoteAsync against
    /// such a server gets whatever the connection does for an unknown method.
    /// </summary>
    public static void RegisterQuickerService(
        PipeRpcConnection connection,
        QuickerRpc.IIntelliToolsQuickerRpcService service,
        QuickerRpc.IQuickerVoteSubmit? voteSubmit = null)
    {
        // Parameterless methods bind the service method group directly, with no params object.
        connection.RegisterHandler(PipeRpcMethods.QuickerPing, service.PingAsync);
        connection.RegisterHandler(PipeRpcMethods.QuickerGetProtocolVersion, service.GetProtocolVersionAsync);
        connection.RegisterHandler(PipeRpcMethods.QuickerGetVersion, service.GetQuickerVersionAsync);
        connection.RegisterHandler(PipeRpcMethods.QuickerGetPluginVersion, service.GetPluginVersionAsync);
        // "quicker.vote" and "quicker.submitVote" take the same ActionIdParams but go to different
        // targets: vote goes to the service, submitVote goes to the separate voteSubmit object.
        connection.RegisterHandler(
            PipeRpcMethods.QuickerVote,
            (ActionIdParams parameters, CancellationToken cancellationToken) =>
                service.VoteAsync(parameters.ActionId, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerInvokeAction,
            (InvokeActionParams parameters, CancellationToken cancellationToken) =>
                service.InvokeActionAsync(parameters.ActionId, parameters.QuickerInParams, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerGetActionContextMenuData,
            (ActionIdParams parameters, CancellationToken cancellationToken) =>
                service.GetActionContextMenuDataAsync(parameters.ActionId, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerGetActionTemplateId,
            (ActionIdParams parameters, CancellationToken cancellationToken) =>
                service.GetActionTemplateIdAsync(parameters.ActionId, cancellationToken));
        connection.RegisterHandler(PipeRpcMethods.QuickerGetCurrentBrowserTab, service.GetCurrentBrowserTabAsync);
        connection.RegisterHandler(PipeRpcMethods.QuickerGetAllBrowserTabs, service.GetAllBrowserTabsAsync);
        connection.RegisterHandler(PipeRpcMethods.QuickerGetBrowserBookmarksTree, service.GetBrowserBookmarksTreeAsync);
        connection.RegisterHandler(
            PipeRpcMethods.QuickerEvaluateExpression,
            (EvaluateExpressionParams parameters, CancellationToken cancellationToken) =>
                service.EvaluateExpressionAsync(parameters.Expression, parameters.ParametersJson, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerReadCloudState,
            (CloudKeyParams parameters, CancellationToken cancellationToken) =>
                service.ReadQuickerCloudStateAsync(parameters.CloudKey, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerSaveCloudState,
            (SaveCloudStateParams parameters, CancellationToken cancellationToken) =>
                service.SaveQuickerCloudStateAsync(parameters.CloudKey, parameters.Value, cancellationToken));
        // The same StringArrayParams shape carries action ids here and step-data strings for
        // "quicker.getActionStepsSummariesBatch".
        connection.RegisterHandler(
            PipeRpcMethods.QuickerGetActionMetadataBatch,
            (StringArrayParams parameters, CancellationToken cancellationToken) =>
                service.GetQuickerActionMetadataBatchAsync(parameters.Items, cancellationToken));
        // Skip and Take pass straight through with no range check. When the sender leaves them
        // out, they default to 0 and 100 from SearchActionsParams.
        connection.RegisterHandler(
            PipeRpcMethods.QuickerSearchActions,
            (SearchActionsParams parameters, CancellationToken cancellationToken) =>
                service.SearchQuickerActionsAsync(parameters.Query, parameters.Skip, parameters.Take, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerGetActionStepsSummary,
            (StringValueParams parameters, CancellationToken cancellationToken) =>
                service.GetActionStepsSummaryAsync(parameters.Value, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerGetActionStepsPresentation,
            (StringValueParams parameters, CancellationToken cancellationToken) =>
                service.GetActionStepsPresentationAsync(parameters.Value, cancellationToken));
        connection.RegisterHandler(
            PipeRpcMethods.QuickerGetActionStepsSummariesBatch,
            (StringArrayParams parameters, CancellationToken cancellationToken) =>
                service.GetActionStepsSummariesBatchAsync(parameters.Items, cancellationToken));

        // Registered last, and only when a submitter is supplied.
        if (voteSubmit is not null)
        {
            connection.RegisterHandler(
                PipeRpcMethods.QuickerSubmitVote,
                (ActionIdParams parameters, CancellationToken cancellationToken) =>
                    voteSubmit.SubmitVoteAsync(parameters.ActionId, cancellationToken));
        }
    }

    /// <summary>
    /// Client-side proxy for the ClipHost control plane. It holds only the connection and keeps no
    /// state between calls.
    /// </summary>
    private sealed class ClipHostVerbPipeClient : ClipHost.IClipHostVerbRpc
    {
        private readonly PipeRpcConnection _connection;

        public ClipHostVerbPipeClient(PipeRpcConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Parameterless calls send null as the params object.
        /// </summary>
        public async Task<bool> GetIsDebugConfigurationAsync(CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<bool>(PipeRpcMethods.ClipHostGetIsDebugConfiguration, null, cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<string> GetFileVersionAsync(CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<string>(PipeRpcMethods.ClipHostGetFileVersion, null, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the non-generic CallAsync, so any result the server sends back is not read. The
        /// task only tells the caller whether the call completed or faulted.
        /// </summary>
        public Task RequestGracefulShutdownAsync(CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync(PipeRpcMethods.ClipHostRequestGracefulShutdown, null, cancellationToken);
        }

        public async Task<bool> RunVerbAsync(
            string line,
            Verb.CmdVerbRunContext? runContext = null,
            CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<bool>(
                    PipeRpcMethods.ClipHostRunVerb,
                    new RunVerbParams
                    {
                        Line = line,
                        RunContext = runContext
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A single proxy implements both the main service interface and IQuickerVoteSubmit, so a
    /// caller can cast it to either. SubmitVoteAsync only succeeds if the server registered
    /// "quicker.submitVote".
    /// </summary>
    private sealed class QuickerPipeClient :
        QuickerRpc.IIntelliToolsQuickerRpcService,
        QuickerRpc.IQuickerVoteSubmit
    {
        private readonly PipeRpcConnection _connection;

        public QuickerPipeClient(PipeRpcConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// A null reply is turned into the empty string, so callers never see null from a ping. The
        /// version getters below do no such mapping and can return null.
        /// </summary>
        public async Task<string> PingAsync(CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<string>(PipeRpcMethods.QuickerPing, null, cancellationToken)
                       .ConfigureAwait(false)
                   ?? string.Empty;
        }

        public async Task<int> GetProtocolVersionAsync(CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<int>(PipeRpcMethods.QuickerGetProtocolVersion, null, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the connection task as is, without async or ConfigureAwait, so a null reply
        /// passes through unchanged.
        /// </summary>
        public Task<string> GetQuickerVersionAsync(CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(PipeRpcMethods.QuickerGetVersion, null, cancellationToken);
        }

        public Task<string> GetPluginVersionAsync(CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(PipeRpcMethods.QuickerGetPluginVersion, null, cancellationToken);
        }

        public Task VoteAsync(string actionId, CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync(
                PipeRpcMethods.QuickerVote,
                new ActionIdParams { ActionId = actionId },
                cancellationToken);
        }

        public Task SubmitVoteAsync(string actionId, CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync(
                PipeRpcMethods.QuickerSubmitVote,
                new ActionIdParams { ActionId = actionId },
                cancellationToken);
        }

        /// <summary>
        /// quickerInParams may be null. It is sent as-is in InvokeActionParams and unpacked by the
        /// server registration into InvokeActionAsync.
        /// </summary>
        public Task InvokeActionAsync(
            string actionId,
            string? quickerInParams = null,
            CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync(
                PipeRpcMethods.QuickerInvokeAction,
                new InvokeActionParams
                {
                    ActionId = actionId,
                    QuickerInParams = quickerInParams
                },
                cancellationToken);
        }

        public Task<string> GetActionContextMenuDataAsync(string actionId, CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(
                PipeRpcMethods.QuickerGetActionContextMenuData,
                new ActionIdParams { ActionId = actionId },
                cancellationToken);
        }

        public Task<string> GetActionTemplateIdAsync(string actionId, CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(
                PipeRpcMethods.QuickerGetActionTemplateId,
                new ActionIdParams { ActionId = actionId },
                cancellationToken);
        }

        public Task<QuickerRpc.BrowserTabInfoDto> GetCurrentBrowserTabAsync(CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<QuickerRpc.BrowserTabInfoDto>(
                PipeRpcMethods.QuickerGetCurrentBrowserTab,
                null,
                cancellationToken);
        }

        /// <summary>
        /// A null reply becomes an empty array, so callers can enumerate the result without a null
        /// check. GetCurrentBrowserTabAsync above has no fallback and can return null.
        /// </summary>
        public async Task<QuickerRpc.BrowserTabInfoDto[]> GetAllBrowserTabsAsync(CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<QuickerRpc.BrowserTabInfoDto[]>(
                    PipeRpcMethods.QuickerGetAllBrowserTabs,
                    null,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? Array.Empty<QuickerRpc.BrowserTabInfoDto>();
        }

        public Task<string> GetBrowserBookmarksTreeAsync(CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(
                PipeRpcMethods.QuickerGetBrowserBookmarksTree,
                null,
                cancellationToken);
        }

        /// <summary>
        /// parametersJson is forwarded as an opaque string. This layer neither parses nor validates
        /// it.
        /// </summary>
        public Task<string> EvaluateExpressionAsync(
            string expression,
            string? parametersJson = null,
            CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(
                PipeRpcMethods.QuickerEvaluateExpression,
                new EvaluateExpressionParams
                {
                    Expression = expression,
                    ParametersJson = parametersJson
                },
                cancellationToken);
        }

        public Task<string> ReadQuickerCloudStateAsync(
            string cloudKey,
            CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync<string>(
                PipeRpcMethods.QuickerReadCloudState,
                new CloudKeyParams { CloudKey = cloudKey },
                cancellationToken);
        }

        public Task SaveQuickerCloudStateAsync(
            string cloudKey,
            string value,
            CancellationToken cancellationToken = default)
        {
            return _connection.CallAsync(
                PipeRpcMethods.QuickerSaveCloudState,
                new SaveCloudStateParams
                {
                    CloudKey = cloudKey,
                    Value = value
                },
                cancellationToken);
        }

        /// <summary>
        /// An empty or null reply becomes an empty array. This layer keeps no check that the result
        /// lines up with actionIds one-to-one.
        /// </summary>
        public async Task<QuickerRpc.QuickerActionMetadataDto[]> GetQuickerActionMetadataBatchAsync(
            string[] actionIds,
            CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<QuickerRpc.QuickerActionMetadataDto[]>(
                    PipeRpcMethods.QuickerGetActionMetadataBatch,
                    new StringArrayParams { Items = actionIds },
                    cancellationToken)
                .ConfigureAwait(false)
                ?? Array.Empty<QuickerRpc.QuickerActionMetadataDto>();
        }

        /// <summary>
        /// Unlike the other calls, a null reply here is treated as an error. It throws
        /// InvalidOperationException instead of returning an empty result. take defaults to 100,
        /// matching SearchActionsParams.Take.
        /// </summary>
        public async Task<QuickerRpc.QuickerActionSearchResultDto> SearchQuickerActionsAsync(
            string query,
            int skip = 0,
            int take = 100,
            CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<QuickerRpc.QuickerActionSearchResultDto>(
                    PipeRpcMethods.QuickerSearchActions,
                    new SearchActionsParams
                    {
                        Query = query,
                        Skip = skip,
                        Take = take
                    },
                    cancellationToken)
                .ConfigureAwait(false)
                   ?? throw new InvalidOperationException("Quicker action search returned no result.");
        }

        /// <summary>
        /// A null reply is replaced by a default-constructed DTO, so callers always get a non-null
        /// summary. GetActionStepsPresentationAsync below follows the same rule.
        /// </summary>
        public async Task<QuickerRpc.QuickerActionStepsSummaryDto> GetActionStepsSummaryAsync(
            string stepData,
            CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<QuickerRpc.QuickerActionStepsSummaryDto>(
                    PipeRpcMethods.QuickerGetActionStepsSummary,
                    new StringValueParams { Value = stepData },
                    cancellationToken)
                .ConfigureAwait(false)
                ?? new QuickerRpc.QuickerActionStepsSummaryDto();
        }

        public async Task<QuickerRpc.QuickerActionStepsPresentationDto> GetActionStepsPresentationAsync(
            string stepData,
            CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<QuickerRpc.QuickerActionStepsPresentationDto>(
                    PipeRpcMethods.QuickerGetActionStepsPresentation,
                    new StringValueParams { Value = stepData },
                    cancellationToken)
                .ConfigureAwait(false)
                ?? new QuickerRpc.QuickerActionStepsPresentationDto();
        }

        /// <summary>
        /// Same empty-array fallback as the metadata batch, sent over the same StringArrayParams
        /// shape.
        /// </summary>
        public async Task<QuickerRpc.QuickerActionStepsSummaryDto[]> GetActionStepsSummariesBatchAsync(
            string[] stepDataItems,
            CancellationToken cancellationToken = default)
        {
            return await _connection.CallAsync<QuickerRpc.QuickerActionStepsSummaryDto[]>(
                    PipeRpcMethods.QuickerGetActionStepsSummariesBatch,
                    new StringArrayParams { Items = stepDataItems },
                    cancellationToken)
                .ConfigureAwait(false)
                ?? Array.Empty<QuickerRpc.QuickerActionStepsSummaryDto>();
        }
    }

    /// <summary>
    /// Private wire shapes for method parameters. String properties default to the empty string and
    /// arrays to an empty array, so a member left out by the sender deserializes as empty rather
    /// than null. The nullable members are the only ones that can arrive as null.
    /// </summary>
    private sealed class RunVerbParams
    {
        public string Line { get; set; } = string.Empty;
        public Verb.CmdVerbRunContext? RunContext { get; set; }
    }

    private sealed class ActionIdParams
    {
        public string ActionId { get; set; } = string.Empty;
    }

    private sealed class InvokeActionParams
    {
        public string ActionId { get; set; } = string.Empty;
        public string? QuickerInParams { get; set; }
    }

    private sealed class EvaluateExpressionParams
    {
        public string Expression { get; set; } = string.Empty;
        public string? ParametersJson { get; set; }
    }

    private sealed class CloudKeyParams
    {
        public string CloudKey { get; set; } = string.Empty;
    }

    private sealed class SaveCloudStateParams
    {
        public string CloudKey { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    private sealed class StringValueParams
    {
        public string Value { get; set; } = string.Empty;
    }

    private sealed class StringArrayParams
    {
        public string[] Items { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Take defaults to 100 so a search request without Take still returns a page. The client's
    /// take parameter uses the same default.
    /// </summary>
    private sealed class SearchActionsParams
    {
        public string Query { get; set; } = string.Empty;
        public int Skip { get; set; }
        public int Take { get; set; } = 100;
    }
}
