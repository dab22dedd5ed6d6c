/*
 * Gathers the presentation surface's commands into one contract, so a consumer gets a command by
 * property instead of building it. Each property returns its own command interface, while
 * GetToolCommand returns a plain ICommand chosen by a PresentationTool value. The region labels
 * alternate between presentation and playback more than once, so a member's kind cannot be read
 * from the first region it falls under. Search the whole interface before adding a member.
 */
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Commands.Playback;
using OblaRo.Commands.Presentation;
using OblaRo.Presentation;

namespace OblaRo.Commands
{
    public interface IPresentationCommands
    {
        /// <summary>
        /// Maps a tool to a command at run time; callers receive only ICommand and must cast to
        /// reach any narrower interface.
        /// </summary>
        ICommand GetToolCommand(PresentationTool tool);

        #region Presentation commands

        /// <summary>
        /// Blanking, start, stop and floating-display commands, each behind its own interface type.
        /// </summary>
        IBlankActivePaneCommand BlankActivePane { get; }
        IBlankPresentationCommand BlankPresentation { get; }
        IBlankVideoCommand BlankVideo { get; }
        IStopPresentingCommand StopPresenting { get; }
        IOpenFloatingDisplayCommand OpenFloatingDisplay { get; }
        IStartPresentingCommand StartPresenting { get; }

        /// <summary>
        /// Publishing variants, each typed separately so a binding can target one variant.
        /// </summary>
        IPublishCommand Publish { get; }
        IPublishWithoutLinkedMediaCommand PublishWithoutLinkedMedia { get; }
        IPublishAsTextCommand PublishAsText { get; }
        IPublishFullCommand PublishFull { get; }
        IReversePublishCommand ReversePublish { get; }
        IPublishOnAirCommand PublishOnAir { get; }
        /// <summary>
        /// Notebook commands: two add commands, one of them for L1 media, and a setter for the
        /// target notebook.
        /// </summary>
        IAddToTargetNotebookCommand AddToTargetNotebook { get; }
        IAddL1MediaToTargetNotebookCommand AddL1MediaToTargetNotebook { get; }
        ISetTargetNotebookCommand SetTargetNotebook { get; }

        /// <summary>
        /// Commands to toggle on-air, toolbar and status, plus one to clear the viewer.
        /// </summary>
        IToggleOnAirCommand ToggleOnAir { get; }
        IToggleToolbarCommand ToggleToolbar { get; }
        IToggleStatusCommand ToggleStatus { get; }
        IClearViewerCommand ClearViewer { get; }

        /// <summary>
        /// Each split direction has a with-next-page variant, and the swap has two numbered
        /// variants.
        /// </summary>
        ILayoutSplitHorizontalCommand LayoutSplitHorizontal { get; }
        ILayoutSplitHorizontalWithNextPageCommand LayoutSplitHorizontalWithNextPage { get; }
        ILayoutSplitVerticalCommand LayoutSplitVertical { get; }
        ILayoutSplitVerticalWithNextPageCommand LayoutSplitVerticalWithNextPage { get; }
        ILayoutSplitSwapCommand LayoutSplitSwap { get; }
        ILayoutSplitSwap2Command LayoutSplitSwap2 { get; }
        ILayoutFullCommand LayoutFull { get; }
        IEditActivePaneLayoutCommand EditActivePaneLayout { get; }

        /// <summary>
        /// Pane insertion comes in two sets of four directions, relative to the active pane or to
        /// all panes, plus a floating pane; RemoveActivePane is the only removal command.
        /// </summary>
        IAddPaneRightOfActivePaneCommand AddPaneRightOfActivePane { get; }
        IAddPaneLeftOfActivePaneCommand AddPaneLeftOfActivePane { get; }
        IAddPaneAboveActivePaneCommand AddPaneAboveActivePane { get; }
        IAddPaneBelowActivePaneCommand AddPaneBelowActivePane { get; }
        IAddPaneRightOfAllPanesCommand AddPaneRightOfAllPanes { get; }
        IAddPaneLeftOfAllPanesCommand AddPaneLeftOfAllPanes { get; }
        IAddPaneAboveAllPanesCommand AddPaneAboveAllPanes { get; }
        IAddPaneBelowAllPanesCommand AddPaneBelowAllPanes { get; }
        IAddFloatingPaneCommand AddFloatingPane { get; }
        IRemoveActivePaneCommand RemoveActivePane { get; }

        /// <summary>
        /// Nudge and rotate each have a left and a right command.
        /// </summary>
        INudgeLeftCommand NudgeLeft { get; }
        INudgeRightCommand NudgeRight { get; }
        IRotateLeftCommand RotateLeft { get; }
        IRotateRightCommand RotateRight { get; }

        /// <summary>
        /// Model viewing commands: three selectors and two toggles.
        /// </summary>
        ISelectModelClipCommand SelectModelClip { get; }
        ISelectModelEnvironmentCommand SelectModelEnvironment { get; }
        ISelectModelRenderQualityCommand SelectModelRenderQuality { get; }
        IToggleModelRenderPassCommand ToggleModelRenderPass { get; }
        IToggleModelLayerCommand ToggleModelLayer { get; }

        /// <summary>
        /// Saving a treatment has two numbered variants, with updating kept as a separate command.
        /// </summary>
        ISaveTreatmentCommand SaveTreatment { get; }
        ISaveTreatment2Command SaveTreatment2 { get; }
        IUpdateTreatmentCommand UpdateTreatment { get; }

