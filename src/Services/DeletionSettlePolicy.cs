using System.Diagnostics;

namespace MediaBridge.Services;

/// <summary>
/// Decides how long a destructive pass waits before continuing.
///
/// Complex selections wait a fixed 3 s. Ordinary selections sample the
/// removal targets every 100 ms from 200 ms on and finish after two
/// consecutive reads that find them absent, with a 3 s ceiling. The elapsed
/// time is returned.
/// </summary>
internal static class DeletionSettlePolicy
{
    /// <summary>
    /// Sleep and elapsed can be injected so the timing can be driven without real delays.
    /// </summary>
    internal static TimeSpan Wait(Func<bool> targetsAbsent, bool complex,
        Action<TimeSpan>? sleep = null, Func<TimeSpan>? elapsed = null)
    {
        var timer = Stopwatch.StartNew();
        elapsed ??= () => timer.Elapsed;
        sleep ??= duration => Thread.Sleep(duration);
        if (complex)
        {
            sleep(TimeSpan.FromSeconds(3));
            return elapsed();
        }

        var earliestCheck = TimeSpan.FromMilliseconds(200);
        var safetyLimit = TimeSpan.FromSeconds(3);
        var observations = 0;
        // A probe that never sees the targets absent stops at the 3 s ceiling instead of failing.
        while (elapsed() < safetyLimit)
        {
            if (elapsed() >= earliestCheck)
            {
                bool absent;
                try
                {
                    absent = targetsAbsent();
                }
                catch
                {
                    // A throwing probe counts as present and resets the run of absent reads.
                    absent = false;
                }

                // Absent reads must be consecutive: absent, present, absent leaves the count at 1.
                observations = absent ? observations + 1 : 0;
                if (observations >= 2) break;
            }

            sleep(TimeSpan.FromMilliseconds(100));
        }

        return elapsed();
    }
}
