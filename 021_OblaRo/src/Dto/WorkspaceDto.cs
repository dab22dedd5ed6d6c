using System.Xml.Serialization;
using OblaRo.Models;

namespace OblaRo.Dto
{
    /// <summary>
    /// Serializable workspace (a saved window layout): its name, the path of its layout file and
    /// the preset it was made from.
    /// </summary>
    [XmlType("Workspace")]
    public class WorkspaceDto : CreateableDto<Workspace>
    {
        /// <summary>
        /// For serialization and deserialization only.
        /// </summary>
        public WorkspaceDto()
        {
        }

        public WorkspaceDto(Workspace source)
        {
            Name = source.Name;
            Path = source.Path;
            Preset = source.Preset;
        }

        /// <summary>
        /// Null for a null workspace.
        /// </summary>
        public static WorkspaceDto? Create(Workspace? source)
            => source is null ? null : new WorkspaceDto(source);

        public override void CopyTo(Workspace destination, bool deepCopy = false)
        {
            destination.Name = Name ?? string.Empty;
            destination.Path = Path ?? string.Empty;
            destination.Preset = Preset;
        }

        [XmlAttribute("name")]
        public string? Name { get; set; }

        [XmlAttribute("path")]
        public string? Path { get; set; }

        [XmlAttribute("preset")]
        public WorkspacePresetKind Preset { get; set; }
    }
}
