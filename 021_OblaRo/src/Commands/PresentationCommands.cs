
/*
 * Gives callers one typed access point to presentation, playback, layout, navigation and
 * annotation-tool commands, so they never need to know where each command object is held. The
 * constructor keeps the ICommandManager it receives, and every member afterwards reads through
 * that manager's Commands collection. Most properties call Commands.Get<T>() with their own
 * interface type as T. GetToolCommand turns a PresentationTool value into either a command from
 * the Annotations group or one of this class's own ZoomTool, CropZoomTool or PanTool properties.
 * Nothing is cached, so each read performs a fresh lookup and the manager reference is the only
 * state the class holds.
 */
namespace OblaRo.Commands;

/// <summary>
/// Implements the <see cref="IPresentationCommands"/> interface.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPresentationCommands))]
public class PresentationCommands : IPresentationCommands
{
    /// <summary>
    /// The command manager is the only dependency and the only state. Every property and
    /// GetToolCommand reach their commands solely through it. Because the class is registered with
    /// a singleton creation policy, this single manager serves every consumer of
    /// IPresentationCommands.
    /// </summary>
    public PresentationCommands(ICommandManager commandManager)
    {
        CommandManager = commandManager;
    }

    /// <summary>
    /// Get-only, so it can be assigned only in the constructor and stays fixed afterwards. Because
    /// it is protected, a derived class can use the same manager to look up commands this class
    /// does not expose.
    /// </summary>
    protected ICommandManager CommandManager { get; }

    /// <summary>
    /// Gets the command to use for activating the specified annotation editing tool.
    /// </summary>
    public ICommand? GetToolCommand(OblaRo.Presentation.PresentationTool tool)
    {
        // Each arm reads its command when the method is called, so the result is whatever the
        // manager holds at that moment. Zoom, CropZoom and Pan go through this class's own
        // ZoomTool, CropZoomTool and PanTool properties, which use Commands.Get<T>(), rather than
        // through the Annotations group. Any PresentationTool value without an arm falls to the
        // discard and returns null, and so does a number cast to the enum that matches no member.
        // Callers must handle a null command. For example, Arrow returns Annotations.ArrowTool,
        // while an unlisted value returns null.
        return tool switch
               {
                   OblaRo.Presentation.PresentationTool.Arrow     => CommandManager.Commands.Annotations.ArrowTool,
                   OblaRo.Presentation.PresentationTool.Line      => CommandManager.Commands.Annotations.LineTool,
                   OblaRo.Presentation.PresentationTool.Freehand  => CommandManager.Commands.Annotations.FreehandTool,
                   OblaRo.Presentation.PresentationTool.Callout   => CommandManager.Commands.Annotations.CalloutTool,
                   OblaRo.Presentation.PresentationTool.Highlight => CommandManager.Commands.Annotations.HighlightTool,
                   OblaRo.Presentation.PresentationTool.Invert    => CommandManager.Commands.Annotations.InvertTool,
                   OblaRo.Presentation.PresentationTool.Ellipse   => CommandManager.Commands.Annotations.EllipseTool,
                   OblaRo.Presentation.PresentationTool.Rectangle => CommandManager.Commands.Annotations.RectangleTool,
                   OblaRo.Presentation.PresentationTool.Polyline  => CommandManager.Commands.Annotations.PolygonTool,
                   OblaRo.Presentation.PresentationTool.FilledEllipse => CommandManager.Commands.Annotations
                                                                           .FilledEllipseTool,
                   OblaRo.Presentation.PresentationTool.FilledRectangle => CommandManager.Commands.Annotations
                                                                            .FilledRectangleTool,
                   OblaRo.Presentation.PresentationTool.FilledPolygon => CommandManager.Commands.Annotations
                                                                           .FilledPolygonTool,
                   OblaRo.Presentation.PresentationTool.Select  => CommandManager.Commands.Annotations.SelectTool,
                   OblaRo.Presentation.PresentationTool.Text    => CommandManager.Commands.Annotations.TextTool,
                   OblaRo.Presentation.PresentationTool.Zoom    => ZoomTool,
                   OblaRo.Presentation.PresentationTool.CropZoom => CropZoomTool,
                   OblaRo.Presentation.PresentationTool.Focus   => CommandManager.Commands.Annotations.FocusTool,
                   OblaRo.Presentation.PresentationTool.Obscure => CommandManager.Commands.Annotations.ObscureTool,
                   OblaRo.Presentation.PresentationTool.Redact  => CommandManager.Commands.Annotations.RedactTool,
                   OblaRo.Presentation.PresentationTool.Pan     => PanTool,

                   _ => null
               };
    }

