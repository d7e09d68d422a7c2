/*
 * Rate-limits diagnostic logging to at most limit messages per fixed window of windowSeconds,
 * spaced at least one second apart. Every refused call is counted in Suppressed until
 * TakeSuppressed returns and resets the count.
 */
using System;

namespace forever.RuntimeSupport
{
    public sealed class DiagnosticLogBudget
    {
        readonly int limit;
        readonly double windowSeconds;
        int emitted;
        public int Suppressed { get; private set; }
        double windowStart = double.NegativeInfinity;
        double last = double.NegativeInfinity;
        public DiagnosticLogBudget(int limit = 12, double windowSeconds = 60d)
        {
            if (limit <= 0 || windowSeconds <= 0d) throw new ArgumentOutOfRangeException("limit");
            this.limit = limit; this.windowSeconds = windowSeconds;
        }
        public bool TryAcquire(double now)
        {
            // Both timestamps start at negative infinity, so the first call opens a window and
            // passes the one-second spacing check.
            if (now - windowStart >= windowSeconds) { windowStart = now; emitted = 0; }
            if (now - last < 1d || emitted >= limit) { Suppressed++; return false; }
            emitted++; last = now; return true;
        }
        public int TakeSuppressed() { int value = Suppressed; Suppressed = 0; return value; }
    }
}
