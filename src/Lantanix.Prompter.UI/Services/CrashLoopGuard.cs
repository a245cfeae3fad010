using System;
using System.Collections.Generic;

namespace Lantanix.Prompter.UI.Services;

/// <summary>
/// Counts startups inside a time window, so the app can notice a crash loop.
/// </summary>
internal sealed class CrashLoopGuard
{
    private readonly int _limit;
    private readonly TimeSpan _window;
    private readonly Queue<DateTime> _recent = new();
    private readonly object _gate = new();

    public CrashLoopGuard(int limit, TimeSpan window)
    {
        if (limit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        _limit = limit;
        _window = window;
    }

    /// <summary>Records this startup; false once the window is full.</summary>
    public bool KeepRunning(DateTime nowUtc)
    {
        lock (_gate)
        {
            _recent.Enqueue(nowUtc);

            while (_recent.Count > 0 && nowUtc - _recent.Peek() > _window)
            {
                _recent.Dequeue();
            }

            return _recent.Count <= _limit;
        }
    }
}
