using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Devices;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model for exhibit stickers.
/// </summary>
public interface IExhibitStickerViewModel : ICaseScopedViewModel, IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
{
    /// <summary>
    /// Gets or sets a value indicating whether to place the field on all other
    /// targets.
    /// </summary>
    bool AreFieldsApplyToAll { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to place the selected colour on all other
    /// targets.
    /// </summary>
    bool IsSelectedColorApplyToAll { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to place the stroke thickness on all other
    /// targets.
    /// </summary>
    bool IsStrokeThicknessApplyToAll { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to place the corner radius on all other
    /// targets.
    /// </summary>
    bool IsCornerRadiusApplyToAll { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to apply the scale to all other targets.
    /// </summary>
    bool IsScaleApplyToAll { get; set; }

    /// <summary>
    /// View Model property that contains the exhibit sticker placements.
    /// </summary>
    List<ExhibitStickerPlacement> Placements { get; }
    /// <summary>
    /// Gets the stored exhibit sticker settings.
    /// </summary>
    /// <returns>The stored sticker settings</returns>
    ExhibitStickerSettings GetStickerSettings();

    /// <summary>
    /// Gets the exhibit sticker settings that are stored locally on the view model.
    /// </summary>
    /// <value> The sticker settings that are stored on the view model. </value>
    ExhibitStickerSettings CustomTemplateSettings {
        // Only a getter is declared, so code holding this interface can read the view-model's own
        // sticker settings but cannot assign a different settings instance through it. The stored
        // settings are read through GetStickerSettings instead.
        get;
    }

    /// <summary>
    /// Gets or sets whether all stickers can be deleted.
    /// </summary>
    bool CanDeleteAllStickers { get; set; }

} // interface IExhibitStickerViewModel
