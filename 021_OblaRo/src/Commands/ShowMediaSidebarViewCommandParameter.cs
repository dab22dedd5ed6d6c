using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Commands;

/// <summary>
/// This command parameter describes which <see cref="IMediaSidebarViewModel{T}"/> to show.
/// </summary>
public class ShowMediaSidebarViewCommandParameter : RecordCommandParameter, IShowMediaSidebarViewCommandParameter
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShowMediaSidebarViewCommandParameter"/> class.
    /// </summary>
    /// <param name="records"></param>
    public ShowMediaSidebarViewCommandParameter(IReadOnlyArray<IRecord> records)
    {
        // These records both filter the sidebar and set its initial selection. ShowAllRecords
        // turns off the filtering but keeps the pre-selection.
        Records = records;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ShowMediaSidebarViewCommandParameter"/> class.
    /// </summary>
    public ShowMediaSidebarViewCommandParameter()
    { }

    /// <summary>
    /// If set, do not filter the contents of the sidebar with the <see cref="RecordCommandParameter.Records"/> parameter.
    /// The sidebar always pre-selects the records based on this collection.
    /// </summary>
    public bool ShowAllRecords { get; set; }

    /// <summary>
    /// Gets or sets the initial tree settings to use when showing the sidebar.
    /// </summary>
    public MediaTreeSettings Settings { get; set; }
}
