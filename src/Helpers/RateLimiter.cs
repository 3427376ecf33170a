/*
 * Limits callers to a set number of passes per sliding time window, 190 per minute unless given.
 * WaitAsync records a timestamp for each caller it lets through. When the window is full, it
 * releases the semaphore, sleeps until the oldest timestamp ages out, and then retries. Sleeping
 * callers therefore do not block others from checking. The semaphore guards the timestamp queue,
 * and PruneExpired keeps that queue to entries newer than the window.
 */
using System.Threading;

namespace telmerel.PantographManager.Helpers;

public class RateLimiter
{
    private readonly int _maxRequests;
    private readonly TimeSpan _window;
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly Queue<DateTime> _requestTimestamps = new();

    public RateLimiter(int maxRequests = 190, TimeSpan? window = null)
    {
        _maxRequests = maxRequests;
        _window = window ?? TimeSpan.FromMinutes(1);
    }

    public async Task WaitAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await _semaphore.WaitAsync(cancellationToken);
            var held = true;
            try
            {
                PruneExpired();

                if (_requestTimestamps.Count < _maxRequests)
                {
                    _requestTimestamps.Enqueue(DateTime.UtcNow);
                    return;
                }

                var oldest = _requestTimestamps.Peek();
                // Example: in a 60-second window, an oldest pass 50 seconds ago gives a 10-second
                // wait.
                var waitTime = oldest + _window - DateTime.UtcNow;
                if (waitTime > TimeSpan.Zero)
                {
                    _semaphore.Release();
                    held = false;
                    await Task.Delay(waitTime, cancellationToken);
                    continue;
                }

                PruneExpired();
                _requestTimestamps.Enqueue(DateTime.UtcNow);
                return;
            }
            finally
            {
                // Releases only if this caller still holds it, because the wait branch already
                // released it before sleeping and another caller may hold it now.
                if (held)
                    _semaphore.Release();
            }
        }
    }

    private void PruneExpired()
    {
        var cutoff = DateTime.UtcNow - _window;
        while (_requestTimestamps.Count > 0 && _requestTimestamps.Peek() < cutoff)
            _requestTimestamps.Dequeue();
    }
}
