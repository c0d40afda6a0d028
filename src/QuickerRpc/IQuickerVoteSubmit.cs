using System.Threading;
using System.Threading.Tasks;

namespace IntelliTools.Contracts.Rpc.QuickerRpc;

/// <summary>
/// Without a submitter registered, callers get RemoteMethodNotFoundException.
/// </summary>
public interface IQuickerVoteSubmit
{
    Task SubmitVoteAsync(string actionId, CancellationToken cancellationToken = default);
}
