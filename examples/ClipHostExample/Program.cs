using System;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IntelliTools.Contracts.Rpc;
using IntelliTools.Contracts.Rpc.ClipHost;
using IntelliTools.Contracts.Verb;

// Both ends of one named pipe in one process: the cliphost end serves, the host end calls.
var pipeName = "cliphost-example-" + Guid.NewGuid().ToString("N");
var cliphostEnd = new NamedPipeServerStream(
    pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
var hostEnd = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await Task.WhenAll(cliphostEnd.WaitForConnectionAsync(), hostEnd.ConnectAsync());

var service = new ExampleClipHost();
var cliphost = new PipeRpcConnection(cliphostEnd);
PipeRpcBindings.RegisterClipHostVerbService(cliphost, service);
cliphost.Start();
var host = new PipeRpcConnection(hostEnd);
host.Start();

var client = PipeRpcBindings.CreateClipHostVerbClient(host);
Console.WriteLine($"debug configuration: {await client.GetIsDebugConfigurationAsync()}");
Console.WriteLine($"file version: {await client.GetFileVersionAsync()}");
foreach (var line in args)
{
    Console.WriteLine($"runVerb \"{line}\" -> {await client.RunVerbAsync(line)}");
}

await client.RequestGracefulShutdownAsync();
await service.ShutdownRequested;
host.Dispose();
cliphost.Dispose();
Console.WriteLine("cliphost shut down");

/// <summary>Runs a verb by printing it; a blank line is not a verb.</summary>
internal sealed class ExampleClipHost : IClipHostVerbRpc
{
    private readonly TaskCompletionSource _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task ShutdownRequested => _shutdown.Task;

    public Task<bool> GetIsDebugConfigurationAsync(CancellationToken cancellationToken = default)
    {
#if DEBUG
        return Task.FromResult(true);
#else
        return Task.FromResult(false);
#endif
    }

    public Task<string> GetFileVersionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(typeof(ExampleClipHost).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "");

    public Task RequestGracefulShutdownAsync(CancellationToken cancellationToken = default)
    {
        _shutdown.TrySetResult();
        return Task.CompletedTask;
    }

    public Task<bool> RunVerbAsync(string line, CmdVerbRunContext? runContext = null, CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"  cliphost runs: \"{line}\"");
        return Task.FromResult(!string.IsNullOrWhiteSpace(line));
    }
}
