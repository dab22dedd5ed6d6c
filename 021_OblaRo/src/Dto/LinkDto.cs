/*
 * Builds the XML form of a Link. The constructor turns the link's source type, page and line,
 * start time and attachment identity into attribute values, and writes the boolean flags through
 * ToYesNo. For scene treatments it also stores the attachment's position in the supplied treatment
 * array, so the link can be matched to that treatment entry.
 */
using System.Linq;
using System.Xml.Serialization;
using OblaRo;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Dto;

public class LinkDto : DataTransferObject
{
    public LinkDto() { }

    public LinkDto(Link source, SceneTreatmentDto[]? treatments)
    {
        AttachmentType = source.SourceType.ToString();
        PgLn = source.PageLine.PgLn;
        Line = source.Line;
        Page = source.Page;
        // When the link has no Attributes, this flag, HideVideo, HideText and IsTuned all stay
        // null.
        SplitScreen = source.Attributes?.IsSplitScreen.ToYesNo();
        HideVideo = source.Attributes?.HideVideo.ToYesNo();
        HideText = source.Attributes?.HideText.ToYesNo();
        // HideLink is set only for a link without an attachment. Otherwise it stays null, and
        // XmlSerializer leaves a null attribute out.
        HideLink = source.Attachment == null
            ? true.ToYesNo()
            : null;
        IsTuned = source.Attributes?.IsTuned.ToYesNo();
        VideoTime = source.Start;
        AttachmentMediaId = source.Attachment?.Barcode;
        AttachmentDatabaseId = source.Attachment?.DatabaseId.ToString();

        // Index is filled only for scene-treatment links when treatments are given. It stays null
        // if no treatment's AutoId equals the attachment's AutoId.
        if (treatments != null && source.SourceType == MediaType.SceneTreatment)
        {
            var treatment = treatments.FirstOrDefault(i => i.AutoId == source.Attachment?.AutoId);
            if (treatment != null)
            {
                Index = treatments.IndexOf(treatment).ToString();
            }
        }
    }

    [XmlAttribute("sourceXmlIndex")]
    public string? Index { get; set; }

    [XmlAttribute("sourceType")]
    public string? AttachmentType { get; set; }

    [XmlAttribute("pgLN")]
    public int PgLn { get; set; }

    [XmlAttribute("line")]
    public int Line { get; set; }

    [XmlAttribute("page")]
    public int Page { get; set; }

    [XmlAttribute("splitScreen")]
    public string? SplitScreen { get; set; }

    [XmlAttribute("hideVideo")]
    public string? HideVideo { get; set; }

    [XmlAttribute("hideText")]
    public string? HideText { get; set; }

    [XmlAttribute("hideLink")]
    public string? HideLink { get; set; }

    [XmlAttribute("isTuned")]
    public string? IsTuned { get; set; }

    [XmlAttribute("videoPos")]
    public double VideoTime { get; set; }

    [XmlAttribute("srcMediaID")]
    public string? AttachmentMediaId { get; set; }

    [XmlAttribute("sourceDbID")]
    public string? AttachmentDatabaseId { get; set; }
}
