namespace Fentania.Shared.Extensions;

/// <summary>
/// Joins cancellation tokens so that a wait can be stopped by any of them.
/// </summary>
public static class CancellationTokenExtensions
{
    // The caller disposes the returned source, which cancels as soon as either token does.
    public static CancellationTokenSource Combine(this CancellationToken cancellationToken,
        CancellationToken otherToken)
    {
        return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, otherToken);
    }
}
