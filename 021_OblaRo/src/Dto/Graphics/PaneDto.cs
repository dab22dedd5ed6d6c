using System.Xml.Serialization;

namespace OblaRo.Dto.Graphics
{
    // MARK: PaneDto

    /// <summary>
    /// DTO for the Pane root record.
    /// </summary>
    [XmlType(Namespace = ObsidianXml.Namespace)]
    public class PaneDto
    {
        /// <summary>
        /// Gets the current schema version string.
        /// </summary>
        public const string CurrentVersion = "1.3";

        /// <summary>
        /// Gets or sets the schema version.
        /// </summary>
        [XmlAttribute]
        public string Version { get; set; } = CurrentVersion;

        /// <summary>
        /// Gets the geometry fingerprint.
        /// </summary>
        [XmlAttribute]
        public string? Fingerprint { get; set; }

        /// <summary>
        /// Gets the pane layout.
        /// </summary>
        public LayoutDto? PaneLayout { get; set; }

        /// <summary>
        /// Gets the media items.
        /// </summary>
        [XmlElement("Media")]
        public MediaDto[]? Media { get; set; }

        /// <summary>
        /// Gets the pane's annotations.
        /// </summary>
        [XmlElement("Annotation")]
        public AnnotationDto[]? Annotations { get; set; }

        /// <summary>
        /// Gets the primary media item of the pane.
        /// </summary>
        [XmlIgnore]
        public MediaDto? PrimaryMedia => Media?.Length > 0 ? Media[0] : null;

        /// <summary>
        /// Gets a value indicating whether all fields are nil/default.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty => this.PaneLayout is null && (this.Annotations is null || this.Annotations.Length == 0) &&
          (this.Media is null || this.Media.Length == 0 || this.Media.All(m => m.IsEmpty));
    }
}
