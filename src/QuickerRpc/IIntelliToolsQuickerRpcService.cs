using System.Threading;
using System.Threading.Tasks;

namespace IntelliTools.Contracts.Rpc.QuickerRpc;

/// <summary>
/// The Quicker service (<c>quicker.*</c>). Vote submission is the separate <see cref="IQuickerVoteSubmit"/>.
/// </summary>
public interface IIntelliToolsQuickerRpcService
{
    /// <summary>
    /// A null reply reaches the caller as an empty string.
    /// </summary>
    Task<string> PingAsync(CancellationToken cancellationToken = default);

    Task<int> GetProtocolVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A null reply reaches the caller as null.
    /// </summary>
    Task<string> GetQuickerVersionAsync(CancellationToken cancellationToken = default);

    Task<string> GetPluginVersionAsync(CancellationToken cancellationToken = default);

    Task VoteAsync(string actionId, CancellationToken cancellationToken = default);

    Task InvokeActionAsync(string actionId, string? quickerInParams = null, CancellationToken cancellationToken = default);

    Task<string> GetActionContextMenuDataAsync(string actionId, CancellationToken cancellationToken = default);

    Task<string> GetActionTemplateIdAsync(string actionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null reply reaches the caller as null.
    /// </summary>
    Task<BrowserTabInfoDto> GetCurrentBrowserTabAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A null reply reaches the caller as an empty array. The two batch calls below behave the same
    /// way.
    /// </summary>
    Task<BrowserTabInfoDto[]> GetAllBrowserTabsAsync(CancellationToken cancellationToken = default);

    Task<string> GetBrowserBookmarksTreeAsync(CancellationToken cancellationToken = default);

    Task<string> EvaluateExpressionAsync(string expression, string? parametersJson = null, CancellationToken cancellationToken = default);

    Task<string> ReadQuickerCloudStateAsync(string cloudKey, CancellationToken cancellationToken = default);

    Task SaveQuickerCloudStateAsync(string cloudKey, string value, CancellationToken cancellationToken = default);

    Task<QuickerActionMetadataDto[]> GetQuickerActionMetadataBatchAsync(string[] actionIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Params that omit skip and take reach the service as 0 and 100. A null reply faults the
    /// caller with InvalidOperationException.
    /// </summary>
    Task<QuickerActionSearchResultDto> SearchQuickerActionsAsync(string query, int skip = 0, int take = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// A null reply still gives the caller a non-null object. The presentation call behaves the
    /// same way.
    /// </summary>
    Task<QuickerActionStepsSummaryDto> GetActionStepsSummaryAsync(string stepData, CancellationToken cancellationToken = default);

    Task<QuickerActionStepsPresentationDto> GetActionStepsPresentationAsync(string stepData, CancellationToken cancellationToken = default);

    Task<QuickerActionStepsSummaryDto[]> GetActionStepsSummariesBatchAsync(string[] stepDataItems, CancellationToken cancellationToken = default);
}
