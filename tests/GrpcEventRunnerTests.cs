/*
 * Drives GrpcEventRunner<int> through the pull step passed to its constructor, a delegate that
 * gets the runner and a token and returns whether to go on. Each test calls EventRunner or
 * InvokeAsync and then checks what reached EventAvailable and which ConnectionLost and Exception
 * events were recorded. The cases cover a normal end, one handler at a time, a cancelled token,
 * RpcException status codes, and an exception thrown after Dispose.
 */
using Fentania.Shared.Grpc;
using Grpc.Core;

namespace Tests;

public class GrpcEventRunnerTests
{
    // Records the runner's ConnectionLost and Exception events in the order they are raised.
    private static List<string> RecordEvents(GrpcEventRunner<int> runner)
    {
        var events = new List<string>();
        runner.ConnectionLost += (_, _) => events.Add("ConnectionLost");
        runner.Exception += (_, e) => events.Add($"Exception {e.StatusCode}");
        return events;
    }

    [Fact]
    public async Task PulledItemsReachHandlerInOrderAndFalseEndsWithNoEvent()
    {
        // Three items, one per pull. On the fourth call the queue is empty and the step returns
        // false, so the loop is expected to end there.
        var items = new Queue<int>([1, 2, 3]);
        using var runner = new GrpcEventRunner<int>(async (self, token) =>
        {
            if (!items.TryDequeue(out var item))
            {
                return false;
            }

            // The pull step hands the item back through the runner's own InvokeAsync, which is the
            // path to the EventAvailable handlers.
            await self.InvokeAsync(self, item, token);
            return true;
        });
        var events = RecordEvents(runner);
        var received = new List<int>();
        runner.EventAvailable += (_, e) =>
        {
            received.Add(e);
            return Task.CompletedTask;
        };

        await runner.EventRunner(CancellationToken.None);

        Assert.Equal([1, 2, 3], received);
        // Returning false is a normal end, so neither ConnectionLost nor Exception is expected.
        Assert.Empty(events);
    }

    [Fact]
    public async Task BusyHandlerIsNotEnteredAgainBeforeItFinishes()
    {
        using var runner = new GrpcEventRunner<int>((_, _) => Task.FromResult(false));
        var running = 0;
        var overlapped = false;
        runner.EventAvailable += async (_, _) =>
        {
            // running counts handlers in flight, and any count above one means two invocations
            // overlapped.
            overlapped |= Interlocked.Increment(ref running) > 1;
            await Task.Delay(20);
            Interlocked.Decrement(ref running);
        };

        // Three concurrent InvokeAsync calls. With the 20 ms delay they would overlap unless the
        // runner runs them one after another.
        await Task.WhenAll(Enumerable.Range(0, 3).Select(i => runner.InvokeAsync(this, i, CancellationToken.None)));

        Assert.False(overlapped);
    }

    [Fact]
    public async Task CancelledTokenRaisesConnectionLost()
    {
        using var runner = new GrpcEventRunner<int>((_, _) => Task.FromResult(true));
        var events = RecordEvents(runner);

        // The pull step would return true forever, so the loop can only stop because the token is
        // already cancelled.
        await runner.EventRunner(new CancellationToken(true));

        Assert.Equal(["ConnectionLost"], events);
    }

    /// <summary>
    /// Unavailable is expected to raise ConnectionLost and then Exception, while Internal raises
    /// Exception alone.
    /// </summary>
    [Theory]
    [InlineData(StatusCode.Unavailable, new[] { "ConnectionLost", "Exception Unavailable" })]
    [InlineData(StatusCode.Internal, new[] { "Exception Internal" })]
    public async Task RpcExceptionIsReportedByStatusCode(StatusCode statusCode, string[] expected)
    {
        using var runner = new GrpcEventRunner<int>((_, _) =>
            throw new RpcException(new Status(statusCode, "")));
        var events = RecordEvents(runner);

        await runner.EventRunner(CancellationToken.None);

        Assert.Equal(expected, events);
    }

    [Fact]
    public async Task RpcExceptionAfterDisposeIsNotReported()
    {
        // Disposed while the pull step runs, as when the call is torn down under it.
        var runner = new GrpcEventRunner<int>((self, _) =>
        {
            // Disposing before the throw means neither event is expected afterwards.
            self.Dispose();
            throw new RpcException(new Status(StatusCode.Unavailable, ""));
        });
        var events = RecordEvents(runner);

        await runner.EventRunner(CancellationToken.None);

        Assert.Empty(events);
    }
}
