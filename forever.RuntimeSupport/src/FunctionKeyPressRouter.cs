/*
 * Turns per-frame key observations for 15 keys into one-shot presses that count only on the frame
 * right after the press was seen. Observe records the frame of each down edge and ignores repeats
 * while the key is held. Consume clears the pending press and succeeds only at the observed frame
 * plus one.
 */
using System;

namespace forever.RuntimeSupport;

public sealed class FunctionKeyPressRouter
{
    public const int KeyCount = 15;

    private readonly bool[] held = new bool[KeyCount];
    private readonly int[] pendingFrame = new int[KeyCount];

    public FunctionKeyPressRouter()
    {
        Reset();
    }

    public void Observe(int key, bool down, int frame)
    {
        if (key < 0 || key >= KeyCount) {
            return;
        }

        if (!down) {
            held[key] = false;
            return;
        }

        if (held[key]) {
            return;
        }

        held[key] = true;
        pendingFrame[key] = frame;
    }

    public bool Consume(int key, int frame)
    {
        // For a press observed at frame 10, Consume at frame 10 returns false and keeps it
        // pending. At frame 11 it returns true, and at frame 12 it returns false and discards the
        // press.
        if (key < 0 || key >= KeyCount || pendingFrame[key] < 0 || pendingFrame[key] >= frame) {
            return false;
        }

        int observedFrame = pendingFrame[key];
        pendingFrame[key] = -1;
        return frame == observedFrame + 1;
    }

    public void Reset()
    {
        Array.Clear(held, 0, held.Length);
        for (int key = 0; key < pendingFrame.Length; key++) {
            pendingFrame[key] = -1;
        }
    }
}
