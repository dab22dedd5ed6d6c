/*
 * Read-only report view of a link. It holds the link's own id, the attached media id if there is
 * one, its page-line and its start time.
 */
using System;
using OblaRo.Models;

namespace OblaRo.Reporting {
    public class DesignationReportLink : DesignationReportElement {
        /// <summary>
        /// Passes a null media id when the link has no attachment.
        /// </summary>
        public DesignationReportLink ( Link link ) : this (
            link.MediaId, link.Attachment?.MediaId, link.PageLine, link.StartTime
        ) { }

        public DesignationReportLink (
            MediaId linkId,
            MediaId? mediaId,
            PageLine pageLine,
            TimeSpan startTime
        ) {
            MediaId = mediaId;
            LinkId = linkId;
            // A link with no attached media id is reported as clear.
            IsClear = mediaId.HasValue == false;
            PageLine = pageLine;
            StartTime = startTime;
        }

        // ReSharper disable once UnusedAutoPropertyAccessor.Global
        public bool IsClear { get; }

        public MediaId? MediaId { get; }

        // ReSharper disable once MemberCanBeProtected.Global
        public MediaId LinkId { get; }

        public PageLine PageLine { get; }

        public TimeSpan StartTime { get; }
    }
}
