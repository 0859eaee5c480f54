// Stand-in for the LaneOpen tunnel service, which runs as LocalSystem on Windows: it answers the control pipe as
// that service does and writes the sing-box config it would hand sing-box, but starts no tunnel.
// Usage: LaneService [CONFIG_PATH]
using System.IO.Pipes;
using LaneOpen.Core;

var configPath = args.FirstOrDefault() ?? Path.Combine(Path.GetTempPath(), "laneopen-sing-box.json");
var state = new ControlResponse("closed");
var gate = new object();
Console.WriteLine($"listening on laneopen-control; the config goes to {configPath}");
while (true)
{
    var pipe = new NamedPipeServerStream("laneopen-control", PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await pipe.WaitForConnectionAsync();
    _ = Task.Run(async () =>
    {
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        var request = LaneControl.Deserialize<ControlRequest>(await reader.ReadLineAsync() ?? "");
        ControlResponse answer;
        lock (gate) answer = Handle(request);
        Console.WriteLine($"{request?.Command}: {answer.State} {answer.Error}");
        await writer.WriteLineAsync(LaneControl.Serialize(answer));
    });
}

ControlResponse Handle(ControlRequest? request)
{
    switch (request?.Command)
    {
        case "status":
            return state;
        case "start" when request.Domains is not { Count: > 0 }:
            return new("failed", "no domains to carry");
        case "start" when request.Node is null || !LaneControl.IsAcceptableNode(request.Node):
            return new("failed", "the node was refused");
        case "start":
            File.WriteAllText(configPath, ConfigBuilder.Build(request.Node!, request.Domains!));
            return state = new("open", Since: DateTimeOffset.Now);
        case "stop":
            File.Delete(configPath);
            return state = new("closed");
        default:
            return new("failed", $"unknown command: {request?.Command}");
    }
}
