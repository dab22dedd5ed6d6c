namespace OblaRo.Interop;


// Global keyboard state, read through CGEventSourceKeyState.
//
// The CombinedSessionState = no event-tap permission needed; reports the physical keyboard
// as routed through WindowServer.
internal static class MacKeyboardState
{
    /// <summary>
    /// Full framework path so the loader finds CoreGraphics without a search path.
    /// </summary>
    private const string Lib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    // kCGEventSourceStateID - one of the listed values from CGEventSource.h.
    private const int kCGEventSourceStateCombinedSessionState = 0;

    // kVK_Space - virtual keycode for the space bar (matches macOS Carbon Events.h VK_Space).
    private const ushort kVK_Space = 49;

    private delegate byte KeyStateFn(int stateId, ushort keyCode);
    /// <summary>
    /// Resolved at type initialization; a missing symbol fails the first touch of this class.
    /// </summary>
    private static readonly KeyStateFn _keyState = Dlsym.Function<KeyStateFn>(Lib, "CGEventSourceKeyState");

    // Live read of the Space bar.
    public static bool IsSpaceDown() => _keyState(kCGEventSourceStateCombinedSessionState, kVK_Space) != 0;
}
