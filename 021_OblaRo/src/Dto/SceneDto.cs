/*
 * Turns a scene record into attribute-only XML, copying wait time, auto-advance flag, attachment
 * type, id, name and Bates number, and barcode. The sourceXmlIndex attribute ties the scene to an
 * entry in the treatment or clip-record arrays exported beside it. It finds that entry by matching
 * the attachment's AutoId and stores its zero-based position. Exhibit attachments search only
 * treatments, and designation and clip attachments search only clip records. With no match or a
 * null array, Index stays null.
 */
#region

using System;
using System.Linq;
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;

#endregion

namespace OblaRo.Dto;

public class SceneDto : DataTransferObject
{
    public SceneDto()
    {
    }

    public SceneDto(ISceneRecord source, SceneTreatmentDto[] treatments, ClipRecordDto[] clipRecords)
    {
        WaitSeconds = source.WaitSeconds;
        // A scene without attributes counts as not auto-advancing, which a designation scene then
        // turns into yes.
        var isAutoAdvance = source.Attributes?.IsAutoAdvance ?? false;
        // some legacy data includes scenes of SceneType.Designation
        // for these we should set AutoAdvance to !IsAutoAdvance
        if (source is DesignationScene)
        {
            AutoAdvance = (!isAutoAdvance).ToYesNo();
        }
        else
        {
            AutoAdvance = isAutoAdvance.ToYesNo();
        }

        AttachmentType = source.SourceType.ToString();
        AttachmentMediaId = source.Attachment?.MediaId.ToString();
        AttachmentName = source.Attachment?.Name;
        if (source.Attachment is IL2Media l2Rec)
        {
            AttachmentBatesNumber = l2Rec.BatesNumber;
        }
        BarcodeId = source.BarcodeId;
        // Hidden is always written as no here.
        IsHidden = false.ToYesNo();

        // scene type-specific assignments
        if (treatments != null)
        {
            if (AttachmentType == MediaType.Exhibit.ToString())
            {
                var dto = treatments.FirstOrDefault(i => i.AutoId == source.Attachment?.AutoId);
                if (dto != null)
                {
                    // Position is zero-based, so a match in the third treatment stores "2".
                    Index = treatments.IndexOf(dto).ToString();
                }
            }
        }
        if (clipRecords != null)
        {
            if (AttachmentType == MediaType.Designation.ToString() || AttachmentType == MediaType.Clip.ToString())
            {
                var dto = clipRecords.FirstOrDefault(i => i.AutoId == source.Attachment?.AutoId);
                if (dto != null)
                {
                    // The attachment type can equal only one of the compared values, so at most
                    // one of the two blocks sets Index.
                    Index = clipRecords.IndexOf(dto).ToString();
                }
            }
        }
    }

    [XmlAttribute("sourceXmlIndex")]
    public string Index { get; set; }

    [XmlAttribute("waitSeconds")]
    public double WaitSeconds { get; set; }

    [XmlAttribute("autoAdvance")]
    public string AutoAdvance { get; set; }

    [XmlAttribute("sourceType")]
    public string AttachmentType { get; set; }

    [XmlAttribute("sourceId")]
    public string AttachmentMediaId { get; set; }

    [XmlAttribute("sourceName")]
    public string AttachmentName { get; set; }

    [XmlAttribute("sourceBatesNumber")]
    public string AttachmentBatesNumber { get; set; }

    [XmlAttribute("barcodeId")]
    public int BarcodeId { get; set; }

    [XmlAttribute("isHidden")]
    public string IsHidden { get; set; }
}
