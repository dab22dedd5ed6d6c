using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaSummaryViewModel : IViewModel
{
    /// <summary>
    /// A reset that is separate from assigning Records.
    /// </summary>
    void Clear();

    /// <summary>
    /// Gets the summary text.
    /// </summary>
    string SummaryText { get; }

    /// <summary>
    /// Gets or sets the model's media records.
    /// </summary>
    IReadOnlyArray<ICaseRecord> Records { get; set; }
}
