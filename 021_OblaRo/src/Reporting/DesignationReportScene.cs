/*
 * Builds the report entry for one scene from its designation: page-line range, duration,
 * highlighter, owning deposition and transcript lines, with their links if asked. Create is async
 * because the designation's children must be loaded through the report context's repository before
 * its links can be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Reporting {
    public class DesignationReportScene : DesignationReportElement {
        public static async Task<DesignationReportScene> Create (
            ISceneRecord scene, bool includeLinks, IReportContext reportContext
        ) {
            var designation = scene.Attachment as Designation;
            var limit = designation?.Limit;
            // If the attachment is not a Designation, or the designation has no limit, the result
            // is an empty entry: no lines, zero duration and a null Highlighter.
            if ( limit == null ) {
                return new DesignationReportScene {
                    SceneId = scene.MediaId,
                    PageLineRange = OblaRo.PageLineRange.Empty,
                    Duration = TimeSpan.Zero,
                    Highlighter = null,
                    DepositionId = MediaId.EmptyL1,
                    Lines = ReadOnlyArray<DesignationReportLine>.Empty,
                };
            }

            // Must complete before Children is read for the links below.
            await designation.LoadChildren ( reportContext.Repository );

            var links = ReadOnlyArray<DesignationReportLink>.Empty;
            if ( includeLinks ) {
                links = designation.Children.OrderBy ( c => c.StartTime )
                    .SelectToArray ( c => new DesignationReportLink ( c ) )
                    .AsReadOnlyArray ();
            }

            var children = designation.GetDesignationLines ( false );
            var lines = new System.Collections.Generic.List<DesignationReportLine> ();
            foreach ( var l in children ) {
                // Matches on exact page-line, and Where keeps the StartTime order. So links at 5s
                // and 2s on the same line appear as 2s then 5s, and a line with no links gets an
                // empty array.
                var relevantLinks = links.Where ( r => r.PageLine == l.PageLine ).ToReadOnly ();
                lines.Add ( new DesignationReportLine ( l, relevantLinks ) );
            }

            var highlighters = reportContext.TranscriptToolkit.Highlighters;
            var highlighter = highlighters.FirstOrDefault ( h => h.Id == limit.HighlighterId );
            // The limit must name a highlighter in the toolkit; its position in that list is
            // stored with it.
            Guard.IsNotNull ( highlighter );

            // DepositionId is the designation's grandparent, or EmptyL1 when either level is
            // missing.
            return new DesignationReportScene {
                SceneId = scene.MediaId,
                PageLineRange = limit.PageLineRange,
                Duration = designation.Duration,
                Highlighter = new ReportHighlighter (
                    highlighter,
                    highlighters.IndexOf ( highlighter )
                ),
                DepositionId = designation.Parent?.Parent?.MediaId ?? MediaId.EmptyL1,
                Lines = lines.AsReadOnlyArray (),
            };
        }

        public MediaId SceneId { get; set; }

        public ReportHighlighter Highlighter { get; set; }

        public IReadOnlyArray<DesignationReportLine> Lines { get; set; }

        public MediaId DepositionId { get; set; }

        public PageLineRange PageLineRange { get; set; }

        public TimeSpan Duration { get; set; }
    }
}
