using OblaRo.Spatial;
using System.Xml.Serialization;
using OblaRo.Models;

namespace OblaRo.Dto
{
    /// <summary>
    /// Represents a Dto for exporting and importing display configurations.
    /// </summary>
    [XmlType("Display")]
    public class PresentationDisplayInfoDto : CreateableDto<PresentationDisplayInfo>
    {
        /// <summary>
        /// Initializes a new instance of the Dto. For serialization and deserialization only.
        /// </summary>
        public PresentationDisplayInfoDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the Dto.
        /// </summary>
        /// <param name="display">The <see cref="PresentationDisplayInfo"/> to export to a Dto.</param>
        public PresentationDisplayInfoDto(PresentationDisplayInfo display)
        {
            // Name is a plain string, while PixelBounds and IsSelected are wrapped and applied
            // through TryGetValue.
            this.PixelBounds = Dto.Create(display.PixelBounds);
            this.Name = display.Name;
            this.IsSelected = Dto.Create(display.IsSelected);
        }

        /// <summary>
        /// Copies this source instance to the destination instance.
        /// </summary>
        /// <param name="destination">The destination instance.</param>
        /// <param name="deepCopy">
        /// <see langword="true" /> to copy child instances by value; <see langword="false" /> to copy child instances
        /// by reference.
        /// </param>
        public override void CopyTo(PresentationDisplayInfo destination, bool deepCopy = false)
        {
            // Each value is applied only when stored, so a partial file updates just those parts
            // of the display.
            if (IsSelected.TryGetValue(out var isSelected))
                destination.IsSelected = isSelected;
            if (PixelBounds.TryGetValue(out var pixelBounds))
                destination.PixelBounds = pixelBounds;
            // A missing Name element keeps the destination's name. An empty element deserializes
            // to an empty string and does overwrite it.
            if (Name != null)
                destination.Name = Name;
        }

        /// <summary>
        /// Gets or sets the user-friendly display name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the pixel bounds.
        /// </summary>
        public ValueDto<ExtentI> PixelBounds { get; set; }

        /// <summary>
        /// Gets or sets whether the display is configured as the active view.
        /// </summary>
        public ValueDto<bool> IsSelected { get; set; }
    }
}
