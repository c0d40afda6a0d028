using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using StreamJsonRpc;

namespace IntelliTools.Contracts.Rpc;

/// <summary>
/// One end of a JSON-RPC connection over a duplex stream, such as an end of a named pipe.
/// Register every handler before <see cref="Start"/>. A handler with a TParams argument receives
/// the whole params object the other end sent. Unknown methods and handler exceptions fault the
/// caller's task with StreamJsonRpc's RemoteMethodNotFoundException and RemoteInvocationException.
/// </summary>
public sealed class PipeRpcConnection : IDisposable
{
    private readonly JsonRpc _rpc;

    public PipeRpcConnection(Stream stream)
    {
        _rpc = new JsonRpc(stream);
    }

    public void RegisterHandler<TResult>(string method, Func<CancellationToken, Task<TResult>> handler)
    {
        Add(method, handler);
    }

    public void RegisterHandler(string method, Func<CancellationToken, Task> handler)
    {
        Add(method, handler);
    }

    public void RegisterHandler<TParams, TResult>(string method, Func<TParams, CancellationToken, Task<TResult>> handler)
    {
        Add(method, handler);
    }

    public void RegisterHandler<TParams>(string method, Func<TParams, CancellationToken, Task> handler)
    {
        Add(method, handler);
    }

    public Task<T> CallAsync<T>(string method, object? parameters, CancellationToken cancellationToken = default)
    {
        return _rpc.InvokeWithParameterObjectAsync<T>(method, parameters, cancellationToken);
    }

    public Task CallAsync(string method, object? parameters, CancellationToken cancellationToken = default)
    {
        return _rpc.InvokeWithParameterObjectAsync(method, parameters, cancellationToken);
    }

    public void Start()
    {
        _rpc.StartListening();
    }

    public void Dispose()
    {
        _rpc.Dispose();
    }

    private void Add(string method, Delegate handler)
    {
        _rpc.AddLocalRpcMethod(
            handler.Method,
            handler.Target,
            new JsonRpcMethodAttribute(method) { UseSingleObjectParameterDeserialization = true });
    }
}
