namespace OblaRo;

/// <summary>
/// Help topics that map to section of help documentation online.
/// </summary>
public enum HelpTopic
{
    /// <summary>
    /// No help topic.
    /// </summary>
    None,

    /// <summary>
    /// Contact web form.
    /// </summary>
    ContactWeb,

    /// <summary>
    /// Database tools.
    /// </summary>
    DatabaseTools,

    /// <summary>
    /// Designation reports.
    /// </summary>
    DesignationReports,

    /// <summary>
    /// Designation wizard.
    /// </summary>
    DesignationWizard,

    /// <summary>
    /// Export clips.
    /// </summary>
    ExportClips,

    /// <summary>
    /// Export designation scripts.
    /// </summary>
    ExportDesignationScripts,

    /// <summary>
    /// Export exhibit list.
    /// </summary>
    ExportExhibitList,

    /// <summary>
    /// Export media scripts.
    /// </summary>
    ExportMediaScripts,

    /// <summary>
    /// Export studio notes.
    /// </summary>
    ExportNotebooks,

    /// <summary>
    /// Export timeline scripts.
    /// </summary>
    ExportTimelineScripts,

    /// <summary>
    /// Export transcripts.
    /// </summary>
    ExportTranscripts,

    /// <summary>
    /// Image export.
    /// </summary>
    ImageExport,

    /// <summary>
    /// License.
    /// </summary>
    Licensing,

    /// <summary>
    /// Media registration.
    /// </summary>
    MediaRegistration,

    /// <summary>
    /// Objections.
    /// </summary>
    ObjectionReport,

    /// <summary>
    /// The online help center.
    /// </summary>
    OnlineHelpCenter,

    /// <summary>
    /// Optimize PDF files.
    /// </summary>
    OptimizePdfs,

    /// <summary>
    /// Optimize video files.
    /// </summary>
    OptimizeVideo,

    /// <summary>
    /// Preferences window.
    /// </summary>
    Preferences,

    /// <summary>
    /// Documents printing.
    /// </summary>
    PrintingDocuments,

    /// <summary>
    /// Notebooks printing.
    /// </summary>
    PrintingNotebooks,

    /// <summary>
    /// About ProSync.
    /// </summary>
    ProSyncAbout,

    /// <summary>
    /// ProSync.
    /// </summary>
    ProSync,

    /// <summary>
    /// Remove designation end-slice overlaps.
    /// </summary>
    RemoveDesignationOverlaps,

    /// <summary>
    /// Transcript syncher.
    /// </summary>
    TranscriptSyncher,

    /// <summary>
    /// Video export.
    /// </summary>
    VideoExport,

    /// <summary>
    /// The online version history reference.
    /// </summary>
    VersionHistory
}
