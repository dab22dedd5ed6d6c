/*
 * Holds the program's shared fixed values: case database settings, rendering and presentation
 * defaults with their allowed ranges, transcript layout, file extensions, default case folder
 * names, UI theme ids, and Win32 message and path-length numbers. Values declared const are
 * compiled into each caller, while static readonly ones are read when used, so changing a const
 * means rebuilding any other assembly that uses it. GetDefaultRelativeFolderPath returns the
 * folder-name strings for each case folder.
 */
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Spatial;
using System;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo
{
    /// <summary>
    /// A utility extension containing constraints and other definitions common to all
    /// OblaRo deliverables.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class Constants
    {
        public static readonly string CaseDatabaseSchemaVersion = "1.20";

        public const int CaseDatabasePageSize = 4096;

        public static readonly TimeSpan CaseDatabasePollingIntervalDefault =
                TimeSpan.FromSeconds(15);

        /// <summary>
        /// A full turn in radians, 2π or about 6.2832, for angle math over whole circles.
        /// </summary>
        public const float Tau = 2 * MathF.PI;

        public const int FontWeightBold = 700;

        public static readonly string ReleaseTrackDefault = "stable";

        public static readonly Sku RetailSku = new("Retail", 1);

        /// <summary>
        /// Count and age limits for kept database changes: 1000 entries and 12 hours.
        /// </summary>
        public const int CaseDatabaseChangesKeepCount = 1000;

        public static readonly TimeSpan CaseDatabaseChangesRetention =
                TimeSpan.FromHours(12);

        public static readonly TimeSpan TranscriptSyncherAutoSaveIntervalDefault =
                TimeSpan.FromSeconds(5);

        public const int BackgroundTaskDelayMilliseconds = 100;

        public const int ZIndexMin = 0;

        public const int ZIndexMax = 999999;

        /// <summary>
        /// Starting frame rate; with the minimum and maximum below it gives an allowed range of 1
        /// to 240 frames per second.
        /// </summary>
        public const float FramesPerSecondDefault = 60f;

        public const float FramesPerSecondMinimum = 1f;

        public const float FramesPerSecondMaximum = 240f;

        public const float HitToleranceDefault = 4f;

        public const float CanvasHeightDefault = 792f;

        public const float MediaHeightDefault = 792f;

        /// <summary>
        /// Default pixel-count cap for media; a 4000 by 3000 image is exactly 12,000,000 pixels and
        /// sits right at this limit.
        /// </summary>
        public const int MediaMaxPixelCountDefault = 12000000;

        public const int MediaMaxVerticalResolutionDefault = 4096;

        /// <summary>
        /// Default transition of 200 ms, inside the 100 to 2000 ms range set by the minimum and
        /// maximum that follow.
        /// </summary>
        public static readonly TimeSpan TransitionDurationDefault =
                TimeSpan.FromMilliseconds(200);

        public static readonly TimeSpan TransitionDurationMinimum =
                TimeSpan.FromMilliseconds(100);

        public static readonly TimeSpan TransitionDurationMaximum =
                TimeSpan.FromMilliseconds(2000);

        public const int UndoLimitDefault = 100;

        public const float PresentationRenderQualityDefault = 1.0f;

        public const float PresentationSplitScreenGapDefault = 5f;

        public const float PresentationScrollingPageGapDefault = 3f;

        public static readonly Color PresentationBorderColorDefault =
                new Color("#080808");

        public const float PresentationBorderThicknessDefault = 2f;

        public static readonly Tolerance ResolutionChangeThresholdDefault =
                Tolerance.Offset(360f);

        public static readonly TimeSpan PauseIndicatorThresholdDefault =
                TimeSpan.FromSeconds(12);

        public static readonly TimeSpan MediaPrefetchDelayDefault =
                TimeSpan.FromMilliseconds(100);

        public const float UIScaleDefault = 1.0f;

        public static readonly Aspect CanvasAspectDefault = Aspect.Ratio16x9;

        /// <summary>
        /// Default vertical resolution bounds for the canvas, 360 to 1440, used alongside the 16:9
        /// default aspect above.
        /// </summary>
        public const int CanvasMinVerticalResolutionDefault = 360;

        public const int CanvasMaxVerticalResolutionDefault = 1440;

        public const int RoundedShapeSegmentsDefault = 64;

        public const int VertexEditingThresholdDefault = 25;

        public const float DisplayMatchThresholdDefault = 0.9f;

        public const int CachedRecordCountDefault = 100;

        /// <summary>
        /// Built from 0 days, 9 hours, 59 minutes, 59 seconds and 999 milliseconds, which is one
        /// millisecond short of ten hours.
        /// </summary>
        public static readonly TimeSpan AudiovisualMaxDuration =
                new TimeSpan(0, 9, 59, 59, 999);

        public const float TranscriptLineWidthDefault = 1160f;

        public const int TranscriptLinesPerPageDefault = 25;

        public const int TranscriptMaxLineLengthDefault = 50;

        public const int QuestPdfDocumentLayoutExceptionThreshold = 100000;

        public static readonly string FilenameNoSync = "_oblaro_no_sync.mpg";

        public static readonly string FileExtensionWorkspace = ".ocws";

        public static readonly string FileExtensionSqlite = ".sqlite";

        public static readonly string FileExtensionText = ".txt";

        /// <summary>
        /// Default relative names of the case folders; each starts with an underscore, and
        /// GetDefaultRelativeFolderPath maps a CaseFolder value to one of them.
        /// </summary>
        public static readonly string DefaultAudiovisualsFolder = "_audiovisuals";

        public static readonly string DefaultSynchedVideosFolder = "_synchedvideos";

        public static readonly string DefaultDocumentsFolder = "_documents";

        public static readonly string DefaultExportsFolder = "_exports";

        public static readonly string DefaultReportsFolder = "_reports";

        public static readonly string DefaultNativeFolder = "_native";

        public static readonly string DefaultTranscriptsFolder = "_transcripts";

        public static readonly string DefaultTreatmentsFolder = "_treatments";

        public static readonly string DefaultModelsFolder = "_models";

        public static readonly string UIThemeId_SkyrocketDark = "Skyrocket.Dark";

        public static readonly string UIThemeId_OnyxDark = "Onyx.Dark";

        /// <summary>
        /// Static fields are initialised in declaration order, so this copy of
        /// UIThemeId_SkyrocketDark works only while that field stays declared above it; if that
        /// field were moved below, this would read null.
        /// </summary>
        public static readonly string DefaultUIThemeId = UIThemeId_SkyrocketDark;

        public static readonly float DesignationPrerollThresholdLimit = 0.5f;
        
        /// <summary>
        /// Window messages sent to native windows.
        /// </summary>
        public static class WM
        {
            /// <summary>
            /// Value of the Win32 WM_SIZE message, sent when a window's size has changed.
            /// </summary>
            public const int SIZE = 0x0005;
        }

        public static class Windows
        {
            /// <summary>
            /// Traditional, non-UNC paths are capped at 259 characters on
            /// Windows, which is available to all API's by default.
            /// </summary>
            public const int MaxPath = 259;

            /// <summary>
            /// UNC paths ("\\?\C:\") can be up to 32767 characters long,
            /// but require special API calls to enable the "Win32 file namespace"
            /// to surpass MAX_PATH.
            /// https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-copyfilea
            /// </summary>
            public const int MaxLongPath = 32767;
        }
    }
}
