using Example;
using Fentania.Shared.Grpc;
using Grpc.Net.Client;

// Server and client in one program: each line read from standard input is queued on the server's
// send stream and printed by the client as it arrives.
var sendStream = new GrpcSendStream<Line>();
await using var app = LinesServer.Create(args, sendStream);
await app.StartAsync();

using var channel = GrpcChannel.ForAddress(app.Urls.First());
using var receiveStream = new GrpcReceiveStream<Line>(new Lines.LinesClient(channel).Subscribe);
var printed = new SemaphoreSlim(0);
receiveStream.EventReceived += (_, line) =>
{
    Console.WriteLine($"received: {line.Text}");
    printed.Release();
    return Task.CompletedTask;
};
receiveStream.ConnectionLost += (_, _) => Console.WriteLine("connection lost");
receiveStream.Exception += (_, e) => Console.WriteLine($"exception: {e.StatusCode}");

var queued = 0;
while (Console.ReadLine() is { } text)
{
    await sendStream.InvokeAsync(new Line { Text = text });
    queued++;
}

for (; queued > 0; queued--)
{
    await printed.WaitAsync();
}

// Disposing the send stream ends the call, so the server stops without waiting for it.
sendStream.Dispose();
await app.StopAsync();
