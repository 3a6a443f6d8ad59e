/*
 * Tracks the timing of one session's frames against a millisecond clock that can be injected and
 * otherwise reads a stopwatch started at construction; -1 in a field means unset.
 */
using System;
using System.Diagnostics;

namespace EllaRel.Windows;

internal sealed class SessionFrameClock
{
    private readonly Func<long> clock;
    private readonly Stopwatch lifetime = Stopwatch.StartNew();
    private long frame = -1, waiting = -1, started = -1;

    public SessionFrameClock(Func<long> elapsedMilliseconds = null) { clock = elapsedMilliseconds ?? (() => lifetime.ElapsedMilliseconds); }
    public long Timestamp => clock();
    public bool HasFrame => frame >= 0;
    /// <summary>
    /// A frame is fresh for under 5000 ms after Presented; a clock reading earlier than the frame
    /// counts as stale.
    /// </summary>
    public bool Fresh { get { var age = Timestamp - frame; return HasFrame && age >= 0 && age < 5000; } }
    /// <summary>
    /// The wait expires after 60000 ms without a frame, or at once if the clock reads earlier than
    /// when the wait began.
    /// </summary>
    public bool Expired { get { var age = Timestamp - waiting; return waiting >= 0 && (age < 0 || age >= 60000); } }
    public TimeSpan Duration => TimeSpan.FromMilliseconds(started < 0 ? 0 : Math.Max(0, Timestamp - started));
    public void Begin() { started = Timestamp; ExpectFrame(); }
    /// <summary>
    /// Keeps the first waiting time, so repeated calls do not restart the 60-second window.
    /// </summary>
    public void ExpectFrame() { frame = -1; if (waiting < 0) waiting = Timestamp; }
    public void Presented() { frame = Timestamp; waiting = -1; }
    public void Reset() { frame = waiting = started = -1; }
}
