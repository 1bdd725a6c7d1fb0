/*
 * Checks that GrpcSendStream<Line> keeps a queued message when a connection's write fails and
 * delivers it on the next connection. TestWriter passes each write to a delegate. TestCallContext
 * returns the given token and fixed empty values for everything else.
 */
using Example;
using Fentania.Shared.Grpc;
using Grpc.Core;

namespace Tests;

public class GrpcSendStreamTests
{
    // A connection's context: only its token is read by the send stream.
    private sealed class TestCallContext(CancellationToken cancellationToken) : ServerCallContext
    {
        protected override string MethodCore => "";
        protected override string HostCore => "";
        protected override string PeerCore => "";
        protected override DateTime DeadlineCore => DateTime.MaxValue;
        protected override Metadata RequestHeadersCore => [];
        /// <summary>
        /// Cancelling this token is how the test ends the second connection's
        /// HandleConnectionAsync.
        /// </summary>
        protected override CancellationToken CancellationTokenCore => cancellationToken;
        protected override Metadata ResponseTrailersCore => [];
        protected override Status StatusCore { get; set; }
        protected override WriteOptions? WriteOptionsCore { get; set; }
        protected override AuthContext AuthContextCore => null!;

        protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) =>
            null!;

        protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
    }

    private sealed class TestWriter(Func<Line, Task> write) : IServerStreamWriter<Line>
    {
        public WriteOptions? WriteOptions { get; set; }

        public Task WriteAsync(Line message) => write(message);
    }

    [Fact]
    public async Task FailedWriteEndsTheConnectionAndKeepsTheMessageForTheNext()
    {
        using var sendStream = new GrpcSendStream<Line>();
        var connectionLost = 0;
        sendStream.ConnectionLost += (_, _) => connectionLost++;
        // Queued before any connection exists, so the failing writer is the first to try sending
        // it.
        await sendStream.InvokeAsync(new Line { Text = "kept" });

        // Every write throws, and the call is expected to return on its own after one
        // ConnectionLost. The 30-second WaitAsync turns a hang into a test failure.
        await sendStream.HandleConnectionAsync(new TestWriter(_ => throw new IOException("connection reset")),
            new TestCallContext(CancellationToken.None)).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(1, connectionLost);

        using var nextConnection = new CancellationTokenSource();
        var written = new TaskCompletionSource<string>();
        // Not awaited yet: this handler runs until its token is cancelled, so the written text is
        // awaited first.
        var handled = sendStream.HandleConnectionAsync(new TestWriter(line =>
        {
            written.TrySetResult(line.Text);
            return Task.CompletedTask;
        }), new TestCallContext(nextConnection.Token));
        // Receiving "kept" here shows that the failed write did not drop the message.
        Assert.Equal("kept", await written.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        await nextConnection.CancelAsync();
        // Awaited after the cancel, to check that the connection returns once its token fires.
        await handled;
    }
}