    #region IPresentationCommands

    /// <summary>
    /// Like every property in this region, this is expression-bodied. Each read calls
    /// Commands.Get&lt;T&gt;() again with the property's own interface type as T, and nothing is
    /// stored on this class. Two reads are two lookups, and whatever the manager returns is passed
    /// straight through.
    /// </summary>
    public ICollapseAllTreeNodesCommand CollapseAllTreeNodes =>
        CommandManager.Commands.Get<ICollapseAllTreeNodesCommand>();

    /// <summary>
    /// The three Blank properties each fetch a distinct command interface. A caller chooses between
    /// blanking the active pane, the presentation or video by which property it reads, because no
    /// argument is passed to the lookup.
    /// </summary>
    public OblaRo.Commands.Presentation.IBlankActivePaneCommand BlankActivePane =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IBlankActivePaneCommand>();

    public OblaRo.Commands.Presentation.IBlankPresentationCommand BlankPresentation =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IBlankPresentationCommand>();

    public OblaRo.Commands.Presentation.IBlankVideoCommand BlankVideo =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IBlankVideoCommand>();

    /// <summary>
    /// Starting and stopping are separate command types rather than one toggle. Code that needs
    /// both must read both properties, and each read is its own lookup.
    /// </summary>
    public OblaRo.Commands.Presentation.IStartPresentingCommand StartPresenting =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IStartPresentingCommand>();

    public OblaRo.Commands.Presentation.IStopPresentingCommand StopPresenting =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IStopPresentingCommand>();

    /// <summary>
    /// Each publish variant has its own interface type. Reading a given property is the only way to
    /// select a variant here, since Get&lt;T&gt;() receives no option or parameter.
    /// </summary>
    public OblaRo.Commands.Presentation.IPublishCommand Publish =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IPublishCommand>();

    public OblaRo.Commands.Presentation.IPublishAsTextCommand PublishAsText =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IPublishAsTextCommand>();

    public OblaRo.Commands.Presentation.IPublishWithoutLinkedMediaCommand
        PublishWithoutLinkedMedia => CommandManager.Commands
                                                   .Get<OblaRo.Commands.Presentation.IPublishWithoutLinkedMediaCommand>();

    /// <summary>
    /// Gets the IPublishFullCommand instance which publishes the currently publishable items to
    /// other profiles without restriction.
    /// </summary>
    public OblaRo.Commands.Presentation.IPublishFullCommand PublishFull =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IPublishFullCommand>();

    /// <summary>
    /// Fetched the same way as the other publish commands. The type alone decides which command
    /// comes back.
    /// </summary>
    public OblaRo.Commands.Presentation.IReversePublishCommand ReversePublish =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IReversePublishCommand>();

    /// <summary>
    /// PublishOnAir is a separate type from ToggleOnAir further down. Each is looked up on its own,
    /// and this class does not link them.
    /// </summary>
    public OblaRo.Commands.Presentation.IPublishOnAirCommand PublishOnAir =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IPublishOnAirCommand>();

    /// <summary>
    /// Returns the command by its interface type. Whether a floating display is already open is not
    /// checked here.
    /// </summary>
    public OblaRo.Commands.Presentation.IOpenFloatingDisplayCommand OpenFloatingDisplay =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IOpenFloatingDisplayCommand>();

