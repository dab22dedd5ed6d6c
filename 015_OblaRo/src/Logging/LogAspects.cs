namespace OblaRo.Logging;

/// <summary>
/// Defines the various features that can live within the system as unique concerns - generally in order to control logging about that concern.
/// These are defined in a hierarchy, based on the 2 segments before the first "_".  For example "App_Bob" is a different aspect from "Fish_Bob", but they're still
/// nested within an umbrella of similarity. The main difference is in how they are logged, as there will be different logging settings for each.
/// Also they modify the way the log message looks, as the Feature value becomes a column within each log message.
/// </summary>
public static class LogAspects {
    /// <summary>
    /// Lists every enum value in declaration order, so new aspects join automatically.
    /// </summary>
    public static IReadOnlyList<LogAspect> All { get; } = Enum.GetValues<LogAspect>();

    /// <summary>
    /// The smallest preset, holding only app lifecycle and notifications.
    /// </summary>
    public static IReadOnlyList<LogAspect> App { get; } = [LogAspect.App_Lifecycle, LogAspect.App_Notification];

    /// <summary>
    /// Covers app, command, case, guard and record activity, and leaves out media and presentation.
    /// </summary>
    public static IReadOnlyList<LogAspect> Basic { get; } =
    [
        LogAspect.App_Lifecycle, LogAspect.App_Events, LogAspect.App_Notification,
        LogAspect.Command_Execution,
        LogAspect.Case_Lifecycle,
        LogAspect.Guard_AssertionFailures, LogAspect.Guard_ThrownErrors, LogAspect.Guard_UnhandledErrors,
        LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete
    ];

    /// <summary>
    /// Basic plus media and presentation aspects. Keep the shared part in step with Basic by hand,
    /// since neither list is built from the other.
    /// </summary>
    public static IReadOnlyList<LogAspect> DebugLogDefaults { get; } =
    [
        LogAspect.App_Lifecycle, LogAspect.App_Events, LogAspect.App_Notification,
        LogAspect.Command_Execution,
        LogAspect.Case_Lifecycle,
        LogAspect.Guard_AssertionFailures, LogAspect.Guard_ThrownErrors, LogAspect.Guard_UnhandledErrors,
        LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete,
        LogAspect.Media_Lifecycle, LogAspect.Media_Playback,
        LogAspect.Presentation_DisplaySetup, LogAspect.Presentation_Modes, LogAspect.Presentation_Scene_Playback
    ];

    /// <summary>
    /// The CaseActivity lists select which aspects count as case activity. CaseActivity_All must
    /// equal the union of the two lists above it, maintained by hand.
    /// </summary>
    public static IReadOnlyList<LogAspect> CaseActivity_DatabaseChanges { get; } =
    [
        LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete
    ];

    public static IReadOnlyList<LogAspect> CaseActivity_CommandExecution { get; } =
    [ LogAspect.Command_Execution ];

    public static IReadOnlyList<LogAspect> CaseActivity_All { get; } =
    [
        LogAspect.Command_Execution,
        LogAspect.Record_Create, LogAspect.Record_Update, LogAspect.Record_Delete
    ];
}
