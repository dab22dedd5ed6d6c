using OblaRo.Models;
using System.Xml.Serialization;
using OblaRo.Extensions;

namespace OblaRo.Dto
{
    /// <summary>
    /// Transfer object for a <see cref="Limit"/>.
    /// </summary>
    public class LimitDto : CreateableDto<Limit>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LimitDto"/> class for serialization and deserialization only.
        /// </summary>
        public LimitDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LimitDto"/> class from the specified <see cref="MediaId"/> and
        /// <see cref="Limit"/>.
        /// </summary>
        /// <param name="mediaId">The <see cref="MediaId"/>.</param>
        /// <param name="limit">The <see cref="Limit"/>.</param>
        public LimitDto(MediaId mediaId, Limit limit)
        {
            // MediaId is written for the XML attribute only. CopyTo never reads it back into the
            // Limit.
            MediaId = mediaId.ToString();
            HighlighterId = limit.HighlighterId;
            LastPgLn = limit.LastPgLn;
            FirstPgLn = limit.FirstPgLn;
            // The tuned flags are stored as yes/no text, not as XML booleans.
            StopTuned = limit.IsStopTuned.ToYesNo();
            StartTuned = limit.IsStartTuned.ToYesNo();
            StartTime = limit.Start;
            StopTime = limit.Stop;
            VideoId = limit.SegmentBarcodeId;
        }

        /// <summary>
        /// Copies the values from this object to the another object.
        /// </summary>
        /// <param name="destination">The destination <see cref="Limit"/> object.</param>
        /// <param name="deepCopy"><c>true</c> to copy children by value; <c>false</c> to copy children by
        /// reference.</param>
        public override void CopyTo(Limit destination, bool deepCopy = false)
        {
            // Unlike the other DTOs, every value here is overwritten unconditionally. A missing
            // numeric attribute arrives as 0 and replaces the destination's value.
            destination.SegmentBarcodeId = VideoId;
            destination.Start = StartTime;
            destination.Stop = StopTime;
            // The stored text is lower-cased before it is compared with true.ToYesNo(), so this
            // matches only while that text is lower-case. A missing attribute (null) or any other
            // text gives false.
            destination.IsStartTuned = StartTuned?.ToLower() == true.ToYesNo();
            destination.IsStopTuned = StopTuned?.ToLower() == true.ToYesNo();
            // PageLineRange is set only when both ends are positive. With firstPGLN or lastPGLN
            // missing (read as 0), the destination keeps its current range.
            if (FirstPgLn > 0 && LastPgLn > 0)
                destination.PageLineRange = new PageLineRange(FirstPgLn, LastPgLn);
            destination.HighlighterId = HighlighterId;
        }

        /// <summary>
        /// Gets or sets a string representation of the <see cref="MediaId"/>.
        /// </summary>
        [XmlAttribute("mediaID")]
        public string MediaId { get; set; }

        /// <summary>
        /// Gets or sets the highlighter code.
        /// </summary>
        [XmlAttribute("highlighter")]
        public int HighlighterId { get; set; }

        /// <summary>
        /// Gets or sets the last page and line number.
        /// </summary>
        [XmlAttribute("lastPGLN")]
        public int LastPgLn{ get; set; }

        /// <summary>
        /// Gets or sets the first page and line number.
        /// </summary>
        [XmlAttribute("firstPGLN")]
        public int FirstPgLn { get; set; }

        /// <summary>
        /// Gets or sets the stop tuned value.
        /// </summary>
        [XmlAttribute("stopTuned")]
        public string StopTuned { get; set; }

        /// <summary>
        /// Gets or sets the start tuned value.
        /// </summary>
        [XmlAttribute("startTuned")]
        public string StartTuned { get; set; }

        /// <summary>
        /// Gets or sets the stop time of the limit.
        /// </summary>
        [XmlAttribute("stopTime")]
        public double StopTime { get; set; }

        /// <summary>
        /// Gets or sets the start time of the limit.
        /// </summary>
        [XmlAttribute("startTime")]
        public double StartTime { get; set; }

        /// <summary>
        /// Gets or sets the segment barcode ID of the limit.
        /// </summary>
        [XmlAttribute("videoID")]
        public int VideoId { get; set; }
    }
}