    /// <summary>
    /// AddToTargetNotebook and AddL1MediaToTargetNotebook are distinct lookups. This class adds no
    /// relationship between them beyond exposing both.
    /// </summary>
    public OblaRo.Commands.Presentation.IAddToTargetNotebookCommand AddToTargetNotebook =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IAddToTargetNotebookCommand>();

    /// <summary>
    /// Gets the IAddL1MediaToTargetNotebookCommand instance which adds all of the active
    /// presentation's L1 media items to the current target notebook.
    /// </summary>
    public OblaRo.Commands.Presentation.IAddL1MediaToTargetNotebookCommand
        AddL1MediaToTargetNotebook => CommandManager.Commands
                                                    .Get<OblaRo.Commands.Presentation.IAddL1MediaToTargetNotebookCommand>();

    /// <summary>
    /// Setting the target notebook is its own command. This class enforces no order between setting
    /// a target and the add commands above, so any sequencing is left to the callers or the
    /// commands themselves.
    /// </summary>
    public OblaRo.Commands.Presentation.ISetTargetNotebookCommand SetTargetNotebook =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISetTargetNotebookCommand>();

    /// <summary>
    /// The three Toggle properties here each map to a separate interface. Reading one has no effect
    /// on the others.
    /// </summary>
    public OblaRo.Commands.Presentation.IToggleOnAirCommand ToggleOnAir =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IToggleOnAirCommand>();

    public OblaRo.Commands.Presentation.IToggleToolbarCommand ToggleToolbar =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IToggleToolbarCommand>();

    public OblaRo.Commands.Presentation.IToggleStatusCommand ToggleStatus =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IToggleStatusCommand>();

    /// <summary>
    /// Fetched by its interface type like the rest. The property only returns the command, and the
    /// viewer is changed only when the caller runs it.
    /// </summary>
    public OblaRo.Commands.Presentation.IClearViewerCommand ClearViewer =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IClearViewerCommand>();

    /// <summary>
    /// Nudge and rotate come in left and right pairs, each its own interface type. Direction is
    /// therefore chosen by which property is read, not by a parameter.
    /// </summary>
    public OblaRo.Commands.Presentation.INudgeLeftCommand NudgeLeft =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.INudgeLeftCommand>();

    public OblaRo.Commands.Presentation.INudgeRightCommand NudgeRight =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.INudgeRightCommand>();

    public OblaRo.Commands.Presentation.IRotateLeftCommand RotateLeft =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IRotateLeftCommand>();

    public OblaRo.Commands.Presentation.IRotateRightCommand RotateRight =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IRotateRightCommand>();

    /// <summary>
    /// The Model properties are four independent lookups covering clip, environment, render
    /// quality, render passes and layers. None of them depends on another being read first.
    /// </summary>
    public OblaRo.Commands.Presentation.ISelectModelClipCommand SelectModelClip =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISelectModelClipCommand>();

    public OblaRo.Commands.Presentation.ISelectModelEnvironmentCommand SelectModelEnvironment =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISelectModelEnvironmentCommand>();

    public OblaRo.Commands.Presentation.ISelectModelRenderQualityCommand SelectModelRenderQuality =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ISelectModelRenderQualityCommand>();

    public OblaRo.Commands.Presentation.IToggleModelRenderPassCommand ToggleModelRenderPass =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IToggleModelRenderPassCommand>();

    public OblaRo.Commands.Presentation.IToggleModelLayerCommand ToggleModelLayer =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IToggleModelLayerCommand>();

    /// <summary>
    /// SaveTreatment and SaveTreatment2 resolve to different interface types. Each read returns
    /// whichever command the manager holds for that exact type.
    /// </summary>
    public OblaRo.Commands.Presentation.ISaveTreatmentCommand SaveTreatment =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISaveTreatmentCommand>();

    /// <summary>
    /// Gets the ISaveTreatment2Command instance which will save the active annotation(s) as a
    /// Treatment within the active playlist.
    /// </summary>
    public OblaRo.Commands.Presentation.ISaveTreatment2Command SaveTreatment2 =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISaveTreatment2Command>();

