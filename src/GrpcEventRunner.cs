/*
 * Runs an asynchronous callback in a loop until it returns false, the runner is disposed or the
 * token is cancelled, and reports through events how the loop ended. The callback receives the
 * runner so it can pass each item to InvokeAsync, which runs EventAvailable handlers one call at a
 * time behind a single-slot semaphore. Cancellation and non-RPC exceptions raise ConnectionLost.
 * An RpcException raises Exception, with ConnectionLost first for Cancelled, DeadlineExceeded or
 * Unavailable, and raises nothing once the runner is disposed.
 */
using Grpc.Core;

namespace Fentania.Shared.Grpc;

public sealed class GrpcEventRunner<TEvent> : IDisposable
{
    private readonly Func<GrpcEventRunner<TEvent>, CancellationToken, Task<bool>> _runnerCallback;
    private SemaphoreSlim? _semaphore = new(1, 1);
    private bool _disposed;

    public GrpcEventRunner(Func<GrpcEventRunner<TEvent>, CancellationToken, Task<bool>> runnerCallback)
    {
        _runnerCallback = runnerCallback;
    }

    public event Func<object, TEvent, Task>? EventAvailable;
    public event EventHandler? ConnectionLost;
    public event EventHandler<RpcException>? Exception;

    private async Task EventRunnerLoop(CancellationToken cancellationToken)
    {
        // A callback result of false ends the loop normally, and EventRunner then raises no event.
        while (!_disposed)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!await _runnerCallback(this, cancellationToken))
            {
                break;
            }

            // Yields between passes so a callback that completes synchronously does not hold the
            // thread in a tight loop.
            await Task.Yield();
        }
    }

    public async Task EventRunner(CancellationToken cancellationToken)
    {
        try
        {
            await EventRunnerLoop(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
        catch (RpcException rpcException)
        {
            if (_disposed)
            {
                return;
            }

            switch (rpcException.Status.StatusCode)
            {
                case StatusCode.Cancelled:
                case StatusCode.DeadlineExceeded:
                case StatusCode.Unavailable:
                    ConnectionLost?.Invoke(this, EventArgs.Empty);
                    break;
            }

            Exception?.Invoke(this, rpcException);
        }
        catch (Exception)
        {
            // Any other failure, such as a handler's write to a closed stream, also ends the stream.
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task InvokeAsync(object sender, TEvent e, CancellationToken cancellationToken)
    {
        if (_disposed)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();

        var acquired = false;
        try
        {
            await (_semaphore?.WaitAsync(cancellationToken) ?? Task.CompletedTask);
            // Set only after the wait succeeds, so a cancelled wait skips the release. Releasing a
            // slot that was never acquired would push the count past its maximum of 1 and throw.
            acquired = true;

            if (EventAvailable is not null)
            {
                await EventAvailable(sender, e);
            }
        }
        finally
        {
            if (acquired)
            {
                _semaphore?.Release();
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _semaphore?.Dispose();
        _semaphore = null;
    }
}
