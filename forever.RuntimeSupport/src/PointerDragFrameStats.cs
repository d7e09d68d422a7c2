/*
 * Accumulates pointer-drag counts and timings per frame number, keeping only the frame being
 * recorded and the one before it.
 */
namespace forever.RuntimeSupport;

/// <summary>Frame-safe counters for ordinary pointer-drag proof diagnostics.</summary>
public sealed class PointerDragFrameStats
{
    public struct Sample
    {
        public int Drags, Dropped, Leaks;
        public double CycleMs, DispatchMs;
    }
    private int currentFrame = -1;
    private int lastFrame = -1;
    private Sample current;
    private Sample last;

    public void Record(int frame, bool dropped)
    {
        Roll(frame);
        current.Drags++;
        if (dropped) current.Dropped++;
    }

    /// <summary>Adds the time spent on one drag cycle to the frame.</summary>
    public void RecordCycle(int frame, double ms)
    {
        Roll(frame);
        if (ms > 0) current.CycleMs += ms;
    }

    public void RecordTail(int frame, bool dropped, double ms)
    {
        Roll(frame);
        if (dropped) current.Leaks++;
        else if (ms > 0) current.DispatchMs += ms;
    }

    public Sample ForFrame(int frame)
        => frame == currentFrame ? current : frame == lastFrame ? last : default;

    /// <summary>
    /// A new frame number moves current into last and starts current from zero, so ForFrame returns
    /// zeros for any older frame. When frames are skipped, last is simply the previously recorded
    /// frame.
    /// </summary>
    private void Roll(int frame)
    {
        if (frame == currentFrame) return;
        last = current;
        lastFrame = currentFrame;
        current = default;
        currentFrame = frame;
    }
}
