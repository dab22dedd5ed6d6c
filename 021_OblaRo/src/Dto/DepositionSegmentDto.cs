/*
 * Maps one segment element of a transcript XML file to and from a deposition segment model. The
 * model constructor can prefill its values from the transcript file already on disk, then takes
 * the barcode id and filename from the live segment. CopyTo writes those values back into the
 * segment and its limit, normalising page-line numbers and parsing the yes/no tuning flags.
 */
using System.Collections.Generic;
using System.Linq;


namespace OblaRo.Dto
{
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using OblaRo.Extensions;
using Models = OblaRo.Models;
using OblaRo.IO;

    public class DepositionSegmentDto : DataTransferObject<Models.DepositionSegment>
    {
        [System.Xml.Serialization.XmlAttributeAttribute("filename")]
        public string Filename { get; set; } = Constants.FilenameNoSync;

        [System.Xml.Serialization.XmlAttributeAttribute("startTuned")]
        public string StartTuned { get; set; } = false.ToYesNo();

        [System.Xml.Serialization.XmlAttributeAttribute("stopTuned")]
        public string StopTuned { get; set; } = false.ToYesNo();

        public DepositionSegmentDto()
        {

        }

        /// <summary>
        /// Lines, times and tuning flags come from the matching segment in the first deposition of
        /// the saved transcript, when that file exists; Id and Filename are then taken from the
        /// model, so they win over the file's values.
        /// </summary>
        public DepositionSegmentDto(Models.DepositionSegment segment, Models.Deposition deposition, IFileManager fileManager)
        {
            var trans = deposition.Transcript;
            var path = trans?.GetAbsoluteFilePath();
            if (trans != null && fileManager.IsFile(path))
            {
                var xmlTrans = OblaRo.IO.XmlUtil.Load<TranscriptDto>(path);
                // Segments are matched by the limit's barcode id, so a segment with no match in
                // the file keeps the defaults set on the properties.
                var dto = xmlTrans.Depositions?.FirstOrDefault()?.Segments?.FirstOrDefault(s => s.Id == segment.Limit.SegmentBarcodeId);
                dto?.CopyTo(this);
            }

            Id = segment.Limit.SegmentBarcodeId;
            Filename = segment.Filename;
        }

        public override void CopyTo(Models.DepositionSegment destination, bool deepCopy = false)
        {
            destination.Filename = Filename;
            destination.BarcodeId = Id;

            var limit = destination.Limit ?? destination.CreateLimit();
            var start = FirstPgLn;
            var stop = LastPgLn;
            // Values under 100 are lifted by 100, then any multiple of 100 is moved up by one: 0
            // becomes 100 and then 101, 57 becomes 157, and 300 becomes 301.
            if (start < 100)
                start += 100;
            if (stop < 100)
                stop += 100;
            if (start % 100 == 0)
                start++;
            if (stop % 100 == 0)
                stop++;

            limit.FirstPgLn = start;
            limit.LastPgLn = stop;
            limit.SegmentBarcodeId = Id;
            limit.Start = StartTime;
            limit.Stop = StopTime;
            // A flag counts as tuned only when it equals the yes form of true, ignoring case; any
            // other text, including null, is false.
            limit.IsStartTuned = string.Equals(StartTuned, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
            limit.IsStopTuned = string.Equals(StopTuned, true.ToYesNo(), StringComparison.OrdinalIgnoreCase);
            destination.Limit = limit;
        }

        public void CopyTo(DepositionSegmentDto destination, bool deepCopy = false)
        {
            destination.Id = Id;
            destination.Filename = Filename;
            destination.StartTime = StartTime;
            destination.StopTime = StopTime;
            destination.FirstPgLn = FirstPgLn;
            destination.LastPgLn = LastPgLn;
            destination.StartTuned = StartTuned;
            destination.StopTuned = StopTuned;
            // Array Clone copies only the array, so with deepCopy both DTOs still share the same
            // TranscriptLineDto instances.
            destination.TranscriptLines = deepCopy ? (TranscriptLineDto[])TranscriptLines?.Clone() : TranscriptLines;
        }

        [System.Xml.Serialization.XmlAttributeAttribute("ID")]
        public int Id { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("startTime")]
        public double StartTime { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("stopTime")]
        public double StopTime { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("firstPGLN")]
        public int FirstPgLn { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("lastPGLN")]
        public int LastPgLn { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute("depoLine")]
        public TranscriptLineDto[] TranscriptLines { get; set; }
    }
}

#pragma warning restore 1591
