/*
 * Holds the XML data objects for transcripts and reports. A static factory turns models and values
 * into DTOs and gives null for null input. Report classes describe the "oblaRo" report document.
 * DepositionDto moves a deposition between its XML form and the model: Create builds it from a
 * deposition and its segments, and CopyTo writes it back into a Deposition and its Transcript.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SB = System.Text;
using System.Xml.Schema;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Collections;
using System.IO.Pipes;
using OblaRo.Dto.Drawing;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Transcripts;
using System.Text.Json.Serialization;
using System.Linq.Expressions;


namespace OblaRo.Dto
{
    /// <summary>
    /// Each Create overload passes null input through as null, so callers can assign the result to
    /// optional DTO properties without checking first.
    /// </summary>
    public static class Dto
    {
        public static TranscriptSyncInfoDto Create(TranscriptSyncInfo value)
        {
            if (value == null)
                return null;
            return new TranscriptSyncInfoDto(value);
        }
        
        public static TranscriptSyncInfoDto[] CreateEach(IReadOnlyList<TranscriptSyncInfo> values)
        {
            if (values == null)
                return null;
            // Every null entry becomes null through Create before the WhereNotNull step, and a
            // null list gives a null array, not an empty one.
            return values.Select(Create).WhereNotNull().ToArray();
        }
        
        public static DrawingDto Create(CanvasDrawing value)
        {
            if (value == null)
                return null;
            return new DrawingDto(value);
        }

        public static BrushDto Create(Brush value)
        {
            if (value == null)
                return null;
            return new BrushDto(value);
        }


        /// <summary>
        /// Creates a <see cref="StringDto"/> from <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Value to create the DTO from.<br/>Can not be <see langword="null"/>.</param>
        /// <param name="returnNullIfEmptyOrWhitespace">Returns <see langword="null"/> if the value is <see langword="null"/>, empty or is only whitespace given a value of <see langword="true" /> <br/>Optional - default is <see langword="false" />.</param>
        public static StringDto Create(string value, bool returnNullIfEmptyOrWhitespace = false)
        {
            // With the flag set, null, "" and "   " all give null; without it only null does, so
            // "" still yields a StringDto holding the empty string.
            if (returnNullIfEmptyOrWhitespace)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return null;
            }

            if (value == null)
                return null;
            return new StringDto(value);
        }
        
        /// <summary>
        /// Creates a <see cref="ValueDto{T}"/> of type bool from <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Value to create the DTO from.<br/>Can not be <see langword="null"/>.</param>
        /// <param name="returnNullIfFalse">Returns <see langword="null"/> if the value is <see langword="false" /> <br/>Optional - default is <see langword="false" />.</param>
        public static ValueDto<bool> Create(bool value, bool returnNullIfFalse = false)
        {
            // With returnNullIfFalse left false a DTO is always returned; with it true, only a
            // true value gives a DTO and false gives null.
            if(returnNullIfFalse == false || value)
                return new ValueDto<bool>(value);
            return null;
        }

        /// <summary>
        /// Creates a <see cref="ValueDto{T}"/> from <paramref name="value"/>.
        /// </summary>
        /// <param name="value">Value to create the DTO from.<br/>Can not be <see langword="null"/>.</param>
        public static ValueDto<T> Create<T>(T value) where T : struct
        {
            return new ValueDto<T>(value);
        }

        public static ValueDto<T>[] CreateEach<T>(IReadOnlyList<T> values) where T : struct
        {
            if (values == null)
                return null;
            // Overload resolution picks Create<T>(T) here, so each element yields a DTO and the
            // array has the same length as the list.
            return values.Select(Create).ToArray();
        }

        /// <summary>
        /// Creates a <see cref="ValueDto{T}"/> from <paramref name="value"/> but returns <see langword="null"/> if the value is <see langword="null" />.
        /// </summary>
        /// <param name="value">Value to create the DTO from.<br/>Can be <see langword="null"/>.</param>
        public static ValueDto<T> Create<T>(T? value) where T : struct
        {
            // A null value gives null instead of a DTO holding default(T).
            if (value == null)
                return null;
            return new ValueDto<T>(value.Value);
        }
        
    }
}




#pragma warning disable 1591

namespace OblaRo.Dto
{
    /// <summary>
    /// Reports are written as repeated "Report" elements directly under the "oblaRo" root, with
    /// no wrapper element.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("oblaRo")]
    public class DepoRunReportsDto : RootDto
    {
        public DepoRunReportsDto() : base(null)
        {
        }

        [System.Xml.Serialization.XmlElementAttribute("Report")]
        public DepoRunReportDto[] Reports
        {
            get;
            set;
        }
    }


    public class DepoRunReportDto : DataTransferObject
    {
        public DepoRunReportDto()
        {
        }

        /// <summary>
        /// XmlArray writes a "Highlighters" wrapper element, and each item inside takes its element
        /// name from the Highlighter type name on the item class.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("Highlighters")]
        public DepoRunReportHighlighterDto[] Highlighters
        {
            get;
            set;
        }

        /// <summary>
        /// Serialised under "Presentations", with each entry named "Presentation" by the type
        /// attribute on DepoRunReportScriptDto.
        /// </summary>
        [System.Xml.Serialization.XmlArrayAttribute("Presentations")]
        public DepoRunReportScriptDto[] Scripts
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("type")]
        public string Type
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("printColorKey")]
        public string PrintColorKey
        {
            get;
            set;
        }

        /// <summary>
        /// Report options such as this one are kept as raw attribute strings, so no parsing happens
        /// when the report is read or written.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("includeCoverPage")]
        public string IncludeCoverPage
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("format")]
        public string Format
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("coverTitle")]
        public string CoverTitle
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("coverId")]
        public string CoverId
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("imageurl")]
        public string ImageUrl
        {
            get;
            set;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute("Highlighter")]
    public class DepoRunReportHighlighterDto : DataTransferObject
    {
        public DepoRunReportHighlighterDto()
        {
        }

        [System.Xml.Serialization.XmlAttributeAttribute("number")]
        public System.Nullable<int> Number
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("color")]
        public string Color
        {
            get;
            set;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute("Presentation")]
    public class DepoRunReportScriptDto : DataTransferObject
    {
        public DepoRunReportScriptDto()
        {
        }

        [System.Xml.Serialization.XmlArrayAttribute("Scenes")]
        public DepoRunReportSceneDto[] Scenes
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlArrayAttribute("Times")]
        public DepoRunReportTimeDto[] Times
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlArrayAttribute("Exhibits")]
        public DepoRunReportExhibitDto[] Exhibits
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("mediaid")]
        public string MediaId
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("deponent")]
        public string Deponent
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("maxLineLength")]
        public string MaxLineLength
        {
            get;
            set;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute("Scene")]
    public class DepoRunReportSceneDto : DataTransferObject
    {
        public DepoRunReportSceneDto()
        {
        }

        [System.Xml.Serialization.XmlArrayAttribute("Lines")]
        public DepoRunReportLineDto[] Lines
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("barcode")]
        public string Barcode
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("source")]
        public string Source
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("designation")]
        public string Designation
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("duration")]
        public string Duration
        {
            get;
            set;
        }

        /// <summary>
        /// Read as an int here, so a non-numeric highlighter attribute on a scene fails
        /// deserialisation, while the time entry below keeps the same attribute as a string.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("highlighter")]
        public int Highlighter
        {
            get;
            set;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute("Line")]
    public class DepoRunReportLineDto : DataTransferObject
    {
        public DepoRunReportLineDto()
        {
        }

        [System.Xml.Serialization.XmlAttributeAttribute("page")]
        public string Page
        {
            get;
            set;
        }

        /// <summary>
        /// The Line property is read from and written to the "number" attribute.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("number")]
        public string Line
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("prefix")]
        public string Prefix
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("text")]
        public string Text
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("links")]
        public string Links
        {
            get;
            set;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute("Time")]
    public class DepoRunReportTimeDto : DataTransferObject
    {
        public DepoRunReportTimeDto()
        {
        }

        [System.Xml.Serialization.XmlAttributeAttribute("label")]
        public string Label
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("duration")]
        public string Duration
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("highlighter")]
        public string Highlighter
        {
            get;
            set;
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute("Exhibit")]
    public class DepoRunReportExhibitDto : DataTransferObject
    {
        public DepoRunReportExhibitDto()
        {
        }

        [System.Xml.Serialization.XmlAttributeAttribute("barcode")]
        public string Barcode
        {
            get;
            set;
        }
    }
}

#pragma warning disable 1591

namespace OblaRo.Dto {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using OblaRo.Extensions;
    using OblaRo.IO;
    using OblaRo.Transcripts;
    using OblaRo.Data;
    using System.Threading.Tasks;
    
    
    /// <summary>
    /// Binds one deposition element, holding deponent names, date, time and lines per page, with
    /// its video segments as "depoVideo" children.
    /// </summary>
    public class DepositionDto : DataTransferObject<Deposition> {
        
        public DepositionDto() {
        }

        public DepositionDto(bool isNonDepoTranscript)
        {
            IsNonDepoTranscript = isNonDepoTranscript.ToYesNull();
        }

        /// <summary>
        /// The transcript is reused when present, and the deepCopy argument is passed on as the
        /// sortByPageLine flag of the transcript overload.
        /// </summary>
        public override void CopyTo(Deposition destination, bool deepCopy = false) {
            var trans = destination.Transcript ?? destination.CreateTranscript();
            CopyTo(trans, deepCopy);
            var segmentDtos = this.Segments;
            if(trans.SyncInfo != null) {
                // Sync info from the file replaces the deposition's attribute only when none is
                // stored or the file's SynchedOn is later.
                var oldInfo = destination.Attributes?.SyncInfo;
                if(oldInfo == null || oldInfo.SynchedOn < trans.SyncInfo.SynchedOn) {
                    destination.GetAttributes().SyncInfo = trans.SyncInfo;
                }
            }
            destination.Transcript = trans;
            // MediaId is used as the name when it has text; otherwise a name is built from
            // deponent name, date and time, and the Id always follows the name.
            destination.Name = !string.IsNullOrWhiteSpace(MediaId) ? MediaId : Deposition.FormatId(DepoFirstName, DepoLastName, Date, Time);
            destination.Id = destination.Name;
            // This only ever sets the flag to true; a file without the yes value leaves an
            // existing true flag in place.
            if(IsNonDepoTranscript?.ToLower() == OblaRo.Extensions.StringExtensions.ToYesNo(true)) {
                destination.GetAttributes().IsNonDepoTranscript = true;
            }
            // With no segments in the file all children are removed, and the deposition filename
            // is left as it was.
            if(segmentDtos == null) {
                destination.Children.Clear();
                return;
            }
            var list = new List<DepositionSegment>();
            double timeOffset = 0;
            // Barcodes are numbered from 1 over the non-null segment DTOs in file order, so a null
            // entry does not use up a number.
            var barcode = 1;
            var existing = destination.Children.ReadOnly;
            foreach(var segmentDto in segmentDtos) {
                if(segmentDto == null)
                    continue;
                // A child with the same barcode is reused, so its identity is kept across loads;
                // the barcode set by the segment's own CopyTo is overwritten just below.
                DepositionSegment segment = existing.FirstOrDefault(e => e.BarcodeId == barcode) ?? destination.CreateChild();
                segmentDto.CopyTo(segment);
                // Segment times are stored relative to their own video, so each is shifted by the
                // total length of the earlier segments. Example: a first segment 0 to 60 gives
                // offset 60; a second segment 5 to 35 becomes 65 to 95, and the offset grows to
                // 90.
                segment.Limit.Start += timeOffset;
                segment.Limit.Stop += timeOffset;
                segment.BarcodeId = barcode;
                segment.DisplayOrder = barcode;
                segment.AdmittedOn = destination.AdmittedOn;
                list.Add(segment);
                // The first segment's file becomes the deposition's filename.
                if(list.Count == 1)
                    destination.Filename = segment.Filename;
                timeOffset += segment.Limit.Stop - segment.Limit.Start;
                barcode++;
            }
            // Only the segments built in this loop make up the new child list, so existing
            // children whose barcode was not reached are not in it.
            destination.Children.SetItems(list.AsReadOnlyArray());
            destination.Children.ReassignDisplayOrder();
        }
        

        /// <summary>
        /// Rebuilds the transcript header and its line list from the XML, keeping only lines with a
        /// valid page and line number.
        /// </summary>
        public void CopyTo(Transcript destination, bool sortByPageLine)
        {
            DateTime? dateTime = null;
            if (TranscriptToolkit.TryParseTranscriptDate(Date, out var tmpDate))
                dateTime = tmpDate;

            if (!string.IsNullOrWhiteSpace(Time))
            {
                // The time is parsed with the placeholder day 0001-01-01 in front so the same date
                // parser accepts it. With no date, the result is that placeholder day at the given
                // time; otherwise only its time of day is added to the parsed date.
                if (TranscriptToolkit.TryParseTranscriptDate("0001-01-01 " + Time, out var tmpTime))
                {
                    if (dateTime == null)
                        dateTime = tmpTime;
                    else
                        dateTime += tmpTime.TimeOfDay;
                }
            }
            destination.Date = dateTime;
            
            destination.Deponent = TranscriptToolkit.JoinName(DepoFirstName, DepoLastName, true);
            destination.LinesPerPage = LinesPerPage;
            // When the DTO cannot produce sync info or history, the values already on the
            // transcript are kept.
            if(SyncInfo.TryCreate(out var si))
                destination.SyncInfo = si;
            if(SyncHistory.TryCreateEach(out var shs))
                destination.SyncHistory = shs;

            var segments = this.Segments;
            
            if (segments?.Length > 0)
            {
                var lines = new List<TranscriptLine>();
                foreach (var d in segments)
                {
                    if (d.TranscriptLines.TryCreateEach(out var nodes))
                    {
                        // Lines need a page above 0 and a line number from 1 to 99, so entries
                        // with 0 or 100 and up are dropped.
                        lines.AddRange(nodes.Where(d => d.Line > 0 && d.Page > 0 && d.Line <= 99));
                    }
                }

                if (lines.Count > 0)
                {
                    if (sortByPageLine)
                    {
                        /* correct for documents who do not start on page 1 (e.g., documents using a rough draft
                         *   numbering system starting on page 901). */
                        if (lines.Count > LinesPerPage)
                        {
                            sortByPageLine = false;// only part way in for performance - real check is below
                            for (int i = 0; i < lines.Count; i++)
                            {
                                var line = lines[i];
                                int prev = i == 0 ? 0 : lines[i - 1].Line;
                                // The first line counts against 0, and any line numbered 1 is
                                // never treated as a break, so page changes do not trigger a sort.
                                // A run 1, 2, 4 breaks at 4 and forces the sort.
                                if (line.Line > 1 && line.Line != prev + 1)
                                {
                                    sortByPageLine = true;
                                    break;
                                }
                            }
                        }

                        if (sortByPageLine)
                        {
                            // Sorts ascending by the combined page-line value; List.Sort is not
                            // stable, so lines with equal values may change places.
                            lines.Sort((x, y) => Comparer<int>.Default.Compare(x.PageLine.PgLn, y.PageLine.PgLn));
                        }
                    }

                    // Sync times are corrected only after the final order is set, because the
                    // correction works on lines in list order.
                    TranscriptLineExtensions.CorrectSyncTimes(lines);

                    for (int i = 0; i < lines.Count; i++)
                    {
                        var l = lines[i];
                        l.Index = i;
                        // Start and stop times are rounded to a tenth of a second, so 12.34 s
                        // becomes 12.3 s.
                        var s = TimeSpan.FromSeconds(Math.Round(l.VideoStartTime.TotalSeconds, 1));
                        var e = TimeSpan.FromSeconds(Math.Round(l.VideoStopTime.TotalSeconds, 1));
                        l.VideoStartTime = s;
                        l.VideoStopTime = e;
                    }

                    destination.Lines.SetItems(lines.AsReadOnlyArray());
                    // The range uses the first and last lines in list order, which are the lowest
                    // and highest page-lines only when the list was sorted or already in order.
                    destination.PageLineRange = new PageLineRange(lines.First().PageLine, lines.Last().PageLine);
                }
            }

            if (destination.Filename == null)
                destination.SetDefaultFilename();
        }
        
        /// <summary>
        /// Builds the DTO from the model: the deponent is split into first and last name, the
        /// transcript date is split into separate date and time strings that CopyTo joins again,
        /// and MediaId takes the deposition id. Each segment DTO loads the saved transcript file on
        /// its own to fill in its lines.
        /// </summary>
        public static DepositionDto Create(Deposition deposition, IReadOnlyList<DepositionSegment> segments, IFileManager fileManager) {
            var result = new DepositionDto();
            var transcript = deposition.Transcript;
            if(transcript != null) {
                var names = TranscriptToolkit.SplitToFirstLastName(transcript.Deponent, true);
                result.DepoFirstName = names[0];
                result.DepoLastName = names[1];
                result.Date = transcript.Date.ToTranscriptDateString();
                result.Time = transcript.Date.ToTranscriptTimeString();
                result.LinesPerPage = transcript.LinesPerPage;
                result.IsNonDepoTranscript = (deposition.Attributes?.IsNonDepoTranscript ?? false).ToYesNo();
                result.SyncInfo = Dto.Create(transcript.SyncInfo);
                result.SyncHistory = Dto.CreateEach(transcript.SyncHistory);
            }
            result.Segments = segments.SelectToArray(s => new DepositionSegmentDto(s, deposition, fileManager));
            result.MediaId = deposition.Id;
            return result;
        }
        
        public static async Task<DepositionDto> Create(Deposition source, IRepositoryReadContext repo, IFileManager fileManager)
        {
            // Children are loaded first so that Children.ReadOnly holds the current segments when
            // they are turned into DTOs.
            await source.LoadChildren(repo);
            return Create(source, source.Children.ReadOnly, fileManager);
        }
        
        [System.Xml.Serialization.XmlElementAttribute("depoVideo")]
        public DepositionSegmentDto[] Segments {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("mediaId")]
        public string MediaId {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("depoLastName")]
        public string DepoLastName {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("depoFirstName")]
        public string DepoFirstName {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("date")]
        public string Date
        {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("time")]
        public string Time
        {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("linesPerPage")]
        public int LinesPerPage {
            get;
            set;
        }
        
        /// <summary>
        /// Stored in the "isTrialTranscript" attribute; only the yes value marks a non-deposition
        /// transcript when it is read back.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("isTrialTranscript")]
        public string IsNonDepoTranscript {
            get;
            set;
        }
        
        /// <summary>
        /// It has no XML attribute, so the serializer writes it as a child element named after the
        /// property.
        /// </summary>
        public TranscriptSyncInfoDto SyncInfo
        {
            get;
            set;
        }

        public TranscriptSyncInfoDto[] SyncHistory
        {
            get;
            set;
        }
    }
}