    /// <summary>
    /// Updating is a separate command type from either save command, so callers pick save or update
    /// by property.
    /// </summary>
    public OblaRo.Commands.Presentation.IUpdateTreatmentCommand UpdateTreatment =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IUpdateTreatmentCommand>();

    /// <summary>
    /// From here, properties return types from the OblaRo.Commands.Playback namespace mixed with
    /// Presentation ones. The namespace in each type, not its place in this file, tells which group
    /// a command belongs to.
    /// </summary>
    public OblaRo.Commands.Playback.IPauseCommand Pause =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.IPauseCommand>();

    public OblaRo.Commands.Playback.IPlayCommand Play =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.IPlayCommand>();

    /// <summary>
    /// Pause2 and Play2 are distinct interface types from Pause and Play. Each pair is looked up
    /// separately and neither wraps the other here.
    /// </summary>
    public OblaRo.Commands.Playback.IPause2Command Pause2 =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.IPause2Command>();

    public OblaRo.Commands.Playback.IPlay2Command Play2 =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.IPlay2Command>();

    /// <summary>
    /// The four speed properties, fast and slow in each direction, are each their own type.
    /// Direction and rate are fixed by which property is read.
    /// </summary>
    public OblaRo.Commands.Playback.IFastForwardCommand FastForward =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.IFastForwardCommand>();

    public OblaRo.Commands.Playback.IFastReverseCommand FastReverse =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.IFastReverseCommand>();

    public OblaRo.Commands.Playback.ISlowForwardCommand SlowForward =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ISlowForwardCommand>();

    public OblaRo.Commands.Playback.ISlowReverseCommand SlowReverse =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ISlowReverseCommand>();

    /// <summary>
    /// Step sizes are encoded in the type names as Large and Medium for each direction, so each
    /// size is its own lookup rather than a parameter.
    /// </summary>
    public OblaRo.Commands.Playback.IStepForwardLargeCommand StepForwardLarge =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IStepForwardLargeCommand>();

    public OblaRo.Commands.Playback.IStepForwardMediumCommand StepForwardMedium =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IStepForwardMediumCommand>();

    public OblaRo.Commands.Playback.IStepBackwardLargeCommand StepBackwardLarge =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IStepBackwardLargeCommand>();

    public OblaRo.Commands.Playback.IStepBackwardMediumCommand StepBackwardMedium =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IStepBackwardMediumCommand>();

    /// <summary>
    /// The seek-to-begin and seek-to-end commands are separate types, and both are distinct from
    /// SeekToPosition further down.
    /// </summary>
    public OblaRo.Commands.Playback.ISeekToBeginCommand SeekToBegin =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ISeekToBeginCommand>();

    public OblaRo.Commands.Playback.ISeekToEndCommand SeekToEnd =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ISeekToEndCommand>();

    /// <summary>
    /// Frame stepping has two families, the plain ones and the 2 variants. All four are separate
    /// interface types fetched independently.
    /// </summary>
    public OblaRo.Commands.Playback.IFrameStepBackwardCommand FrameStepBackward =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IFrameStepBackwardCommand>();

    public OblaRo.Commands.Playback.IFrameStepForwardCommand FrameStepForward =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IFrameStepForwardCommand>();

    public OblaRo.Commands.Playback.IFrameStepBackward2Command FrameStepBackward2 =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IFrameStepBackward2Command>();

    public OblaRo.Commands.Playback.IFrameStepForward2Command FrameStepForward2 =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Playback.IFrameStepForward2Command>();

    /// <summary>
    /// Cue stepping forward and backward are separate lookups. They sit in the Playback namespace
    /// alongside the frame and step commands.
    /// </summary>
    public OblaRo.Commands.Playback.ICueStepForwardCommand CueStepForward =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ICueStepForwardCommand>();

    public OblaRo.Commands.Playback.ICueStepBackwardCommand CueStepBackward =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ICueStepBackwardCommand>();

    /// <summary>
    /// SaveClip and UpdateClip are separate types. The caller chooses between creating and updating
    /// by which property it reads.
    /// </summary>
    public OblaRo.Commands.Presentation.ISaveClipCommand SaveClip =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISaveClipCommand>();

