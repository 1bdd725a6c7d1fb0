/*
 * Starts a server-streaming gRPC call at construction, passing an empty request and a far-off
 * deadline, and begins pulling from it on the thread pool. Each pass of the event runner's loop
 * advances the response stream and hands the current message to InvokeAsync. This class forwards
 * the runner's EventAvailable, ConnectionLost and Exception events to its own. A message read
 * while EventReceived has no subscriber is passed over. Dispose cancels the token shared by the
 * call and the loop.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Fentania.Shared.Extensions;

namespace Fentania.Shared.Grpc;

public class GrpcReceiveStream<TStream> : IDisposable
    where TStream : IBufferMessage
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public GrpcReceiveStream(
        Func<Empty, Metadata, DateTime?, CancellationToken, AsyncServerStreamingCall<TStream>> asyncFunctionCall)
    {
        CancellationToken = _cancellationTokenSource.Token;

        _asyncServerStreamingCall = asyncFunctionCall(new Empty(), null!,
            DateTime.UtcNow.AddYears(1000), // never timeout
            CancellationToken);
        // Handlers are attached before the loop is started, so its first events reach them.
        _eventRunner = new GrpcEventRunner<TStream>(EventRunnerCallbackAsync);
        _eventRunner.ConnectionLost += EventRunnerOnConnectionLost;
        _eventRunner.Exception += EventRunnerOnException;
        _eventRunner.EventAvailable += EventRunnerOnEventAvailable;
        _ = Task.Run(ExecutePullingLoop, CancellationToken);
    }

    public CancellationToken CancellationToken { get; }
    public event EventHandler<EventArgs>? ConnectionLost;
    public event EventHandler<RpcException>? Exception;

    public event Func<object, TStream, Task>? EventReceived;

    private async Task EventRunnerOnEventAvailable(object sender, TStream e)
    {
        if (EventReceived is not null)
        {
            await EventReceived(sender, e);
        }
    }

    private void EventRunnerOnException(object sender, RpcException e)
    {
        Exception?.Invoke(sender, e);
    }

    private void EventRunnerOnConnectionLost(object sender, EventArgs e)
    {
        ConnectionLost?.Invoke(sender, e);
    }

    private async Task ExecutePullingLoop()
    {
        await _eventRunner.EventRunner(CancellationToken);
    }

    private async Task<bool> EventRunnerCallbackAsync(GrpcEventRunner<TStream> eventRunner,
        CancellationToken cancellationToken)
    {
        using var linkedToken = cancellationToken.Combine(CancellationToken);

        // False means the server finished the stream, which ends the loop without raising
        // ConnectionLost.
        if (!await _asyncServerStreamingCall.ResponseStream.MoveNext(linkedToken.Token))
        {
            return false;
        }

        // Awaiting the handlers before the next MoveNext keeps messages in order, one at a time.
        await eventRunner.InvokeAsync(this, _asyncServerStreamingCall.ResponseStream.Current, linkedToken.Token);

        return true;
    }


    #region IDisposable

    private readonly AsyncServerStreamingCall<TStream> _asyncServerStreamingCall;
    private readonly GrpcEventRunner<TStream> _eventRunner;

    public void Dispose()
    {
        // Cancelling first interrupts a pending read. The runner's events are then detached, so
        // notifications from the ending loop are not forwarded.
        _cancellationTokenSource.Cancel(false);

        _eventRunner.ConnectionLost -= EventRunnerOnConnectionLost;
        _eventRunner.Exception -= EventRunnerOnException;
        _eventRunner.EventAvailable -= EventRunnerOnEventAvailable;
        _eventRunner.Dispose();

        _cancellationTokenSource.Dispose();
        _asyncServerStreamingCall.Dispose();
    }

    #endregion
}
