/*
 * Maps one transcript line to XML attributes and back. Flags go out through ToYesNull and come
 * back true only when the text matches true.ToYesNo(), ignoring case, so a missing attribute reads
 * as false.
 */
#region

using System;
using System.Globalization;
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Models;

#endregion

namespace OblaRo.Dto;

public class TranscriptLineDto : CreateableDto<TranscriptLine>
{
    public TranscriptLineDto()
    {
    }

    public TranscriptLineDto(TranscriptLine source)
    {
        Page = source.Page;
        Line = source.Line;
        VideoStart = source.VideoStart;
        VideoStop = source.VideoStop;
        VideoId = source.VideoId;
        Prefix = source.Prefix.NullIfEmpty();
        // Text falls back to empty text, so the text attribute is written even when the source has
        // none.
        Text = source.Text ?? string.Empty;
        IsEdited = source.IsEdited.ToYesNull();
        IsSynched = source.IsSynced.ToYesNull();
        IsRedacted = source.IsRedacted.ToYesNull();
        // Scores use at most three decimals in invariant culture, e.g. 0.87654 becomes "0.877" and
        // 1 becomes "1"; a missing score leaves the string null.
        SyncScore = source.SyncScore.HasValue ? source.SyncScore.GetValueOrDefault().ToString("0.###", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// With this constructor, video times, video id, flags and score keep their defaults.
    /// </summary>
    public TranscriptLineDto(int page, int line, string prefix, string text)
    {
        Page = page;
        Line = line;
        Prefix = prefix;
        Text = text;
    }

    [XmlAttribute("prefix")]
    public string Prefix { get; set; }

    [XmlAttribute("text")]
    public string Text { get; set; }

    [XmlAttribute("page")]
    public int Page { get; set; }

    [XmlAttribute("line")]
    public int Line { get; set; }

    [XmlAttribute("pgLN")]
    public string PgLn { get; set; }

    [XmlAttribute("syncScore")]
    public string SyncScore { get; set; }

    [XmlAttribute("videoID")]
    public int VideoId { get; set; }

    [XmlAttribute("videoStart")]
    public double VideoStart { get; set; }

    [XmlAttribute("videoStop")]
    public double VideoStop { get; set; }

    [XmlAttribute("isEdited")]
    public string IsEdited { get; set; }

    [XmlAttribute("isSynched")]
    public string IsSynched { get; set; }

    [XmlAttribute("isRedacted")]
    public string IsRedacted { get; set; }

    public override void CopyTo(TranscriptLine destination, bool deepCopy = false)
    {
        destination.Page = Page;
        destination.Line = Line;
        destination.VideoId = VideoId;
        // Null prefix or text become empty on the model.
        destination.Prefix = Prefix ?? string.Empty;
        destination.Text = Text ?? string.Empty;
        destination.IsEdited = string.Equals(IsEdited, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
        destination.IsSynced = string.Equals(IsSynched, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
        destination.IsRedacted = string.Equals(IsRedacted, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
        destination.VideoStart = VideoStart;
        destination.VideoStop = VideoStop;
        // A missing or unparsable score becomes null; parsing uses invariant culture to match how
        // the score is written, so "0.877" reads back the same in any locale.
        destination.SyncScore = float.TryParse(SyncScore, CultureInfo.InvariantCulture, out var val) ? val : null;
    }
}
