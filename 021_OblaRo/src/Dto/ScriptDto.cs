/*
 * Describes one presentation in the export as name and media id attributes plus repeated scene,
 * designation, treatment and highlighter elements, where scenes point into the designation and
 * treatment arrays by position.
 */
#region

using System.Xml.Serialization;

#endregion

namespace OblaRo.Dto;

public class ScriptDto : DataTransferObject
{
    public ScriptDto()
    {
    }

    [XmlAttribute("name")]
    public string Name { get; set; }

    [XmlAttribute("mediaID")]
    public string MediaId { get; set; }

    [XmlElement("scene")]
    public SceneDto[] Scenes { get; set; }

    [XmlElement("designation")]
    public ClipRecordDto[] ClipRecords { get; set; }

    [XmlElement("treatment")]
    public SceneTreatmentDto[] Treatments { get; set; }

    [XmlElement("highlighter")]
    public DesignationHighlighterDto[] Highlighters { get; set; }
}
