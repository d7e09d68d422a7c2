namespace forever.RuntimeSupport;

/// <summary>Which mouse-up events may complete one pointer inventory drag.</summary>
public static class PointerDragEventGate
{
    /// <summary>Whether a mouse-up in play, outside any control or window, drops the dragged item.</summary>
    public static bool ShouldDrop(bool play, int hotControl, bool windowInteracting,
        bool pointerOverWindow)
        => play && hotControl == 0 && !windowInteracting && !pointerOverWindow;
}
