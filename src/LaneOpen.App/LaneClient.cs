/*
 * Sends one control request over a local named pipe and waits for a single response line. The
 * request is serialized as one line of UTF-8 text, and the first line that comes back is
 * deserialized as the response. Timeouts, I/O errors, cancellation and access denial are not
 * thrown; they come back as a "failed" response.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using LaneOpen.Core;

namespace LaneOpen.App;

/// <summary>Talks to the Windows service over its local named pipe (TECH.md mode 4).</summary>
public static class LaneClient
{
    public static async Task<ControlResponse> SendAsync(ControlRequest request, TimeSpan? timeout = null)
    {
        // One token covers the connect, write and read, with a default of 45 seconds; the connect
        // has its own 3000 ms cap as well.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(45));
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", "laneopen-control", PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(3000, cts.Token);

            // AutoFlush pushes the request out before the read starts; without it the line could
            // sit in the buffer until the token cancels.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);

            await writer.WriteLineAsync(LaneControl.Serialize(request).AsMemory(), cts.Token);
            var line = await reader.ReadLineAsync(cts.Token);
            // A closed pipe with no line and a null deserialization result both turn into the "no
            // answer" failure.
            return (line is null ? null : LaneControl.Deserialize<ControlResponse>(line))
                   ?? new ControlResponse("failed", Strings.ServiceNoAnswer);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return new ControlResponse("failed", Strings.ServiceUnavailable);
        }
    }
}
