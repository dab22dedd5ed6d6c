/*
 * Backs the presentation preferences page: it keeps an editable copy of the presentation settings
 * in its own fields and moves values between those fields and the application settings object. The
 * constructor fills the option lists, and their order later decides the fallback choices. Reload
 * reads ViewModelContext.AppSettings.Presentation through the property setters, which clamp
 * numbers and raise change notices. SaveChanges writes the fields back into that same object
 * through SaveChangesInternal, and IsDirty runs SaveChangesInternal on a clone and compares the
 * clone with the original. The Handle...DefaultClick methods reset one group of fields from
 * GetDefaults or from Constants, and the colour-preset rows are the hotkey rows taken from
 * ViewModelContext.Hotkeys.
 */
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Preferences
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IPresentationPreferencesViewModel))]
    public sealed class PresentationPreferencesViewModel : PreferencesSettingsViewModelBase, IPresentationPreferencesViewModel
    {
        /// <summary>
        /// Called once per EditHotkey run to get a fresh editor; the editor is not kept after its
        /// dialog closes.
        /// </summary>
        private readonly Func<IEditHotkeyViewModel> _editHotkeyModelFactory;
        private Option<PresentationTransitionKind> _selectedTransitionKind;
        /// <summary>
        /// Transition length in seconds. The setter keeps it inside the static minimum and maximum
        /// and rounds it to three decimals, and LoadTransitionOptions and SaveChangesInternal
        /// convert it to and from a TimeSpan.
        /// </summary>
        private decimal _transitionDurationSeconds;
        /// <summary>
        /// A three-way choice that SaveChangesInternal splits into the two boolean settings
        /// UseDoubleClickToEraseAnnotations and IsToolRequiredToDoubleClickToErase.
        /// </summary>
        private Option<DoubleClickToEraseMode> _doubleClickToErase;
        private Option<PresentationPlaybackMode> _selectedPlaybackMode;
        private Option<ScrubPreviewSize> _selectedViewerScrubPreview;
        private Option<ScrubPreviewSize> _selectedPresentationScrubPreview;
        private float _splitScreenGap;
        private float _scrollingPageGap;
        private float _nudgeDegrees;
        private bool _showErrors;
        private bool _showStatusBarOnLaunch;
        private bool _showToolbarOnLaunch;
        /// <summary>
        /// Holds the inverse of the settings' IsRenderCacheEnabled flag, as filled by Reload.
        /// </summary>
        private bool _isPresentationRenderCacheDisabled;
        private bool _showDebugOverlays;
        private float _renderQuality;
        private int _presentationMaxVerticalResolution;
        private int _mediaMaxPixelCount;
        /// <summary>
        /// Kept apart from _statusBarPlaybackTime: when it is false, saving writes
        /// StatusBarPlaybackTimeMode.None whatever option is selected.
        /// </summary>
        private bool _showPlaybackTimeInStatusBar;
        private Option<StatusBarPlaybackTimeMode> _statusBarPlaybackTime;
        private int _presentationUndoHistory;
        /// <summary>
        /// The border colour as text. It is parsed only on save, and text that Color.TryParse
        /// rejects leaves the stored border as it was.
        /// </summary>
        private string _presentationBorderColorHex;
        private float _framesPerSecond;
        private bool _useSceneTransitions;
        private bool _useMediaTransitions;
        private bool _isToolbarDocked;
        private Option<Side> _selectedToolbarPosition;
        private Option<StatusBarPosition> _selectedStatusBarPosition;
        private float _statusBarTextFontSize;
        private bool _isStatusBarTextBold;
        private Color _statusBarTextColor;
        private float _statusBarTextOpacity;
        private bool _confirmWhenClosingPresentation;
#pragma warning disable SA1515
        /// <summary>
        /// Backs StatusBarHideIdWhenPlaybackTimeShown, so true means the ID is hidden, whatever the
        /// field name suggests.
        /// </summary>
        private bool _statusBarShowID;
#pragma warning restore SA1515
        private bool _statusBarShowMilliseconds;
        /// <summary>
        /// Backs RedactToolColor, which is loaded from and saved to the redact tool's fill colour.
        /// </summary>
        private Color _redactToolDefaultColor;
#pragma warning disable SA1515
        /// <summary>
        /// Backs CaptureVerticalResolution, which its setter keeps between 0 and 8192.
        /// </summary>
        private int _captureVerticalResolution;
#pragma warning restore SA1515
        private bool _statusBarShowAudiovisualName;
        private bool _isHotkeyRequiredForScrolling;
        /// <summary>
        /// Backs StatusBarShowDesignationSceneId.
        /// </summary>
        private bool _statusBarShowDesignationId;
        private Color _backgroundColor;
        /// <summary>
        /// Null when no image is chosen. The setter turns empty or whitespace text into null, so
        /// HasBackgroundImage and the label only have to test for null.
        /// </summary>
        private string _backgroundImageFileName;
        private Option<PresentationBackgroundFit> _selectedBackgroundFit;
        private Option<PresentationBackgroundViewerMode> _selectedBackgroundViewerMode;

        /// <summary>
        /// Fills only the fixed option lists. The selections stay null and the values stay at their
        /// type defaults until Reload or a default handler runs.
        /// </summary>
        public PresentationPreferencesViewModel(
            Func<IEditHotkeyViewModel> editHotkeyModelFactory,
            IPreferencesViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName = "Presentation";

            _editHotkeyModelFactory = editHotkeyModelFactory;

            // The order of each list matters, because lookups fall back to FirstOrDefault or
            // LastOrDefault. AllowAll, the first entry here, is what an unmatched playback mode
            // turns into in Reload and in HandlePlaybackModeDefaultClick.
            PlaybackModeOptions.SetItems(
            [
                Option.Create("Allow playback everywhere", PresentationPlaybackMode.AllowAll),
                Option.Create("Route playback hotkeys to presentation", PresentationPlaybackMode.RouteHotkeysToPresentation),
                Option.Create("Restrict playback to presentation only", PresentationPlaybackMode.PreventOutsidePresentation)
            ]);

            // There is only one entry, so every transition-kind lookup ends on CrossFade, whether
            // it matches or falls back.
            TransitionKindOptions.SetItems([Option.Create("Cross-fade", PresentationTransitionKind.CrossFade)]);

            // The first entry, Off, is the fallback for both scrub-preview selections when a
            // stored size has no entry.
            ScrubPreviewOptions.SetItems(
            [
                Option.Create("Off", ScrubPreviewSize.Off),
                Option.Create("Small", ScrubPreviewSize.Small),
                Option.Create("Large", ScrubPreviewSize.Large)
            ]);

            // Scale is the last entry, and LoadBackground falls back with LastOrDefault, so an
            // unmatched stored fit shows as Scale.
            BackgroundFitOptions.SetItems(
            [
                Option.Create("Center (actual size)", PresentationBackgroundFit.Center),
                Option.Create("Stretch to fill", PresentationBackgroundFit.Stretch),
                Option.Create("Scale to fill (keep proportions)", PresentationBackgroundFit.Scale)
            ]);

            // WhenAnyMediaShown is the first entry and is LoadBackground's fallback for an
            // unmatched viewer mode.
            BackgroundViewerModeOptions.SetItems(
            [
                Option.Create("When any media is shown", PresentationBackgroundViewerMode.WhenAnyMediaShown),
                Option.Create("Only when presentation is open", PresentationBackgroundViewerMode.WhenPresenting),
                Option.Create("Only when presenting On-Air", PresentationBackgroundViewerMode.WhenOnAir)
            ]);

            // Each mode must appear exactly once. Reload and HandleAnnotationsDefaultClick pick
            // these entries with Single, which throws when a mode is missing or listed twice.
            DoubleClickToEraseOptions.SetItems(
            [
                Option.Create("Always allow", DoubleClickToEraseMode.Always),
                Option.Create("Only when annotation tool is active", DoubleClickToEraseMode.WhenSameToolIsSelected),
                Option.Create("Never", DoubleClickToEraseMode.Never)
            ]);

            // There is no entry for StatusBarPlaybackTimeMode.None; that state is carried by
            // ShowPlaybackTimeInStatusBar. A stored None therefore makes the lookups fall back to
            // the last entry, Remaining.
            StatusBarPlaybackTimeOptions.SetItems(
            [
                Option.Create("Elapsed time", StatusBarPlaybackTimeMode.Elapsed),
                Option.Create("Remaining time", StatusBarPlaybackTimeMode.Remaining)
            ]);

            // TopLeft comes first, which matches both the FirstOrDefault fallback on load and the
            // TopLeft that SaveChangesInternal writes when nothing is selected.
            var statusBarPositions = ReadOnlyArray.AsReadOnlyArray(
            [
                Option.Create("Top Left", StatusBarPosition.TopLeft),
                Option.Create("Top Center", StatusBarPosition.TopCenter),
                Option.Create("Top Right", StatusBarPosition.TopRight),

                Option.Create("Bottom Left", StatusBarPosition.BottomLeft),
                Option.Create("Bottom Center", StatusBarPosition.BottomCenter),
                Option.Create("Bottom Right", StatusBarPosition.BottomRight),
            ]);

            // The return value of SetItems is not needed here.
            _ = StatusBarPositionPresets.SetItems(statusBarPositions);

            // Top comes first, which agrees with the Side.Top fallback used on save.
            var toolbarPositions = ReadOnlyArray.AsReadOnlyArray(
            [
                Option.Create("Top", Side.Top),
                Option.Create("Bottom", Side.Bottom)
            ]);

            _ = ToolbarPositionPresets.SetItems(toolbarPositions);

            // Only ColorPresets and the two position lists are passed here; the other option lists
            // are not.
            SetViewSynchronizationEnabled(ColorPresets, true);
            SetViewSynchronizationEnabled(StatusBarPositionPresets, true);
            SetViewSynchronizationEnabled(ToolbarPositionPresets, true);
        }

        /// <summary>
        /// The option lists are created empty and filled once in the constructor. Each Selected...
        /// property holds one of their entries, or null.
        /// </summary>
        public Options<PresentationTransitionKind> TransitionKindOptions { get; } = [];

        public Options<DoubleClickToEraseMode> DoubleClickToEraseOptions { get; } = [];

        public Options<PresentationPlaybackMode> PlaybackModeOptions { get; } = [];

        public Options<ScrubPreviewSize> ScrubPreviewOptions { get; } = [];
        public Options<PresentationBackgroundFit> BackgroundFitOptions { get; } = [];
        public Options<PresentationBackgroundViewerMode> BackgroundViewerModeOptions { get; } = [];

        public Options<StatusBarPlaybackTimeMode> StatusBarPlaybackTimeOptions { get; } = [];

        /// <summary>
        /// The rows are the colour-preset hotkey rows from ViewModelContext.Hotkeys, and Reload and
        /// HandleAnnotationsDefaultClick replace them. Row index i pairs with index i of the
        /// settings' ColorPresets array.
        /// </summary>
        public ObservableList<CommandHotkeyViewModel> ColorPresets { get; } = [];

        public Options<StatusBarPosition> StatusBarPositionPresets { get; } = [];

        public Options<Side> ToolbarPositionPresets { get; } = [];

        /// <summary>
        /// Finds the option whose value equals the default playback mode; the null-conditional
        /// skips null entries. If nothing matches, the first option, AllowAll, is chosen.
        /// </summary>
        public async Task HandlePlaybackModeDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            SelectedPlaybackMode = PlaybackModeOptions.FirstOrDefault(pbm => pbm?.Value == ps.PlaybackMode)
                ?? PlaybackModeOptions.FirstOrDefault();
        }

        /// <summary>
        /// Resets the viewer and presentation scrub-preview selections separately; each falls back
        /// to Off when the default size has no entry.
        /// </summary>
        public async Task HandleWaveformDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            SelectedViewerScrubPreview = ScrubPreviewOptions.FirstOrDefault(o => o?.Value == ps.ViewerScrubPreview)
                ?? ScrubPreviewOptions.FirstOrDefault();

            SelectedPresentationScrubPreview = ScrubPreviewOptions.FirstOrDefault(
                    o => o?.Value == ps.PresentationScrubPreview)
                ?? ScrubPreviewOptions.FirstOrDefault();
        }

        /// <summary>
        /// Resets toolbar visibility, position and docking from the defaults.
        /// </summary>
        public async Task HandleToolbarDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            ShowToolbarOnLaunch = ps.PresentationToolbarSettings.IsVisible;

            SelectedToolbarPosition = ToolbarPositionPresets.FirstOrDefault(
                    o => ps.PresentationToolbarSettings.Position == o?.Value)
                ?? ToolbarPositionPresets.FirstOrDefault();

            // Docked is the inverse of the defaults' IsFloating, so a default IsFloating of false
            // shows as docked.
            IsToolbarDocked = !ps.PresentationToolbarSettings.IsFloating;
        }

        /// <summary>
        /// Resets every status-bar field from the defaults, mirroring the status-bar part of
        /// Reload.
        /// </summary>
        public async Task HandleStatusBarDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            ShowStatusBarOnLaunch = ps.StatusBarSettings.IsVisible;

            SelectedStatusBarPosition = StatusBarPositionPresets.FirstOrDefault(
                    o => ps.StatusBarSettings.Position == o?.Value)
                ?? StatusBarPositionPresets.FirstOrDefault();

            StatusBarTextFontSize = ps.StatusBarSettings.TextStyle.Format.FontSize;
            // Any weight above Normal shows as bold, and anything else shows as not bold. Saving
            // writes only Bold or Normal, so other weights do not survive a save.
            IsStatusBarTextBold = ps.StatusBarSettings.TextStyle.Format.Weight > TextWeight.Normal;
            // A null predominant colour shows as white.
            StatusBarTextColor = ps.StatusBarSettings.TextStyle.PredominantColor ?? Colors.White;
            StatusBarTextOpacity = ps.StatusBarSettings.TextStyle.Opacity;

            // The checkbox is on for every mode except None.
            ShowPlaybackTimeInStatusBar = ps.StatusBarSettings.ShowPlaybackTime != StatusBarPlaybackTimeMode.None;

            // When the default is None, the lookup finds nothing and Remaining, the last option,
            // is selected. That is the mode shown if the checkbox is later switched on.
            StatusBarPlaybackTime = StatusBarPlaybackTimeOptions.FirstOrDefault(
                    o => ps.StatusBarSettings.ShowPlaybackTime == o?.Value)
                ?? StatusBarPlaybackTimeOptions.LastOrDefault();

            StatusBarHideIdWhenPlaybackTimeShown = ps.StatusBarSettings.HideIdWhenPlaybackTimeShown;
            StatusBarShowMilliseconds = ps.StatusBarSettings.ShowMillisecondsInPlaybackTime;
            StatusBarShowAudiovisualName = ps.StatusBarSettings.ShowAudiovisualName;
            StatusBarShowDesignationSceneId = ps.StatusBarSettings.ShowDesignationSceneId;
        }

        /// <summary>
        /// Resets both gaps and the scroll hotkey from GetDefaults.
        /// HandleSplitScreenGapDefaultClick and HandleScrollingPageGapDefaultClick instead reset a
        /// single gap from Constants.
        /// </summary>
        public async Task HandleMediaLayoutDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            SplitScreenGap = ps.SplitScreenGap;
            ScrollingPageGap = ps.ScrollingPageGap;
            IsHotkeyRequiredForScrolling = ps.IsHotkeyRequiredForScrolling;
        }

        /// <summary>
        /// Resets the nudge amount, the double-click erase mode, each preset row's colour and
        /// hotkey, and the redact colour.
        /// </summary>
        public async Task HandleAnnotationsDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            NudgeDegrees = ps.NudgeDegrees;

            // Two stored booleans map onto three options. UseDoubleClickToEraseAnnotations false
            // gives Never whatever the tool flag says; true with the tool flag gives
            // WhenSameToolIsSelected; true without it gives Always.
            if (ps.UseDoubleClickToEraseAnnotations)
            {
                if (ps.IsToolRequiredToDoubleClickToErase)
                {
                    DoubleClickToErase = DoubleClickToEraseOptions.Single(
                        s => s?.Value == DoubleClickToEraseMode.WhenSameToolIsSelected);
                }
                else
                {
                    DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Always);
                }
            }
            else
            {
                DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Never);
            }

            // The loop below reads colours from this copy of the defaults' array.
            var colorPresets = (Color[])ps.ColorPresets.Clone();

            // The preset rows are the hotkey rows whose command is a colour-preset command, kept
            // in ViewModelContext.Hotkeys order; row i receives colour i.
            var annotationIdToHotkeyMap = ReadOnlyArray.ToReadOnly(
                ViewModelContext.Hotkeys.Where(h => h.Command is IColorPresetCommandBase));

            // Assumes the defaults hold at least as many colours as there are preset rows; with
            // fewer colours, colorPresets[i] runs past the end of the array.
            for (var i = 0; i < annotationIdToHotkeyMap.Count; i++)
            {
                // The rows are changed in place, so the new colour and hotkey are seen through
                // ViewModelContext.Hotkeys as well as on this page.
                annotationIdToHotkeyMap[i].Color = colorPresets[i];

                // copy preset color hotkeys from defaults
                annotationIdToHotkeyMap[i].Command.DefaultHotkey.CopyTo(annotationIdToHotkeyMap[i].Hotkey);
            }

            // Replaces the page's rows with the reset ones.
            _ = ColorPresets.SetItems(annotationIdToHotkeyMap);
            // The redact colour resets to White, not to a value from the defaults.
            RedactToolColor = Colors.White;
        }

        /// <summary>
        /// Opens the hotkey editor for one row and copies its result back into the row's hotkey. A
        /// command with a read-only hotkey gets a message instead.
        /// </summary>
        public async Task EditHotkey(CommandHotkeyViewModel hotkeyModel)
        {
            if (hotkeyModel.Command.IsHotkeyReadOnly)
            {
                _ = await NavigationService.ShowMessageDialog(
                    "The hotkey for this command can't be changed.");

                return;
            }

            // The editor receives every command with its current hotkey, keyed by command.
            // ToDictionary throws if two rows share one command.
            var allPresets = ViewModelContext.Hotkeys.ToDictionary(
                k => k.Command,
                v => v.Hotkey);

            var editor = _editHotkeyModelFactory();
            editor.AllCommands = allPresets;
            editor.Command = hotkeyModel.Command;
            editor.Hotkey = hotkeyModel.Hotkey;

            // show dialog
            var result = await editor.ShowDialog();

            // Only a Yes result copies the editor's hotkey into the row. IsDirty compares the row
            // with its command's hotkey, and SaveChangesInternal stores the row as a custom hotkey
            // when it differs from the command's default.
            if (result == DialogResult.Yes)
            {
                // copy values to current model
                editor.Hotkey.CopyTo(hotkeyModel.Hotkey);
            }
        }

        /// <summary>
        /// Resets the behaviour group: playback mode, error popups, close confirmation, both
        /// transition flags, and the transition kind and length.
        /// </summary>
        public async Task HandlePresentationDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            // Unlike HandlePlaybackModeDefaultClick, this lookup has no fallback. A default mode
            // with no entry leaves the selection null, and SaveChangesInternal then saves
            // AllowAll.
            SelectedPlaybackMode = PlaybackModeOptions.FirstOrDefault(
                    o => o?.Value == ps.PlaybackMode);

            // ShowErrors is the inverse of SuppressErrorsWhenPresenting.
            ShowErrors = !ps.SuppressErrorsWhenPresenting;
            ConfirmWhenClosingPresentation = ps.ConfirmWhenClosingPresentation;
            UseSceneTransitions = ps.UseSceneTransitions;
            UseMediaTransitions = ps.UseMediaTransitions;
            LoadTransitionOptions(ps);
        }

        /// <summary>
        /// Shared by Reload and HandlePresentationDefaultClick, so both read the kind and length
        /// the same way.
        /// </summary>
        private void LoadTransitionOptions(PresentationSettings settings)
        {
            SelectedTransitionKind = TransitionKindOptions.FirstOrDefault(
                    o => o?.Value == settings.PresentationTransitionKind)
                ?? TransitionKindOptions.FirstOrDefault();

            // Milliseconds become decimal seconds: 350 ms gives 350 / 1000 = 0.35. The setter then
            // clamps the value to the allowed range and rounds it to three decimals.
            TransitionDurationSeconds = (decimal)settings.TransitionDuration.TotalMilliseconds / 1000m;
        }

        /// <summary>
        /// Resets colour, image, fit and viewer mode from the defaults through the same
        /// LoadBackground that Reload uses.
        /// </summary>
        public async Task HandleBackgroundDefaultClick()
        {
            var defaults = await GetDefaults();
            LoadBackground(defaults.Presentation.Background);
        }

        /// <summary>
        /// Lets the user pick an image, stores it through PresentationBackgroundStore.Add and keeps
        /// the returned name. The name reaches the settings only when SaveChangesInternal runs.
        /// </summary>
        public async Task BrowseForBackgroundImage()
        {
            // The store's extensions are passed without their leading dot, so ".png" would become
            // "png".
            var extensions = PresentationBackgroundStore.Extensions.Select(e => e.TrimStart('.')).ToArray();

            var pickFile = await NavigationService.ShowOpenFileDialog(
                new FileFilter("Images", extensions),
                null,
                "Choose Presentation Background Image");

            // A cancelled dialog or an empty selection leaves the current image name unchanged.
            // With several paths, only the first is used.
            if (!pickFile.Result || pickFile.Paths.Count == 0)
            {
                return;
            }

            try
            {
                // BackgroundImageFileName and the saved settings hold the name returned by Add,
                // not the picked path.
                BackgroundImageFileName = PresentationBackgroundStore.Add(ViewModelContext.Paths, pickFile.Paths[0]);
            }
            catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // Only argument, IO and access errors are handled here: they are logged and shown,
                // and the previous image name stays. Any other exception propagates out of the
                // method.
                Log.Warning($"The background image could not be stored: {e.Message}");
                await NavigationService.ShowMessageDialog($"The image could not be copied into your profile: {e.Message}");
            }
        }

        /// <summary>
        /// Clears only the name; the setter then refreshes the label, HasBackgroundImage and
        /// HasBackground. Nothing here removes a stored file.
        /// </summary>
        public void RemoveBackgroundImage() => BackgroundImageFileName = null;

        /// <summary>
        /// Used by Reload and HandleBackgroundDefaultClick. The fit falls back to the last option,
        /// Scale, while the viewer mode falls back to the first, WhenAnyMediaShown.
        /// </summary>
        private void LoadBackground(PresentationBackgroundSettings background)
        {
            BackgroundColor = background.Color;
            // Goes through the setter, so an empty or whitespace name becomes null.
            BackgroundImageFileName = background.ImageFileName;

            SelectedBackgroundFit = BackgroundFitOptions.FirstOrDefault(o => o?.Value == background.Fit)
                ?? BackgroundFitOptions.LastOrDefault();

            SelectedBackgroundViewerMode = BackgroundViewerModeOptions.FirstOrDefault(o => o?.Value == background.ViewerMode)
                ?? BackgroundViewerModeOptions.FirstOrDefault();
        }

        /// <summary>
        /// Resets only NudgeDegrees, to the same value that HandleAnnotationsDefaultClick sets as
        /// part of its wider reset.
        /// </summary>
        public async Task HandleNudgeDegreesDefaultClick()
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            NudgeDegrees = ps.NudgeDegrees;
        }

        /// <summary>
        /// Uses the hex text of a constant colour rather than GetDefaults, so nothing is awaited.
        /// </summary>
        public void HandlePresentationBorderDefaultClick()
        {
            PresentationBorderColorHex = Constants.PresentationBorderColorDefault.Hex;
        }

        /// <summary>
        /// Single-field reset from Constants; the setter still applies the 0 to 792 limit.
        /// </summary>
        public void HandleSplitScreenGapDefaultClick()
        {
            SplitScreenGap = Constants.PresentationSplitScreenGapDefault;
        }

        /// <summary>
        /// Same single-field reset as the split-screen gap, with the same 0 to 792 limit.
        /// </summary>
        public void HandleScrollingPageGapDefaultClick()
        {
            ScrollingPageGap = Constants.PresentationScrollingPageGapDefault;
        }

        /// <summary>
        /// The setter keeps the value between 1 and 1,000,000,000.
        /// </summary>
        public void HandlePresentationUndoHistoryDefaultClick()
        {
            PresentationUndoHistory = Constants.UndoLimitDefault;
        }

        /// <summary>
        /// Copies every field from the live presentation settings through the property setters, so
        /// each value is clamped and every dependent property is notified. A stored value outside a
        /// setter's range shows clamped: a stored NudgeDegrees of 60 appears as 45, and a later
        /// save writes 45.
        /// </summary>
        public override async Task Reload(bool reloadCaseSettings)
        {
            var settings = ViewModelContext.AppSettings.Presentation;

            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            SelectedPlaybackMode = PlaybackModeOptions.FirstOrDefault(
                    o => o?.Value == settings.PlaybackMode)
                ?? PlaybackModeOptions.FirstOrDefault();

            SelectedViewerScrubPreview = ScrubPreviewOptions.FirstOrDefault(
                    o => o?.Value == settings.ViewerScrubPreview)
                ?? ScrubPreviewOptions.FirstOrDefault();

            SelectedPresentationScrubPreview = ScrubPreviewOptions.FirstOrDefault(
                    o => o?.Value == settings.PresentationScrubPreview)
                ?? ScrubPreviewOptions.FirstOrDefault();

            ShowErrors = !settings.SuppressErrorsWhenPresenting;
            ConfirmWhenClosingPresentation = settings.ConfirmWhenClosingPresentation;
            ShowStatusBarOnLaunch = settings.StatusBarSettings.IsVisible;
            ShowToolbarOnLaunch = settings.PresentationToolbarSettings.IsVisible;
            ScrollingPageGap = settings.ScrollingPageGap;
            SplitScreenGap = settings.SplitScreenGap;
            NudgeDegrees = settings.NudgeDegrees;
            // The page shows a "disabled" flag, the inverse of the stored "enabled" one.
            IsPresentationRenderCacheDisabled = !settings.IsRenderCacheEnabled;
            RenderQuality = settings.RenderQuality;
            MediaMaxPixelCount = settings.MediaMaxPixelCount;
            PresentationMaxVerticalResolution = settings.MaxVerticalResolution;
            ShowDebugOverlays = settings.ShowDebugOverlays;
            PresentationUndoHistory = settings.UndoLimit;
            // Null when the border style has no stroke, brush or predominant colour. Saving
            // changes the border only when this text parses as a colour.
            PresentationBorderColorHex = settings.PresentationBorderStyle.Stroke?.Brush?.PredominantColor?.Hex;
            StatusBarTextFontSize = settings.StatusBarSettings.TextStyle.Format.FontSize;
            // A null text colour shows as white, as in HandleStatusBarDefaultClick.
            StatusBarTextColor = settings.StatusBarSettings.TextStyle.PredominantColor ?? Colors.White;
            StatusBarTextOpacity = settings.StatusBarSettings.TextStyle.Opacity;

            SelectedStatusBarPosition = StatusBarPositionPresets.FirstOrDefault(
                    o => settings.StatusBarSettings.Position == o?.Value)
                ?? StatusBarPositionPresets.FirstOrDefault();

            IsStatusBarTextBold = settings.StatusBarSettings.TextStyle.Format.Weight > TextWeight.Normal;

            // A stored None has no option and lands on Remaining, while the checkbox set below
            // shows the None as off.
            StatusBarPlaybackTime = StatusBarPlaybackTimeOptions.FirstOrDefault(
                    o => settings.StatusBarSettings.ShowPlaybackTime == o?.Value)
                ?? StatusBarPlaybackTimeOptions.LastOrDefault();

            ShowPlaybackTimeInStatusBar = settings.StatusBarSettings.ShowPlaybackTime != StatusBarPlaybackTimeMode.None;

            SelectedToolbarPosition = ToolbarPositionPresets.FirstOrDefault(
                    o => settings.PresentationToolbarSettings.Position == o?.Value)
                ?? ToolbarPositionPresets.FirstOrDefault();

            // Docked shows the inverse of IsFloating.
            IsToolbarDocked = !settings.PresentationToolbarSettings.IsFloating;

            StatusBarHideIdWhenPlaybackTimeShown = settings.StatusBarSettings.HideIdWhenPlaybackTimeShown;
            StatusBarShowMilliseconds = settings.StatusBarSettings.ShowMillisecondsInPlaybackTime;
            StatusBarShowAudiovisualName = settings.StatusBarSettings.ShowAudiovisualName;
            StatusBarShowDesignationSceneId = settings.StatusBarSettings.ShowDesignationSceneId;
            FramesPerSecond = settings.FramesPerSecond;
            UseSceneTransitions = settings.UseSceneTransitions;
            UseMediaTransitions = settings.UseMediaTransitions;
            // The transition kind and length load through the same helper as the defaults handler.
            LoadTransitionOptions(settings);
            IsHotkeyRequiredForScrolling = settings.IsHotkeyRequiredForScrolling;
            CaptureVerticalResolution = settings.CaptureVerticalResolution;

            // Same two-flag to three-option mapping as in HandleAnnotationsDefaultClick.
            if (settings.UseDoubleClickToEraseAnnotations)
            {
                if (settings.IsToolRequiredToDoubleClickToErase)
                {
                    DoubleClickToErase = DoubleClickToEraseOptions.Single(
                        s => s?.Value == DoubleClickToEraseMode.WhenSameToolIsSelected);
                }
                else
                {
                    DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Always);
                }
            }
            else
            {
                DoubleClickToErase = DoubleClickToEraseOptions.Single(s => s?.Value == DoubleClickToEraseMode.Never);
            }

            // The rows come from ViewModelContext.Hotkeys as they are; unlike
            // HandleAnnotationsDefaultClick, their Color and Hotkey are not reset here.
            var annotationIdToHotkeyMap = ReadOnlyArray.ToReadOnly(
                ViewModelContext.Hotkeys.Where(h => h.Command is IColorPresetCommandBase));

            ColorPresets.Clear();
            _ = ColorPresets.SetItems(annotationIdToHotkeyMap);

            // The redact colour comes from the stored fill colour, whereas the defaults handler
            // uses White.
            RedactToolColor = settings.ToolSettings.RedactSettings.FillColor;

            LoadBackground(settings.Background);
        }

        /// <summary>
        /// Always passes; numbers are already limited by the setters as they are entered.
        /// </summary>
        public override bool Validate() => true;

        /// <summary>
        /// Writes straight into AppSettings.Presentation. SaveChangesInternal checks for that exact
        /// object to decide whether custom hotkeys are updated too.
        /// </summary>
        public override Task SaveChanges() => SaveChangesInternal(ViewModelContext.AppSettings.Presentation);

        /// <summary>
        /// Writes every page value into the given settings object. A null selection falls back
        /// either to a fixed value or to a value from GetDefaults, and the identity of the target
        /// decides whether hotkeys are written as well.
        /// </summary>
        private async Task SaveChangesInternal(PresentationSettings settings)
        {
            var defaults = await GetDefaults();
            var ps = defaults.Presentation;

            // A null playback selection saves as AllowAll, not as the default setting.
            settings.PlaybackMode = SelectedPlaybackMode?.Value ?? PresentationPlaybackMode.AllowAll;
            // Null scrub-preview selections take the sizes from the defaults.
            settings.ViewerScrubPreview = SelectedViewerScrubPreview?.Value ?? ps.ViewerScrubPreview;
            settings.PresentationScrubPreview = SelectedPresentationScrubPreview?.Value ?? ps.PresentationScrubPreview;
            settings.SuppressErrorsWhenPresenting = !ShowErrors;
            settings.ConfirmWhenClosingPresentation = ConfirmWhenClosingPresentation;
            settings.SplitScreenGap = SplitScreenGap;
            settings.ScrollingPageGap = ScrollingPageGap;
            settings.NudgeDegrees = NudgeDegrees;
            settings.MediaMaxPixelCount = MediaMaxPixelCount;
            settings.MaxVerticalResolution = PresentationMaxVerticalResolution;
            settings.RenderQuality = RenderQuality;
            settings.ShowDebugOverlays = ShowDebugOverlays;
            settings.PresentationToolbarSettings.IsVisible = ShowToolbarOnLaunch;
            settings.StatusBarSettings.IsVisible = ShowStatusBarOnLaunch;
            settings.UndoLimit = PresentationUndoHistory;
            settings.StatusBarSettings.TextStyle.Format.FontSize = StatusBarTextFontSize;
            settings.StatusBarSettings.TextStyle.PredominantColor = StatusBarTextColor;
            settings.StatusBarSettings.TextStyle.Opacity = StatusBarTextOpacity;
            // With no selection, the status bar is saved at TopLeft.
            settings.StatusBarSettings.Position = SelectedStatusBarPosition?.Value ?? StatusBarPosition.TopLeft;
            // Only Bold or Normal is ever written here.
            settings.StatusBarSettings.TextStyle.Format.Weight = IsStatusBarTextBold
                ? TextWeight.Bold
                : TextWeight.Normal;

            // With no selection, the toolbar is saved at Side.Top.
            settings.PresentationToolbarSettings.Position
                = SelectedToolbarPosition?.Value ?? Side.Top;

            settings.PresentationToolbarSettings.IsFloating = !IsToolbarDocked;

            settings.StatusBarSettings.HideIdWhenPlaybackTimeShown = StatusBarHideIdWhenPlaybackTimeShown;
            settings.StatusBarSettings.ShowMillisecondsInPlaybackTime = StatusBarShowMilliseconds;
            settings.StatusBarSettings.ShowAudiovisualName = StatusBarShowAudiovisualName;
            settings.StatusBarSettings.ShowDesignationSceneId = StatusBarShowDesignationSceneId;
            settings.CaptureVerticalResolution = CaptureVerticalResolution;
            settings.IsHotkeyRequiredForScrolling = IsHotkeyRequiredForScrolling;
            settings.UseMediaTransitions = UseMediaTransitions;
            settings.UseSceneTransitions = UseSceneTransitions;
            // A null kind falls back to the kind in the defaults.
            settings.PresentationTransitionKind = SelectedTransitionKind?.Value ?? ps.PresentationTransitionKind;
            // Seconds go back to a TimeSpan: 0.35 gives 0.35 × 1000 = 350 ms. The cast to double
            // happens after the decimal multiply.
            settings.TransitionDuration = TimeSpan.FromMilliseconds((double)(TransitionDurationSeconds * 1000m));

            settings.FramesPerSecond = FramesPerSecond;

            // The checkbox takes precedence: off always saves None, and on with no selected option
            // also saves None.
            if (ShowPlaybackTimeInStatusBar)
            {
                settings.StatusBarSettings.ShowPlaybackTime = StatusBarPlaybackTime?.Value ?? StatusBarPlaybackTimeMode.None;
            }
            else
            {
                settings.StatusBarSettings.ShowPlaybackTime = StatusBarPlaybackTimeMode.None;
            }

            // Border text that fails to parse skips this whole block, leaving the stored stroke as
            // it was.
            if (Color.TryParse(PresentationBorderColorHex, out var borderColor))
            {
                // The stroke comes from the settings if present, otherwise from the defaults,
                // otherwise a new stroke 2 units thick.
                var strokePreset = settings.PresentationBorderStyle.Stroke
                    ?? ps.PresentationBorderStyle.Stroke
                    ?? new Stroke { Thickness = 2 };

                // Any brush that is not a SolidColorBrush, including a missing one, is replaced
                // with a new SolidColorBrush so the parsed colour can be stored.
                if (strokePreset.Brush is not SolidColorBrush solidColorBrush)
                {
                    solidColorBrush = new SolidColorBrush();
                }

                solidColorBrush.PredominantColor = borderColor;
                strokePreset.Brush = solidColorBrush;
                settings.PresentationBorderStyle.Stroke = strokePreset;
            }

            // Reverses the load mapping: Never clears both flags, WhenSameToolIsSelected sets
            // both, and Always sets only UseDoubleClickToEraseAnnotations.
            switch (DoubleClickToErase?.Value)
            {
                case DoubleClickToEraseMode.Never:
                    settings.UseDoubleClickToEraseAnnotations = false;
                    settings.IsToolRequiredToDoubleClickToErase = false;
                    break;

                case DoubleClickToEraseMode.WhenSameToolIsSelected:
                    settings.UseDoubleClickToEraseAnnotations = true;
                    settings.IsToolRequiredToDoubleClickToErase = true;
                    break;

                case DoubleClickToEraseMode.Always:
                    settings.UseDoubleClickToEraseAnnotations = true;
                    settings.IsToolRequiredToDoubleClickToErase = false;
                    break;

                // A null selection reaches this branch: a warning is logged and both stored flags
                // keep their previous values.
                default:
                    Log.Warning("Unhandled mode: " + DoubleClickToErase);
                    break;
            }

            // save color presets
            var presets = ColorPresets.ReadOnly;

            // Despite its name, this is the target settings' own colour array, and it is written
            // in place below.
            var presetsInDefaults = settings.ColorPresets;
            // True only for SaveChanges. IsDirty passes a clone, so on a clone the colours are
            // written but CustomHotkeys in the user-interface settings is left untouched.
            var isStoredSettings = ReferenceEquals(settings, ViewModelContext.AppSettings.Presentation);

            // Rows and stored colours are expected to pair one to one. The loop bound also checks
            // both lengths, so the loop cannot run past either list.
            var areCountsEqual = presetsInDefaults.Length == presets.Count;
            Guard.IsTrue(areCountsEqual);

            for (var i = 0; i < presets.Count && i < presetsInDefaults.Length; i++)
            {
                // save preset colors to settings
                presetsInDefaults[i] = presets[i].Color;

                if (!isStoredSettings)
                {
                    continue;
                }

                // save preset color hotkeys to user settings

                var command = presets[i].Command;
                var usersHotkey = presets[i].Hotkey;
                // Compares the row's hotkey with the command's default to decide whether a custom
                // entry is needed.
                var isHotkeySame = command.DefaultHotkey.IsEquivalent(usersHotkey);

                // Existing entries for this command are removed first. The list therefore ends
                // with at most one entry per preset command, and none when the row matches the
                // default.
                _ = ViewModelContext.AppSettings.UserInterface.CustomHotkeys.RemoveAll(
                    c => c.Command == command.CommandName);

                // Only a hotkey that differs from the command's default is stored as custom.
                if (!isHotkeySame)
                {
                    var commandHotkey = new CommandHotkey(command, usersHotkey);

                    ViewModelContext.AppSettings.UserInterface.CustomHotkeys.Add(commandHotkey);
                }
            }

            // save annotation options
            settings.ToolSettings.RedactSettings.FillColor = RedactToolColor;

            // Background fields are written as they are; a null fit or viewer-mode selection takes
            // the value from the defaults.
            settings.Background.Color = BackgroundColor;
            settings.Background.ImageFileName = BackgroundImageFileName;
            settings.Background.Fit = SelectedBackgroundFit?.Value ?? ps.Background.Fit;
            settings.Background.ViewerMode = SelectedBackgroundViewerMode?.Value ?? ps.Background.ViewerMode;
        }

        /// <summary>
        /// Reports unsaved changes by checking the hotkey rows first, then comparing the live
        /// settings with a clone that has received the page's values.
        /// </summary>
        public override async Task<bool> IsDirty()
        {
            // check color presets
            foreach (var hotkey in ColorPresets)
            {
                // A row whose hotkey differs from its command's hotkey counts as a change at once,
                // before any settings are cloned.
                if (!hotkey.Hotkey.IsEquivalent(hotkey.Command.Hotkey))
                {
                    return true;
                }
            }

            var originalSettings = ViewModelContext.AppSettings.Presentation;
            // SaveChangesInternal writes into this clone, so its count check on colour presets
            // applies here too. The colour comparison below is meaningful only if Clone(true)
            // gives the clone its own ColorPresets array.
            var currentSettings = originalSettings.Clone(true);
            // The clone is not the live object, so this call writes values only and leaves
            // CustomHotkeys alone.
            await SaveChangesInternal(currentSettings);

            // IsEquivalent leaves out the colour presets, so they are compared here.
            return !originalSettings.IsEquivalent(currentSettings)
                || !originalSettings.ColorPresets.SequenceEqual(currentSettings.ColorPresets);
        }

        /// <summary>
        /// Builds a new array on each call. Each entry gives a dotted key, a label, a section key,
        /// an optional description (null where absent) and space-separated keywords; two entries
        /// pass only the first three arguments. The two scrub-preview entries use "playback." keys
        /// and the "playback.waveform" section, while the undo, resolution, border and frame-rate
        /// entries sit under "advanced.presentation-and-viewer".
        /// </summary>
        public override IEnumerable<PreferencesSearchEntry> GetSearchEntries() =>
        [
            CreateSearchEntry(
                "presentation.show-errors-when-presenting",
                "Show error message popups when presenting",
                "presentation.behavior",
                null,
                "error message popup dialog presenting"),
            CreateSearchEntry(
                "presentation.confirm-when-closing-presentation",
                "Confirm before closing presentation",
                "presentation.behavior",
                null,
                "confirm prompt warn close presentation"),
            CreateSearchEntry(
                "presentation.use-transitions",
                "Use transitions when showing media",
                "presentation.behavior",
                null,
                "transition animation fade media"),
            CreateSearchEntry(
                "presentation.use-scene-transitions",
                "Use transitions when presenting scenes and lists",
                "presentation.behavior",
                null,
                "transition animation fade scene list script"),
            CreateSearchEntry(
                "presentation.transition-kind",
                "Transition type",
                "presentation.behavior",
                "The transition played when showing media and when presenting scripts and lists",
                "transition animation fade cross-fade crossfade dissolve kind style effect"),
            CreateSearchEntry(
                "presentation.transition-duration",
                "Transition duration",
                "presentation.behavior",
                "How long a transition lasts, in seconds",
                "transition animation fade duration length speed time seconds fast slow"),
            CreateSearchEntry(
                "presentation.playback-mode",
                "Playback mode when presenting",
                "presentation.behavior",
                null,
                "hotkey space play pause viewer route prevent"),
            CreateSearchEntry(
                "presentation.background-color",
                "Presentation background color",
                "presentation.background",
                "The color behind the content when presenting",
                "background backdrop color colour black presentation"),
            CreateSearchEntry(
                "presentation.background-image",
                "Presentation background image overlay",
                "presentation.background",
                "A picture over the background color; browse for one or remove it",
                "background backdrop image picture photo wallpaper overlay browse remove file presentation"),
            CreateSearchEntry(
                "presentation.background-fit",
                "Presentation background image fit",
                "presentation.background",
                null,
                "background image fit center stretch scale fill proportions aspect"),
            CreateSearchEntry(
                "presentation.background-show-in-viewer",
                "Show presentation background in the Viewer",
                "presentation.background",
                "When any media is shown, only when the presentation is open, or only when presenting on-air",
                "background viewer show hide on-air off-air open presentation"),
            CreateSearchEntry(
                "playback.viewer-scrub-preview",
                "Hover preview thumbnail in the Viewer",
                "playback.waveform",
                null,
                "scrubber seek bar waveform timeline thumbnail preview hover video frame viewer size off small large"),
            CreateSearchEntry(
                "playback.presentation-scrub-preview",
                "Hover preview thumbnail in Presentation",
                "playback.waveform",
                null,
                "scrubber seek bar waveform timeline thumbnail preview hover video frame presentation display size off small large"),
            CreateSearchEntry(
                "presentation.show-toolbar-after-presenting",
                "Show toolbar when presentation opens",
                "presentation.toolbar",
                null,
                "toolbar show hide presentation open"),
            CreateSearchEntry(
                "presentation.show-status-bar-after-presenting",
                "Show status bar when presentation opens",
                "presentation.status-bar",
                null,
                "status bar show hide presentation open"),
            CreateSearchEntry(
                "presentation.selected-toolbar-position",
                "Toolbar position",
                "presentation.toolbar",
                null,
                "toolbar position top bottom left right"),
            CreateSearchEntry(
                "presentation.toolbar-docked",
                "Dock toolbar",
                "presentation.toolbar",
                null,
                "toolbar docked floating"),
            CreateSearchEntry(
                "presentation.selected-status-bar-position",
                "Status bar position",
                "presentation.status-bar",
                null,
                "status bar position top bottom"),
            CreateSearchEntry(
                "presentation.status-bar-text-font-size",
                "Status bar text font size",
                "presentation.status-bar"),
            CreateSearchEntry(
                "presentation.status-bar-text-font-weight",
                "Status bar text font weight",
                "presentation.status-bar",
                null,
                "bold"),
            CreateSearchEntry(
                "presentation.status-bar-text-color",
                "Status bar text color",
                "presentation.status-bar"),
            CreateSearchEntry(
                "presentation.status-bar-text-opacity",
                "Status bar text opacity",
                "presentation.status-bar",
                null,
                "transparency"),
            CreateSearchEntry(
                "presentation.status-bar-show-audiovisual-name",
                "Show audiovisual name in status bar",
                "presentation.status-bar",
                null,
                "content"),
            CreateSearchEntry(
                "presentation.status-bar-show-designation-scene-id",
                "Show designation scene ID in status bar",
                "presentation.status-bar",
                null,
                "content"),
            CreateSearchEntry(
                "presentation.status-bar-show-playback-time",
                "Show playback time in status bar",
                "presentation.status-bar",
                null,
                "content timecode elapsed remaining"),
            CreateSearchEntry(
                "presentation.status-bar-selected-playback-time-format",
                "Playback time format in status bar",
                "presentation.status-bar",
                null,
                "content timecode elapsed remaining format"),
            CreateSearchEntry(
                "presentation.status-bar-show-playback-time-in-milliseconds",
                "Show milliseconds in status bar playback time",
                "presentation.status-bar",
                null,
                "content"),
            CreateSearchEntry(
                "presentation.status-bar-hide-id-when-playback-time-shown",
                "Hide media ID when playback time is shown in status bar",
                "presentation.status-bar",
                null,
                "content"),
            CreateSearchEntry(
                "presentation.split-screen-gap",
                "Split-screen gap",
                "presentation.layout-and-scrolling",
                null,
                "split screen gap spacing side by side"),
            CreateSearchEntry(
                "presentation.scrolling-page-gap",
                "Scrolling page gap",
                "presentation.layout-and-scrolling",
                null,
                "scrolling page gap spacing continuous"),
            CreateSearchEntry(
                "presentation.hotkey-requirement-for-scrolling",
                "Mouse-wheel scrolling requires Ctrl",
                "presentation.layout-and-scrolling",
                null,
                "mouse wheel scroll control key ctrl"),
            CreateSearchEntry(
                "presentation.page-nudge-degrees",
                "Page nudge amount",
                "presentation.annotations",
                null,
                "nudge rotate degrees page"),
            CreateSearchEntry(
                "presentation.selected-double-click-to-erase-option",
                "Double-click to erase",
                "presentation.annotations",
                null,
                "double click erase annotation delete"),
            CreateSearchEntry(
                "presentation.color-presets",
                "Color presets",
                "presentation.annotations",
                null,
                "color preset palette annotation hotkey"),
            CreateSearchEntry(
                "presentation.redact-tool-color",
                "Redact tool color",
                "presentation.annotations",
                null,
                "redact redaction color"),
            CreateSearchEntry(
                "presentation.undo-history",
                "Maximum undo history",
                "advanced.presentation-and-viewer",
                null,
                "undo redo history memory"),
            CreateSearchEntry(
                "presentation.max-vertical-resolution-presentation",
                "Maximum presentation resolution",
                "advanced.presentation-and-viewer",
                null,
                "resolution 4k 1080 2160 vertical pixels presentation display"),
            CreateSearchEntry(
                "presentation.max-vertical-resolution-capture",
                "Maximum viewer capture resolution",
                "advanced.presentation-and-viewer",
                null,
                "resolution capture snapshot viewer vertical pixels"),
            CreateSearchEntry(
                "presentation.max-resolution-media",
                "Maximum media resolution",
                "advanced.presentation-and-viewer",
                null,
                "resolution media image megapixels memory"),
            CreateSearchEntry(
                "presentation.blanked-border-color",
                "Blanked border color",
                "advanced.presentation-and-viewer",
                null,
                "blank border color letterbox"),
            CreateSearchEntry(
                "presentation.frame-per-second",
                "Presentation frames per second",
                "advanced.presentation-and-viewer",
                null,
                "fps frame rate refresh"),
        ];

        /// <summary>
        /// Limits in seconds, computed once from the TimeSpan constants; a 250 ms minimum, for
        /// example, would give 0.25.
        /// </summary>
        public static decimal TransitionDurationSecondsMinimum { get; }
            = (decimal)Constants.TransitionDurationMinimum.TotalMilliseconds / 1000m;

        public static decimal TransitionDurationSecondsMaximum { get; }
            = (decimal)Constants.TransitionDurationMaximum.TotalMilliseconds / 1000m;

        public Option<PresentationTransitionKind> SelectedTransitionKind
        {
            get => _selectedTransitionKind;
            set => Notifier.SetProperty(ref _selectedTransitionKind, value);
        }

        /// <summary>
        /// Clamps first, then rounds to three decimals using decimal Math.Round's default rule,
        /// which rounds a midpoint to even. An in-range 1.2345 becomes 1.234, and anything above
        /// the maximum becomes the maximum.
        /// </summary>
        public decimal TransitionDurationSeconds
        {
            get => _transitionDurationSeconds;
            set => Notifier.SetProperty(ref _transitionDurationSeconds,
                Math.Round(Math.Clamp(value, TransitionDurationSecondsMinimum, TransitionDurationSecondsMaximum), 3));
        }

        /// <summary>
        /// Enables the kind and duration controls when either transition flag is on. It has no
        /// backing field, so both flags' setters raise its change notice.
        /// </summary>
        public bool AreTransitionOptionsEnabled => _useMediaTransitions || _useSceneTransitions;

        public Option<StatusBarPosition> SelectedStatusBarPosition
        {
            get => _selectedStatusBarPosition;
            set => Notifier.SetProperty(ref _selectedStatusBarPosition, value);
        }

        public Option<Side> SelectedToolbarPosition
        {
            get => _selectedToolbarPosition;
            set => Notifier.SetProperty(ref _selectedToolbarPosition, value);
        }

        public bool IsToolbarDocked
        {
            get => _isToolbarDocked;
            set => Notifier.SetProperty(ref _isToolbarDocked, value);
        }

        /// <summary>
        /// The setter limits the gap to 0 to 792 (800 − 8), the same bounds ScrollingPageGap uses.
        /// </summary>
        public float SplitScreenGap
        {
            get => _splitScreenGap;
            set => Notifier.SetProperty(ref _splitScreenGap, value.Constrain(0f, 800f - 8f));
        }

        public float ScrollingPageGap
        {
            get => _scrollingPageGap;
            set => Notifier.SetProperty(ref _scrollingPageGap, value.Constrain(0f, 800f - 8f));
        }

        /// <summary>
        /// Limited to 0 to 45 degrees.
        /// </summary>
        public float NudgeDegrees
        {
            get => _nudgeDegrees;
            set => Notifier.SetProperty(ref _nudgeDegrees, value.Constrain(0f, 45f));
        }

        public Option<DoubleClickToEraseMode> DoubleClickToErase
        {
            get => _doubleClickToErase;
            set => Notifier.SetProperty(ref _doubleClickToErase, value);
        }

        /// <summary>
        /// HasBackground depends on this colour, so its change notice is raised only when the
        /// colour actually changed.
        /// </summary>
        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (Notifier.SetProperty(ref _backgroundColor, value))
                {
                    OnPropertyChanged(nameof(HasBackground));
                }
            }
        }

        /// <summary>
        /// Empty or whitespace text becomes null, so "  " gives HasBackgroundImage false and the
        /// label "No image". On a real change, the three dependent properties are notified.
        /// </summary>
        public string BackgroundImageFileName
        {
            get => _backgroundImageFileName;
            set
            {
                if (Notifier.SetProperty(ref _backgroundImageFileName, string.IsNullOrWhiteSpace(value) ? null : value))
                {
                    OnPropertyChanged(nameof(BackgroundImageLabel));
                    OnPropertyChanged(nameof(HasBackgroundImage));
                    OnPropertyChanged(nameof(HasBackground));
                }
            }
        }

        public bool HasBackgroundImage => _backgroundImageFileName is not null;

        /// <summary>
        /// Plain black with no image counts as no background; any other colour, or any image,
        /// counts as a background.
        /// </summary>
        public bool HasBackground => _backgroundColor != Colors.Black || _backgroundImageFileName is not null;

        /// <summary>
        /// For a set name, the label text comes from PresentationBackgroundStore.Label.
        /// </summary>
        public string BackgroundImageLabel => _backgroundImageFileName is null
            ? "No image"
            : PresentationBackgroundStore.Label(_backgroundImageFileName);

        public Option<PresentationBackgroundFit> SelectedBackgroundFit
        {
            get => _selectedBackgroundFit;
            set => Notifier.SetProperty(ref _selectedBackgroundFit, value);
        }

        public Option<PresentationBackgroundViewerMode> SelectedBackgroundViewerMode
        {
            get => _selectedBackgroundViewerMode;
            set => Notifier.SetProperty(ref _selectedBackgroundViewerMode, value);
        }

        public Option<ScrubPreviewSize> SelectedViewerScrubPreview
        {
            get => _selectedViewerScrubPreview;
            set => Notifier.SetProperty(ref _selectedViewerScrubPreview, value);
        }

        public Option<ScrubPreviewSize> SelectedPresentationScrubPreview
        {
            get => _selectedPresentationScrubPreview;
            set => Notifier.SetProperty(ref _selectedPresentationScrubPreview, value);
        }

        public Option<PresentationPlaybackMode> SelectedPlaybackMode
        {
            get => _selectedPlaybackMode;
            set => Notifier.SetProperty(ref _selectedPlaybackMode, value);
        }

        public Option<StatusBarPlaybackTimeMode> StatusBarPlaybackTime
        {
            get => _statusBarPlaybackTime;
            set => Notifier.SetProperty(ref _statusBarPlaybackTime, value);
        }

        /// <summary>
        /// Limited to 0 to 10.
        /// </summary>
        public float RenderQuality
        {
            get => _renderQuality;
            set => Notifier.SetProperty(ref _renderQuality, value.Constrain(0f, 10f));
        }

        /// <summary>
        /// Limited to the range given by the frame-rate constants.
        /// </summary>
        public float FramesPerSecond
        {
            get => _framesPerSecond;
            set => Notifier.SetProperty(ref _framesPerSecond, value.Constrain(Constants.FramesPerSecondMinimum, Constants.FramesPerSecondMaximum));
        }

        /// <summary>
        /// A three-state summary of the two transition flags: both on gives true, both off gives
        /// false, and one of each gives null. Setting null leaves the flags alone, but the change
        /// notice is still raised so bindings reread the computed value.
        /// </summary>
        public bool? UseAnyTransitions
        {
            get => _useMediaTransitions && _useSceneTransitions
                ? true
                : !_useMediaTransitions && !_useSceneTransitions ? false : (bool?)null;
            set
            {
                if (value == true)
                {
                    UseMediaTransitions = true;
                    UseSceneTransitions = true;
                }
                else if (value is false)
                {
                    UseMediaTransitions = false;
                    UseSceneTransitions = false;
                }

                OnPropertyChanged(nameof(UseAnyTransitions));
            }
        }

        /// <summary>
        /// On a change, it notifies UseAnyTransitions and AreTransitionOptionsEnabled, which are
        /// computed from this flag, and then its own name.
        /// </summary>
        public bool UseMediaTransitions
        {
            get => _useMediaTransitions;
            set
            {
                var state = false;
                if (Notifier.SetProperty(ref _useMediaTransitions, value, ref state, true))
                {
                    OnPropertyChanged(nameof(UseAnyTransitions));
                    OnPropertyChanged(nameof(AreTransitionOptionsEnabled));
                    OnPropertyChanged(nameof(UseMediaTransitions));
                }
            }
        }

        /// <summary>
        /// Mirrors UseMediaTransitions for the scene flag, with the same three notices on a change.
        /// </summary>
        public bool UseSceneTransitions
        {
            get => _useSceneTransitions;
            set
            {
                var state = false;
                if (Notifier.SetProperty(ref _useSceneTransitions, value, ref state, true))
                {
                    OnPropertyChanged(nameof(UseAnyTransitions));
                    OnPropertyChanged(nameof(AreTransitionOptionsEnabled));
                    OnPropertyChanged(nameof(UseSceneTransitions));
                }
            }
        }

        /// <summary>
        /// Limited to the range from 65,536 (256 × 256) to 2,000,000,000 pixels.
        /// </summary>
        public int MediaMaxPixelCount
        {
            get => _mediaMaxPixelCount;
            set => Notifier.SetProperty(
                ref _mediaMaxPixelCount,
                value.Constrain(65_536, 2_000_000_000));
        }

        /// <summary>
        /// Limited to 480 to 4096.
        /// </summary>
        public int PresentationMaxVerticalResolution
        {
            get => _presentationMaxVerticalResolution;
            set => Notifier.SetProperty(
                ref _presentationMaxVerticalResolution,
                value.Constrain(480, 4096));
        }

        public bool ShowDebugOverlays
        {
            get => _showDebugOverlays;
            set => Notifier.SetProperty(ref _showDebugOverlays, value);
        }

        public bool ShowToolbarOnLaunch
        {
            get => _showToolbarOnLaunch;
            set => Notifier.SetProperty(ref _showToolbarOnLaunch, value);
        }

        public bool ShowStatusBarOnLaunch
        {
            get => _showStatusBarOnLaunch;
            set => Notifier.SetProperty(ref _showStatusBarOnLaunch, value);
        }

        public bool ShowPlaybackTimeInStatusBar
        {
            get => _showPlaybackTimeInStatusBar;
            set => Notifier.SetProperty(ref _showPlaybackTimeInStatusBar, value);
        }

        public bool IsPresentationRenderCacheDisabled
        {
            get => _isPresentationRenderCacheDisabled;
            set => Notifier.SetProperty(ref _isPresentationRenderCacheDisabled, value);
        }

        /// <summary>
        /// The lower bound of 1 keeps the undo history from being zero or negative.
        /// </summary>
        public int PresentationUndoHistory
        {
            get => _presentationUndoHistory;
            set => Notifier.SetProperty(ref _presentationUndoHistory, value.Constrain(1, 1_000_000_000));
        }

        public string PresentationBorderColorHex
        {
            get => _presentationBorderColorHex;
            set => Notifier.SetProperty(ref _presentationBorderColorHex, value);
        }

        public bool ConfirmWhenClosingPresentation
        {
            get => _confirmWhenClosingPresentation;
            set => Notifier.SetProperty(ref _confirmWhenClosingPresentation, value);
        }

        public bool IsHotkeyRequiredForScrolling
        {
            get => _isHotkeyRequiredForScrolling;
            set => Notifier.SetProperty(ref _isHotkeyRequiredForScrolling, value);
        }

        /// <summary>
        /// Limited to 8 to 120.
        /// </summary>
        public float StatusBarTextFontSize
        {
            get => _statusBarTextFontSize;
            set => Notifier.SetProperty(ref _statusBarTextFontSize, value.Constrain(8f, 120f));
        }

        public bool IsStatusBarTextBold
        {
            get => _isStatusBarTextBold;
            set => Notifier.SetProperty(ref _isStatusBarTextBold, value);
        }

        public Color StatusBarTextColor
        {
            get => _statusBarTextColor;
            set => Notifier.SetProperty(ref _statusBarTextColor, value);
        }

        /// <summary>
        /// Passed through ConstrainNonNegative with 1 as its bound.
        /// </summary>
        public float StatusBarTextOpacity
        {
            get => _statusBarTextOpacity;
            set => Notifier.SetProperty(ref _statusBarTextOpacity, value.ConstrainNonNegative(1f));
        }

        /// <summary>
        /// The property name says hide while the field name says show; the value means hide,
        /// because it is saved to HideIdWhenPlaybackTimeShown.
        /// </summary>
        public bool StatusBarHideIdWhenPlaybackTimeShown
        {
            get => _statusBarShowID;
            set => Notifier.SetProperty(ref _statusBarShowID, value);
        }

        public bool StatusBarShowMilliseconds
        {
            get => _statusBarShowMilliseconds;
            set => Notifier.SetProperty(ref _statusBarShowMilliseconds, value);
        }

        public bool StatusBarShowAudiovisualName
        {
            get => _statusBarShowAudiovisualName;
            set => Notifier.SetProperty(ref _statusBarShowAudiovisualName, value);
        }

        public bool StatusBarShowDesignationSceneId
        {
            get => _statusBarShowDesignationId;
            set => Notifier.SetProperty(ref _statusBarShowDesignationId, value);
        }

        /// <summary>
        /// Limited to 0 to 8192; HandleCaptureVerticalResolutionDefaultClick resets it to 1080.
        /// </summary>
        public int CaptureVerticalResolution
        {
            get => _captureVerticalResolution;
            set => Notifier.SetProperty(
                ref _captureVerticalResolution,
                value.Constrain(0, 8192));
        }

        public Color RedactToolColor
        {
            get => _redactToolDefaultColor;
            set => Notifier.SetProperty(ref _redactToolDefaultColor, value);
        }

        /// <summary>
        /// The inverse of the stored SuppressErrorsWhenPresenting, both on load and on save.
        /// </summary>
        public bool ShowErrors
        {
            get => _showErrors;
            set => Notifier.SetProperty(ref _showErrors, value);
        }

        /// <summary>
        /// Single-value resets from Constants; each value still passes through its setter's limits.
        /// </summary>
        public void HandleRenderQualityDefaultClick() => RenderQuality = Constants.PresentationRenderQualityDefault;

        public void HandlePresentationMaxVerticalResolutionDefaultClick()
            => PresentationMaxVerticalResolution = Constants.CanvasMaxVerticalResolutionDefault;

        /// <summary>
        /// Uses the literal 1080 rather than a constant.
        /// </summary>
        public void HandleCaptureVerticalResolutionDefaultClick()
            => CaptureVerticalResolution = 1080;

        public void HandleMediaMaxPixelCountDefaultClick()
            => MediaMaxPixelCount = Constants.MediaMaxPixelCountDefault;

        /// <summary>
        /// The frame-rate default still passes through the setter's minimum and maximum.
        /// </summary>
        public void HandleFramesPerSecondDefaultClick()
            => FramesPerSecond = Constants.FramesPerSecondDefault;
    }
}
