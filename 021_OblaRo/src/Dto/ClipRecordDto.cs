/*
 * Holds a clip record read from XML attributes and child elements, and writes it onto an
 * IClipRecord through CopyTo. Every destination gets the name, the video id and the start and stop
 * seconds. Only a Designation destination also gets the yes/no flags, the edited transcript lines,
 * the page-line range and the highlighter. The flags are stored as text and turned into booleans
 * by comparing them with the text that true.ToYesNo() gives.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using OblaRo;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Dto;

public class ClipRecordDto : DataTransferObject<IClipRecord>
{
    public ClipRecordDto() { }

    public override void CopyTo(IClipRecord destination, bool deepCopy = false)
    {
        destination.Name = Name;
        
        // A limit is created only when the destination has none, so an existing limit is updated
        // in place rather than replaced.
        destination.Limit ??= destination.CreateLimit();
        destination.Limit.SegmentBarcodeId = VideoId;
        // StartTime and StopTime hold seconds as doubles, so 12.5 becomes a span of twelve and a
        // half seconds.
        destination.Limit.SetBeginTime(TimeSpan.FromSeconds(StartTime));
        destination.Limit.SetEndTime(TimeSpan.FromSeconds(StopTime));
        
        if (destination is Designation designation)
        {
            var attributes = designation.GetAttributes();
            // A flag is true only when its lower-cased text equals true.ToYesNo(). A null
            // attribute, or any other text, leaves the flag false.
            attributes.ScrollText = ScrollText?.ToLower() == true.ToYesNo();
            // EditedLines is replaced only when TryCreateEach succeeds. Otherwise the attributes
            // keep whatever lines they already held.
            if (TranscriptLines.TryCreateEach(out var lines)) attributes.EditedLines = lines.ToList();
            attributes.HideVideo = IsVideoHidden?.ToLower() == true.ToYesNo();
            destination.Limit.IsStartTuned = StartTuned?.ToLower() == true.ToYesNo();
            destination.Limit.IsStopTuned = StopTuned?.ToLower() == true.ToYesNo();
            // FirstPgLn and LastPgLn are plain ints, so a record that lacks these attributes
            // builds its range from two zeros.
            destination.Limit.PageLineRange = new PageLineRange(FirstPgLn, LastPgLn);
            destination.Limit.HighlighterId = HighlighterId;
        }
    }

    [XmlAttribute("name")]
    public string? Name { get; set; }

    [XmlIgnore]
    public string? MediaId { get; set; }

    [XmlIgnore]
    public int AutoId { get; set; }

    [XmlAttribute("mediaID")]
    public string? L1MediaId { get; set; }

    [XmlAttribute("modifiedOn")]
    public string? ModifiedOn { get; set; }

    [XmlAttribute("modifiedBy")]
    public string? ModifiedBy { get; set; }

    [XmlAttribute("createdOn")]
    public string? CreatedOn { get; set; }

    [XmlAttribute("createdBy")]
    public string? CreatedBy { get; set; }

    [XmlAttribute("admittedOn")]
    public string? AdmittedOn { get; set; }

    [XmlAttribute("highlighter")]
    public int HighlighterId { get; set; }

    [XmlAttribute("noScene")]
    public string? NoScene { get; set; }

    [XmlAttribute("scrollText")]
    public string? ScrollText { get; set; }

    [XmlAttribute("hideVideo")]
    public string? IsVideoHidden { get; set; }

    [XmlAttribute("hasText")]
    public string? HasText { get; set; }

    [XmlAttribute("lastPGLN")]
    public int LastPgLn { get; set; }

    [XmlAttribute("firstPGLN")]
    public int FirstPgLn { get; set; }

    [XmlAttribute("stopTuned")]
    public string? StopTuned { get; set; }

    [XmlAttribute("startTuned")]
    public string? StartTuned { get; set; }

    [XmlAttribute("stopTime")]
    public double StopTime { get; set; }

    [XmlAttribute("startTime")]
    public double StartTime { get; set; }

    [XmlAttribute("videoID")]
    public int VideoId { get; set; }

    [XmlElement("depoLine")]
    public TranscriptLineDto[]? TranscriptLines { get; set; }

    [XmlElement("link")]
    public LinkDto[]? Links { get; set; }
}