    public OblaRo.Commands.Presentation.IUpdateClipCommand UpdateClip =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IUpdateClipCommand>();

    /// <summary>
    /// Copying and saving the canvas as an image are distinct commands. Both are in the
    /// Presentation namespace and are fetched with Get&lt;T&gt;().
    /// </summary>
    public OblaRo.Commands.Presentation.ICopyCanvasAsImageCommand CopyCanvasAsImage =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ICopyCanvasAsImageCommand>();

    public OblaRo.Commands.Presentation.ISaveCanvasAsImageCommand SaveCanvasAsImage =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ISaveCanvasAsImageCommand>();

    /// <summary>
    /// Caching a record and showing a record are separate command types, and this class imposes no
    /// call order between them.
    /// </summary>
    public OblaRo.Commands.Presentation.ICacheRecordCommand CacheRecord =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ICacheRecordCommand>();

    public OblaRo.Commands.Presentation.IShowPageCommand ShowPage =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowPageCommand>();

    public OblaRo.Commands.Presentation.IShowRecordCommand ShowRecord =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowRecordCommand>();

    /// <summary>
    /// Although it sits among presentation navigation commands, this property returns a Playback
    /// namespace type. It is fetched the same way as the others.
    /// </summary>
    public OblaRo.Commands.Playback.ISeekToPositionCommand SeekToPosition =>
        CommandManager.Commands.Get<OblaRo.Commands.Playback.ISeekToPositionCommand>();

    /// <summary>
    /// The L1 and L2 navigation properties each return their own interface type. Next, previous,
    /// first and last are chosen by property, not by argument.
    /// </summary>
    public OblaRo.Commands.Presentation.IShowNextL1MediaCommand ShowNextL1Media =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowNextL1MediaCommand>();

    public OblaRo.Commands.Presentation.IShowPreviousL1MediaCommand ShowPreviousL1Media =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowPreviousL1MediaCommand>();

    public OblaRo.Commands.Presentation.IShowFirstL2MediaCommand ShowFirstL2Media =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowFirstL2MediaCommand>();

    public OblaRo.Commands.Presentation.IShowLastL2MediaCommand ShowLastL2Media =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowLastL2MediaCommand>();

    public OblaRo.Commands.Presentation.IShowNextL2MediaCommand ShowNextL2Media =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowNextL2MediaCommand>();

    public OblaRo.Commands.Presentation.IShowPreviousL2MediaCommand ShowPreviousL2Media =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowPreviousL2MediaCommand>();

    /// <summary>
    /// The 2 variants for L2 navigation are different types from ShowNextL2Media and
    /// ShowPreviousL2Media. Each read returns whatever the manager maps to that exact type.
    /// </summary>
    public OblaRo.Commands.Presentation.IShowNextL2Media2Command ShowNextL2Media2 =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowNextL2Media2Command>();

    public OblaRo.Commands.Presentation.IShowPreviousL2Media2Command ShowPreviousL2Media2 =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowPreviousL2Media2Command>();

    /// <summary>
    /// The all-panes forms are separate types from the single-pane L2 commands above. Choosing this
    /// property rather than ShowNextL2Media is what selects the all-panes behaviour.
    /// </summary>
    public OblaRo.Commands.Presentation.IShowNextL2MediaInAllPanesCommand
        ShowNextL2MediaInAllPanes =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowNextL2MediaInAllPanesCommand>();

    public OblaRo.Commands.Presentation.IShowPreviousL2MediaInAllPanesCommand
        ShowPreviousL2MediaInAllPanes => CommandManager.Commands
                                                       .Get<OblaRo.Commands.Presentation.IShowPreviousL2MediaInAllPanesCommand>();

    /// <summary>
    /// Treatment, scene and history navigation each come as next and previous pairs. Every member
    /// of a pair is an independent lookup.
    /// </summary>
    public OblaRo.Commands.Presentation.IShowNextTreatmentCommand ShowNextTreatment =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowNextTreatmentCommand>();

