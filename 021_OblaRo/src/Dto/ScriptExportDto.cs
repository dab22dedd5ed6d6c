/*
 * Root of the oblaRo export document, holding presentation and deposition elements side by side.
 */
#region

using System.Xml.Serialization;

#endregion

namespace OblaRo.Dto;

[XmlRoot("oblaRo")]
public class ScriptExportDto : RootDto
{
    public ScriptExportDto() : base(null)
    {
    }

    [XmlElement("presentation")]
    public ScriptDto[] Scripts { get; set; }

    [XmlElement("deposition")]
    public DepositionDto[] Depositions { get; set; }
}
