namespace OblaRo.Presentation;

// Names of the fixed backdrop groups this build knows. Groups are arbitrary strings, so the
// well-known ones get bare-name constants rather than a fixed enum.
internal static class BackdropGroupKeys
{
    // The spotlight.
    public const string Focus = "focus";
}
