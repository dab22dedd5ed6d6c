/*
 * Holds the output options shared by report types: overwrite confirmation, whether the result is
 * shown in the viewer or the file system, filename format, file type, style and a maximum
 * perceived text lightness. SetDefaults fills them in and CopyTo transfers them to another
 * instance. Every setter goes through Notifier.SetProperty. Copying into a ReportSettings is left
 * to each subclass.
 */
using OblaRo.IO;

namespace OblaRo.Settings;

public abstract class ReportTypeSettings : SettingsBase<ReportTypeSettings>
{
    private bool _confirmBeforeOverwrite;
    private bool _showInViewer;
    private bool _showInFilesystem;
    private FileType _fileType;
    private FilenameFormat _filenameFormat;
    private ReportStyle _style;
    private float _maxPerceivedTextLightness;

    /// <summary>
    /// This overload is separate from the override below because it targets a ReportSettings rather
    /// than a ReportTypeSettings, and each subclass decides what it copies.
    /// </summary>
    public abstract void CopyTo( ReportSettings destination, bool deepCopy = false );

    public override void SetDefaults()
    {
        ShowInViewer = true;
        ShowInFilesystem = false;
        FilenameFormat = FilenameFormat.Id;
        ConfirmBeforeOverwrite = true;
        FileType = FileType.Pdf;
        Style = ReportStyle.Standard;
        MaxPerceivedTextLightness = 0.85f;
    }

    /// <summary>
    /// Copies all seven properties through the destination's setters, so each assignment passes
    /// through that instance's Notifier.SetProperty; deepCopy is not read here.
    /// </summary>
    public override void CopyTo( ReportTypeSettings destination, bool deepCopy = false )
    {
        destination.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
        destination.ShowInFilesystem = ShowInFilesystem;
        destination.ShowInViewer = ShowInViewer;
        destination.FilenameFormat = FilenameFormat;
        destination.FileType = FileType;
        destination.Style = Style;
        destination.MaxPerceivedTextLightness = MaxPerceivedTextLightness;
    }

    public float MaxPerceivedTextLightness
    {
        get => _maxPerceivedTextLightness;
        set => Notifier.SetProperty( ref _maxPerceivedTextLightness, value );
    }

    public bool ConfirmBeforeOverwrite
    {
        get => _confirmBeforeOverwrite;
        set => Notifier.SetProperty( ref _confirmBeforeOverwrite, value );
    }

    public bool ShowInViewer
    {
        get => _showInViewer;
        set => Notifier.SetProperty( ref _showInViewer, value );
    }

    public bool ShowInFilesystem
    {
        get => _showInFilesystem;
        set => Notifier.SetProperty( ref _showInFilesystem, value );
    }

    public FilenameFormat FilenameFormat
    {
        get => _filenameFormat;
        set => Notifier.SetProperty( ref _filenameFormat, value );
    }

    public FileType FileType
    {
        get => _fileType;
        set => Notifier.SetProperty( ref _fileType, value );
    }

    public ReportStyle Style
    {
        get => _style;
        set => Notifier.SetProperty( ref _style, value );
    }
}
