using OblaRo.Models;
using OblaRo.Collections;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for creating a document from a treatment record.
/// </summary>
public interface ICreateDocumentViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Gets or sets the caption for the media ID.
    /// </summary>
    string MediaIdCaption { get; set; }

    /// <summary>
    /// Gets or sets the collection of records to convert to documents.
    /// </summary>
    IReadOnlyArray<ICaseRecord> Records { get; set; }

    /// <summary>
    /// Gets or sets whether any of the records have documents.
    /// </summary>
    bool HasNotebooks { get; set; }

    /// <summary>
    /// Gets or sets the media ID(s) of the new document(s); 
    /// each document is assigned an ID from the list of IDs based on the record orders.
    /// </summary>
    string MediaIds { get; set; }

    /// <summary>
    /// Gets or sets the caption for the selected records.
    /// </summary>
    string SelectedRecordsCaption { get; set; }

    /// <summary>
    /// Gets or sets the ID of the new document from the dialog.
    /// </summary>
    string NewDocumentID { get; set; }

    /// <summary>
    /// Gets or sets the name of the new document from the dialog.
    /// </summary>
    string NewDocumentName { get; set; }

    /// <summary>
    /// Gets or sets whether new document(s) should be treated as new document pages.
    /// </summary>
    bool AreTreatmentsNewPages { get; set; }

    /// <summary>
    /// Gets or sets whether the new document(s) should be treated as new records.
    /// </summary>
    bool AreTreatmentsNewRecords { get; set; }

    /// <summary>
    /// Gets or sets whether the treatment flag should be ignored 
    /// and treatment(s) should not be converted to new document(s).
    /// </summary>
    bool AreTreatmentsIgnored { get; set; }

} // interface ICreateDocumentViewModel