    public OblaRo.Commands.Presentation.IShowPreviousTreatmentCommand ShowPreviousTreatment =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowPreviousTreatmentCommand>();

    public OblaRo.Commands.Presentation.IShowNextSceneCommand ShowNextScene =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowNextSceneCommand>();

    public OblaRo.Commands.Presentation.IShowPreviousSceneCommand ShowPreviousScene =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowPreviousSceneCommand>();

    public OblaRo.Commands.Presentation.IShowPreviousHistoryCommand ShowPreviousHistory =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IShowPreviousHistoryCommand>();

    public OblaRo.Commands.Presentation.IShowNextHistoryCommand ShowNextHistory =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IShowNextHistoryCommand>();

    /// <summary>
    /// SelectNextPane2 and SelectNextPane are distinct types. SelectPreviousPane has no 2
    /// counterpart in this class.
    /// </summary>
    public OblaRo.Commands.Presentation.ISelectNextPane2Command SelectNextPane2 =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ISelectNextPane2Command>();

    public OblaRo.Commands.Presentation.ISelectNextPaneCommand SelectNextPane =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ISelectNextPaneCommand>();

    public OblaRo.Commands.Presentation.ISelectPreviousPaneCommand SelectPreviousPane =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ISelectPreviousPaneCommand>();

    /// <summary>
    /// The layout properties select split direction, split with next page, full layout or swap
    /// purely by interface type. No layout state is kept here.
    /// </summary>
    public OblaRo.Commands.Presentation.ILayoutSplitHorizontalCommand LayoutSplitHorizontal =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ILayoutSplitHorizontalCommand>();

    public OblaRo.Commands.Presentation.ILayoutSplitHorizontalWithNextPageCommand
        LayoutSplitHorizontalWithNextPage => CommandManager.Commands
                                                           .Get<OblaRo.Commands.Presentation.ILayoutSplitHorizontalWithNextPageCommand>();

    public OblaRo.Commands.Presentation.ILayoutSplitVerticalCommand LayoutSplitVertical =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ILayoutSplitVerticalCommand>();

    public OblaRo.Commands.Presentation.ILayoutSplitVerticalWithNextPageCommand
        LayoutSplitVerticalWithNextPage => CommandManager.Commands
                                                         .Get<OblaRo.Commands.Presentation.ILayoutSplitVerticalWithNextPageCommand>();

    public OblaRo.Commands.Presentation.ILayoutFullCommand LayoutFull =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ILayoutFullCommand>();

    public OblaRo.Commands.Presentation.ILayoutSplitSwapCommand LayoutSplitSwap =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.ILayoutSplitSwapCommand>();

    public OblaRo.Commands.Presentation.ILayoutSplitSwap2Command LayoutSplitSwap2 =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.ILayoutSplitSwap2Command>();

    /// <summary>
    /// Editing the active pane's layout is one lookup and is separate from the fixed layouts above.
    /// </summary>
    public OblaRo.Commands.Presentation.IEditActivePaneLayoutCommand EditActivePaneLayout =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IEditActivePaneLayoutCommand>();

    /// <summary>
    /// The eight add-pane properties cover four directions, each relative to either the active pane
    /// or all panes. Every one is its own interface type.
    /// </summary>
    public OblaRo.Commands.Presentation.IAddPaneRightOfActivePaneCommand
        AddPaneRightOfActivePane => CommandManager.Commands
                                                  .Get<OblaRo.Commands.Presentation.IAddPaneRightOfActivePaneCommand>();

    public OblaRo.Commands.Presentation.IAddPaneLeftOfActivePaneCommand AddPaneLeftOfActivePane =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneLeftOfActivePaneCommand>();

    public OblaRo.Commands.Presentation.IAddPaneAboveActivePaneCommand AddPaneAboveActivePane =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneAboveActivePaneCommand>();

    public OblaRo.Commands.Presentation.IAddPaneBelowActivePaneCommand AddPaneBelowActivePane =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneBelowActivePaneCommand>();

