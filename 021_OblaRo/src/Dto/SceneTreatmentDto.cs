/*
 * Holds one annotation in XML: flags, display order, barcode, raw data and a nested treatment
 * element, plus two attributes kept for reading older files.
 */
#region

using System;
using System.Xml.Serialization;
using OblaRo.Dto.Drawing;
using OblaRo.Models;

#endregion

namespace OblaRo.Dto;

public class SceneTreatmentDto : DataTransferObject<IAnnotationRecord>
{
    public SceneTreatmentDto()
    {
    }

    [XmlAttribute("flags")]
    public int Flags { get; set; }

    [XmlAttribute("displayOrder")]
    public int DisplayOrder { get; set; }

    [XmlAttribute("barcode")]
    public string MediaId { get; set; }

    [XmlAttribute("splitScreenCaseId"), Obsolete("this info is now contained in the Treatment property; here for backward compatibility with v3")]
    public string SplitScreenCaseId { get; set; }

    [XmlAttribute("caseId"), Obsolete("this info has been removed; here for backward compatibility with v3")]
    public string CaseId { get; set; }

    /// <summary>
    /// Not serialized; SceneDto matches it against a scene attachment's AutoId to find this entry's
    /// array position.
    /// </summary>
    [XmlIgnore]
    public int AutoId { get; set; }

    [XmlElement("data")]
    public string Ocz { get; set; }

    [XmlElement("OblaRoMediaTreatment")]
    public Drawing.TreatmentDto Treatment { get; set; }

    public override void CopyTo(IAnnotationRecord destination, bool deepCopy = false)
    {
        // Only the nested treatment is applied; without one the destination is left unchanged.
        Treatment?.CopyTo(destination);
    }
}
