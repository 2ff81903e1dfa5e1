/*
 * Wraps a manual-reset event so callers can block or await it with a millisecond timeout; once
 * Set, every wait returns true until Reset.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace CyneVik.Data;

/// <summary>
/// 可复位的等待事件（同步与异步等待）
/// </summary>
public class MyAsyncEventWaitHandle
{
    private readonly AsyncManualResetEvent _event = new();

    public void Set() => _event.Set();

    public void Reset() => _event.Reset();

    /// <summary>
    /// 等待事件，超时返回 false
    /// </summary>
    public bool WaitOne(int millisecondsTimeout) => WaitOneAsync(millisecondsTimeout).GetAwaiter().GetResult();

    /// <summary>
    /// 异步等待事件，超时返回 false
    /// </summary>
    public async Task<bool> WaitOneAsync(int millisecondsTimeout)
    {
        using var cts = new CancellationTokenSource(millisecondsTimeout);
        try
        {
            await _event.WaitAsync(cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // A timeout that fires just as Set runs still reports the event's state, so a timeout
            // of 0 returns the current state.
            return _event.IsSet;
        }
    }
}