    public OblaRo.Commands.Presentation.IAddPaneRightOfAllPanesCommand AddPaneRightOfAllPanes =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneRightOfAllPanesCommand>();

    public OblaRo.Commands.Presentation.IAddPaneLeftOfAllPanesCommand AddPaneLeftOfAllPanes =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneLeftOfAllPanesCommand>();

    public OblaRo.Commands.Presentation.IAddPaneAboveAllPanesCommand AddPaneAboveAllPanes =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneAboveAllPanesCommand>();

    public OblaRo.Commands.Presentation.IAddPaneBelowAllPanesCommand AddPaneBelowAllPanes =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IAddPaneBelowAllPanesCommand>();

    /// <summary>
    /// Adding a floating pane and removing the active pane are separate commands. This class does
    /// not track how many panes exist.
    /// </summary>
    public OblaRo.Commands.Presentation.IAddFloatingPaneCommand AddFloatingPane =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IAddFloatingPaneCommand>();

    public OblaRo.Commands.Presentation.IRemoveActivePaneCommand RemoveActivePane =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IRemoveActivePaneCommand>();

    /// <summary>
    /// GetToolCommand also returns this property for PresentationTool.Pan. Changing this lookup
    /// therefore changes both the direct property and the tool mapping.
    /// </summary>
    public OblaRo.Commands.Presentation.IPanToolCommand PanTool =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IPanToolCommand>();

    /// <summary>
    /// Page scrolling and text scrolling are separate up and down pairs, each fetched by its own
    /// interface type.
    /// </summary>
    public OblaRo.Commands.Presentation.IScrollDownCommand ScrollDown =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IScrollDownCommand>();

    public OblaRo.Commands.Presentation.IScrollUpCommand ScrollUp =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IScrollUpCommand>();

    public OblaRo.Commands.Presentation.IScrollTextDownCommand ScrollTextDown =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IScrollTextDownCommand>();

    public OblaRo.Commands.Presentation.IScrollTextUpCommand ScrollTextUp =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IScrollTextUpCommand>();

    /// <summary>
    /// This type comes from the Annotations namespace, but it is fetched with Get&lt;T&gt;() rather
    /// than from the Annotations group. GetToolCommand returns it for PresentationTool.CropZoom.
    /// </summary>
    public OblaRo.Commands.Annotations.ICropZoomToolCommand CropZoomTool =>
        CommandManager.Commands.Get<OblaRo.Commands.Annotations.ICropZoomToolCommand>();

    /// <summary>
    /// The four ZoomFull properties each select a different fit by type: full, full height, and
    /// full width at the top or at the bottom.
    /// </summary>
    public OblaRo.Commands.Presentation.IZoomFullCommand ZoomFull =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IZoomFullCommand>();

    public OblaRo.Commands.Presentation.IZoomFullHeightCommand ZoomFullHeight =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IZoomFullHeightCommand>();

    public OblaRo.Commands.Presentation.IZoomFullWidthAtTopCommand ZoomFullWidthAtTop =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IZoomFullWidthAtTopCommand>();

    public OblaRo.Commands.Presentation.IZoomFullWidthAtBottomCommand ZoomFullWidthAtBottom =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Presentation.IZoomFullWidthAtBottomCommand>();

    /// <summary>
    /// GetToolCommand returns this property for PresentationTool.Zoom, so this one lookup serves
    /// both the property and the tool mapping.
    /// </summary>
    public OblaRo.Commands.Presentation.IZoomToolCommand ZoomTool =>
        CommandManager.Commands.Get<OblaRo.Commands.Presentation.IZoomToolCommand>();

    /// <summary>
    /// Although it lives in the Annotations namespace, this command has no arm in GetToolCommand.
    /// It is reachable only through this property.
    /// </summary>
    public OblaRo.Commands.Annotations.IResetToolSettingsCommand ResetToolSettings =>
        CommandManager.Commands
                      .Get<OblaRo.Commands.Annotations.IResetToolSettingsCommand>();

    #endregion
}
