using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using IntelliTools.Contracts.Rpc;

namespace IntelliTools.Contracts.Tests;

/// <summary>
/// Two connections on the two ends of a real named pipe: the service side registers its handlers,
/// the client side only calls.
/// </summary>
internal sealed class PipePair : IDisposable
{
    private PipePair(PipeRpcConnection client, PipeRpcConnection server)
    {
        Client = client;
        Server = server;
    }

    public PipeRpcConnection Client { get; }

    public PipeRpcConnection Server { get; }

    public static async Task<PipePair> OpenAsync(Action<PipeRpcConnection> register)
    {
        // A fresh name for each pair keeps tests running in parallel off each other's pipe.
        var name = "intellitools-test-" + Guid.NewGuid().ToString("N");
        var serverStream = new NamedPipeServerStream(
            name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var clientStream = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both waits start before either is awaited, because the server side completes only once
        // the client connects.
        await Task.WhenAll(serverStream.WaitForConnectionAsync(), clientStream.ConnectAsync());

        var server = new PipeRpcConnection(serverStream);
        // Handlers are registered before Start, so a request that arrives early cannot find its
        // method missing.
        register(server);
        server.Start();
        var client = new PipeRpcConnection(clientStream);
        client.Start();
        return new PipePair(client, server);
    }

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
    }
}
