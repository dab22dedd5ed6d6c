using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// The attributes of a designation: how it plays and the transcript text edited for it.
/// </summary>
public sealed class DesignationAttributes : AudiovisualAnnotationAttributes<DesignationAttributes>
{
    private bool _scrollText;
    private bool _hideVideo;
    private bool _isReadOnly;
    private List<TranscriptLine>? _editedLines;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<DesignationAttributes>()
            .Add(nameof(ScrollText), r => r.ScrollText, (r, v) => r.ScrollText = v)
            .Add(nameof(HideVideo), r => r.HideVideo, (r, v) => r.HideVideo = v)
            .Add(nameof(IsReadOnly), r => r.IsReadOnly, (r, v) => r.IsReadOnly = v)
            .Add(nameof(EditedLines), r => r.EditedLines, (r, v) => r.EditedLines = v);
    }

    /// <summary>
    /// Whether the designation's text scrolls while it plays.
    /// </summary>
    public bool ScrollText
    {
        get => _scrollText;
        set => Notifier.SetProperty(ref _scrollText, value);
    }

    /// <summary>
    /// Whether only the text is shown, without the video.
    /// </summary>
    public bool HideVideo
    {
        get => _hideVideo;
        set => Notifier.SetProperty(ref _hideVideo, value);
    }

    /// <summary>
    /// Whether the designation's lines may not be changed.
    /// </summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => Notifier.SetProperty(ref _isReadOnly, value);
    }

    /// <summary>
    /// Transcript lines whose text was edited for this designation, by page and line.
    /// </summary>
    public List<TranscriptLine>? EditedLines
    {
        get => _editedLines;
        set => Notifier.SetProperty(ref _editedLines, value);
    }
}