        #endregion

        #region Playback commands

        /// <summary>
        /// Numbered variants such as Play2 and Pause2 have their own interface types and are
        /// separate members from Play and Pause.
        /// </summary>
        IPauseCommand Pause { get; }
        IPlayCommand Play { get; }
        IPause2Command Pause2 { get; }
        IPlay2Command Play2 { get; }
        IFastForwardCommand FastForward { get; }
        IFastReverseCommand FastReverse { get; }
        ISlowForwardCommand SlowForward { get; }
        ISlowReverseCommand SlowReverse { get; }
        /// <summary>
        /// Stepping comes in large and medium sizes for each direction.
        /// </summary>
        IStepForwardLargeCommand StepForwardLarge { get; }
        IStepForwardMediumCommand StepForwardMedium { get; }
        IStepBackwardLargeCommand StepBackwardLarge { get; }
        IStepBackwardMediumCommand StepBackwardMedium { get; }
        ISeekToBeginCommand SeekToBegin { get; }
        ISeekToEndCommand SeekToEnd { get; }
        /// <summary>
        /// Frame stepping has a plain pair and a numbered pair of commands.
        /// </summary>
        IFrameStepForwardCommand FrameStepForward { get; }
        IFrameStepBackwardCommand FrameStepBackward { get; }
        IFrameStepForward2Command FrameStepForward2 { get; }
        IFrameStepBackward2Command FrameStepBackward2 { get; }
        ICueStepForwardCommand CueStepForward { get; }
        ICueStepBackwardCommand CueStepBackward { get; }

        #endregion

        #region Presentation commands

        /// <summary>
        /// Clip, canvas-image, cache and show commands, placed in a second presentation region.
        /// </summary>
        ISaveClipCommand SaveClip { get; }
        IUpdateClipCommand UpdateClip { get; }
        ICopyCanvasAsImageCommand CopyCanvasAsImage { get; }
        ISaveCanvasAsImageCommand SaveCanvasAsImage { get; }
        ICacheRecordCommand CacheRecord { get; }
        IShowPageCommand ShowPage { get; }
        IShowRecordCommand ShowRecord { get; }

        #endregion

        #region Playback commands

        /// <summary>
        /// Seeking to a position sits in its own playback region, apart from SeekToBegin and
        /// SeekToEnd.
        /// </summary>
        ISeekToPositionCommand SeekToPosition { get; }

        #endregion

        #region Presentation commands

        /// <summary>
        /// L1 media moves only to the next or previous item, while L2 media also has first, last,
        /// numbered and all-pane variants.
        /// </summary>
        IShowNextL1MediaCommand ShowNextL1Media { get; }
        IShowPreviousL1MediaCommand ShowPreviousL1Media { get; }
        IShowFirstL2MediaCommand ShowFirstL2Media { get; }
        IShowLastL2MediaCommand ShowLastL2Media { get; }
        IShowNextL2MediaCommand ShowNextL2Media { get; }
        IShowNextL2Media2Command ShowNextL2Media2 { get; }
        IShowPreviousL2MediaCommand ShowPreviousL2Media { get; }
        IShowPreviousL2Media2Command ShowPreviousL2Media2 { get; }
        IShowNextL2MediaInAllPanesCommand ShowNextL2MediaInAllPanes { get; }
        IShowPreviousL2MediaInAllPanesCommand ShowPreviousL2MediaInAllPanes { get; }
        /// <summary>
        /// Treatment and scene navigation each have a next and a previous command.
        /// </summary>
        IShowNextTreatmentCommand ShowNextTreatment { get; }
        IShowPreviousTreatmentCommand ShowPreviousTreatment { get; }
        IShowNextSceneCommand ShowNextScene { get; }
        IShowPreviousSceneCommand ShowPreviousScene { get; }

        /// <summary>
        /// Pane selection has two forward commands and one backward command.
        /// </summary>
        ISelectNextPaneCommand SelectNextPane { get; }
        ISelectNextPane2Command SelectNextPane2 { get; }
        ISelectPreviousPaneCommand SelectPreviousPane { get; }

        IShowPreviousHistoryCommand ShowPreviousHistory { get; }
        IShowNextHistoryCommand ShowNextHistory { get; }

        /// <summary>
        /// Viewing tools: pan, scrolling for content and for text, crop-zoom and zoom tools, and
        /// four zoom-fit commands.
        /// </summary>
        IPanToolCommand PanTool { get; }
        IScrollDownCommand ScrollDown { get; }
        IScrollUpCommand ScrollUp { get; }
        IScrollTextDownCommand ScrollTextDown { get; }
        IScrollTextUpCommand ScrollTextUp { get; }
        ICropZoomToolCommand CropZoomTool { get; }
        IZoomFullCommand ZoomFull { get; }
        IZoomFullHeightCommand ZoomFullHeight { get; }
        IZoomFullWidthAtTopCommand ZoomFullWidthAtTop { get; }
        IZoomFullWidthAtBottomCommand ZoomFullWidthAtBottom { get; }
        IZoomToolCommand ZoomTool { get; }

        /// <summary>
        /// ResetToolSettings is the only reset command in the interface.
        /// </summary>
        IResetToolSettingsCommand ResetToolSettings { get; }

        #endregion
    }
}
