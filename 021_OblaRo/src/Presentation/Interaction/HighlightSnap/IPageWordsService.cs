using System;
using OblaRo.Graphics.Media;
using OblaRo.Services.TextRecognition;
using OblaRo.Settings;

namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>
/// Per-page word index for one case.
/// </summary>
public interface IPageWordsService
{
    /// <summary>
    /// Ensures reading is under way for the page, on the given source.
    /// </summary>
    void Request(MediaDescriptor.Image page, HighlightSnapSource source);

    /// <summary>Returns the words when they are available.</summary>
    bool TryGet(MediaDescriptor.Image page, out PageWords words);

    /// <summary>
    /// Lets callers tell Reading from Unavailable when TryGet returns false.
    /// </summary>
    PageWordsStatus GetStatus(MediaDescriptor.Image page);

    /// <summary>
    /// Fires when a page's word status changes.
    /// </summary>
    event EventHandler<PageWordsChangedEventArgs>? Changed;

    /// <summary>
    /// Whether OCR is available at all.
    /// </summary>
    bool IsOcrAvailable { get; }

    /// <summary>
    /// The reason OCR is unavailable when <see cref="IsOcrAvailable"/> is false.
    /// </summary>
    string? OcrUnavailableReason { get; }

    /// <summary>
    /// Empties the in-memory index.
    /// </summary>
    void Clear();
}
