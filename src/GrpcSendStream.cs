/*
 * Queues outgoing messages in an unbounded channel and writes them to the response stream of
 * whichever server-streaming call is passed to HandleConnectionAsync. InvokeAsync only enqueues.
 * HandleConnectionAsync attaches a writer for its response stream to EventAvailable and runs the
 * event runner loop, which drains the queue while both the call and this object stay uncancelled.
 * Messages queued while no call is connected wait for the next one. Dispose cancels the shared
 * token, which ends a running loop.
 */
using Google.Protobuf;
using Grpc.Core;
using Fentania.Shared.Extensions;
using System.Threading.Channels;

namespace Fentania.Shared.Grpc;

public class GrpcSendStream<TStream> : IDisposable
    where TStream : IBufferMessage
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Because the channel is unbounded, enqueueing never waits for space, and messages pile up
    /// while no call is connected.
    /// </summary>
    private readonly Channel<TStream> _messageChannel;

    public GrpcSendStream()
    {
        CancellationToken = _cancellationTokenSource.Token;
        _messageChannel = Channel.CreateUnbounded<TStream>();
        _eventRunner = new GrpcEventRunner<TStream>(EventRunnerCallbackAsync);
        _eventRunner.ConnectionLost += EventRunnerOnConnectionLost;
        _eventRunner.Exception += EventRunnerOnException;
    }

    public CancellationToken CancellationToken { get; }
    public event EventHandler? ConnectionLost;
    public event EventHandler<RpcException>? Exception;

    private void EventRunnerOnConnectionLost(object sender, EventArgs e)
    {
        ConnectionLost?.Invoke(sender, e);
    }

    private void EventRunnerOnException(object sender, RpcException e)
    {
        Exception?.Invoke(sender, e);
    }

    private async Task<bool> EventRunnerCallbackAsync(GrpcEventRunner<TStream> eventRunner,
        CancellationToken cancellationToken)
    {
        using var linkedToken = cancellationToken.Combine(CancellationToken);

        // The channel reports false only once its writer is completed.
        if (!await _messageChannel.Reader.WaitToReadAsync(linkedToken.Token))
        {
            return false;
        }

        // Read only once written, so a message whose write fails ends this connection and stays
        // first in the queue for the next one.
        _messageChannel.Reader.TryPeek(out var item);
        await eventRunner.InvokeAsync(this, item!, linkedToken.Token);
        _messageChannel.Reader.TryRead(out _);

        return true;
    }

    public async Task InvokeAsync(TStream e, CancellationToken cancellationToken = default)
    {
        using var linkedToken = cancellationToken.Combine(CancellationToken);

        try
        {
            // A message whose write is cancelled is dropped, and no error reaches the caller.
            await _messageChannel.Writer.WriteAsync(e, linkedToken.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task HandleConnectionAsync(IServerStreamWriter<TStream> responseStream,
        ServerCallContext context)
    {
        using var linkedToken = context.CancellationToken.Combine(CancellationToken);

        async Task OnEventAvailable(object sender, TStream e)
        {
            await responseStream.WriteAsync(e);
        }

        async Task ExecuteDataStreamingAsync()
        {
            await _eventRunner.EventRunner(linkedToken.Token);
        }

        // The writer is attached only for this call and detached afterwards, so messages for a
        // later call are not written to a finished stream.
        _eventRunner.EventAvailable += OnEventAvailable;
        try
        {
            // If the token is already cancelled, the task never starts, and the resulting
            // OperationCanceledException is caught below.
            await Task.Run(ExecuteDataStreamingAsync, linkedToken.Token);
        }
        catch (OperationCanceledException)
        {
        }

        _eventRunner.EventAvailable -= OnEventAvailable;
    }

    #region IDisposable

    private readonly GrpcEventRunner<TStream> _eventRunner;

    public void Dispose()
    {
        // Passing true makes the first exception from a registered cancellation callback propagate
        // at once.
        _cancellationTokenSource.Cancel(true);
        _eventRunner.ConnectionLost -= EventRunnerOnConnectionLost;
        _eventRunner.Exception -= EventRunnerOnException;
        _eventRunner.Dispose();
        _cancellationTokenSource.Dispose();
    }

    #endregion
}
