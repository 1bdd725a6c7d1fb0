/*
 * Runs LinesServer and GrpcReceiveStream against each other, checking delivery order, a second
 * client after the first leaves, and the events raised when nothing is listening. Each receive
 * stream reports into an unbounded string channel, both received texts and event names. The tests
 * then read that channel in order through Next, which fails after 30 seconds instead of hanging.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Example;
using Fentania.Shared.Grpc;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;

namespace Tests;

// The send and receive streams joined over loopback through the example's host and generated client.
public class StreamJobTests
{
    private static async Task<WebApplication> StartServer(GrpcSendStream<Line> sendStream)
    {
        // Port 0 lets Kestrel pick a free port. After StartAsync, app.Urls holds the bound
        // address, which the tests pass to Receive.
        var app = LinesServer.Create(["--urls", "http://127.0.0.1:0"], sendStream);
        await app.StartAsync();
        return app;
    }

    // Records each received text and the stream's ConnectionLost and Exception events in order.
    private static GrpcReceiveStream<Line> Receive(string address, Channel<string> events)
    {
        // Subscribe is passed as a method group, so the receive stream starts the call itself.
        var receiveStream = new GrpcReceiveStream<Line>(new Lines.LinesClient(GrpcChannel.ForAddress(address)).Subscribe);
        // Texts are written with WriteAsync and its task is returned to the stream. Events use
        // TryWrite, which succeeds on an unbounded channel that is never completed.
        receiveStream.EventReceived += (_, line) => events.Writer.WriteAsync(line.Text).AsTask();
        receiveStream.ConnectionLost += (_, _) => events.Writer.TryWrite("ConnectionLost");
        receiveStream.Exception += (_, e) => events.Writer.TryWrite($"Exception {e.StatusCode}");
        return receiveStream;
    }

    private static Task<string> Next(Channel<string> events)
    {
        return events.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task MessagesArriveInQueuedOrderIncludingThoseQueuedBeforeConnecting()
    {
        var sendStream = new GrpcSendStream<Line>();
        await using var app = await StartServer(sendStream);
        // Two lines are queued before any client subscribes. The test expects them first, then
        // "three", which is queued after the client is created.
        await sendStream.InvokeAsync(new Line { Text = "one" });
        await sendStream.InvokeAsync(new Line { Text = "two" });

        var events = Channel.CreateUnbounded<string>();
        using var receiveStream = Receive(app.Urls.First(), events);
        await sendStream.InvokeAsync(new Line { Text = "three" });

        Assert.Equal("one", await Next(events));
        Assert.Equal("two", await Next(events));
        Assert.Equal("three", await Next(events));
    }

    [Fact]
    public async Task ClientGoingAwayRaisesConnectionLostAndALaterClientReceives()
    {
        var sendStream = new GrpcSendStream<Line>();
        await using var app = await StartServer(sendStream);
        var connectionLost = new TaskCompletionSource();
        sendStream.ConnectionLost += (_, _) => connectionLost.TrySetResult();
        var events = Channel.CreateUnbounded<string>();

        // Leaving this block disposes the receive stream and ends its call, which the server is
        // expected to report as the ConnectionLost awaited below.
        using (Receive(app.Urls.First(), events))
        {
            await sendStream.InvokeAsync(new Line { Text = "first" });
            Assert.Equal("first", await Next(events));
        }

        await connectionLost.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // A fresh channel: the first stream's own teardown may still report into the old one.
        events = Channel.CreateUnbounded<string>();
        using var laterStream = Receive(app.Urls.First(), events);
        // The second call may not have connected yet, and the line is expected to reach it either
        // way.
        await sendStream.InvokeAsync(new Line { Text = "later" });
        Assert.Equal("later", await Next(events));
    }

    [Fact]
    public async Task NoServerRaisesConnectionLostThenUnavailable()
    {
        // Binding port 0 and then stopping the listener yields a loopback port where nothing
        // listens, so the client cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var events = Channel.CreateUnbounded<string>();
        using var receiveStream = Receive($"http://127.0.0.1:{port}", events);

        // The expected order is ConnectionLost first, then an Exception with status Unavailable.
        Assert.Equal("ConnectionLost", await Next(events));
        Assert.Equal("Exception Unavailable", await Next(events));
    }
}
