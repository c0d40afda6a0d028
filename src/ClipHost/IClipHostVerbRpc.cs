using System.Threading;
using System.Threading.Tasks;
using IntelliTools.Contracts.Verb;

namespace IntelliTools.Contracts.Rpc.ClipHost;

/// <summary>
/// The ClipHost control plane (<c>cliphost.*</c>).
/// </summary>
public interface IClipHostVerbRpc
{
    Task<bool> GetIsDebugConfigurationAsync(CancellationToken cancellationToken = default);

    Task<string> GetFileVersionAsync(CancellationToken cancellationToken = default);

    Task RequestGracefulShutdownAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A call whose params omit the line reaches the service with an empty line. A handler's
    /// exception reaches the caller as RemoteInvocationException.
    /// </summary>
    Task<bool> RunVerbAsync(
        string line,
        CmdVerbRunContext? runContext = null,
        CancellationToken cancellationToken = default);
}
