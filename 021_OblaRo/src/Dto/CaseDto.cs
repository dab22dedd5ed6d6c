/*
 * Carries a case's name, database id, version and brief name as XML attributes. The constructor
 * copies them from a CaseProperties, and CopyTo writes them back, mapping Id to DbId and Version
 * to Ver in both directions.
 */
using System.Xml.Serialization;
using OblaRo;
using OblaRo.Models;

namespace OblaRo.Dto;

public class CaseDto : DataTransferObject<CaseProperties>
{
    public CaseDto() { }

    public CaseDto(CaseProperties source)
    {
        Name = source.Name;
        DbId = source.Id;
        Ver = source.Version;
        BriefName = source.BriefName;
    }

    public override void CopyTo(CaseProperties destination, bool deepCopy = false)
    {
        destination.Name = Name;
        destination.Id = DbId;
        destination.Version = Ver;
        destination.BriefName = BriefName;
    }

    [XmlAttribute]
    public string? Name { get; set; }

    [XmlAttribute]
    public string? DbId { get; set; }

    [XmlAttribute]
    public string? Ver { get; set; }

    [XmlAttribute]
    public string? BriefName { get; set; }
}
