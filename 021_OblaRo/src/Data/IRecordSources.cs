/*
 * Exposes each record source as a typed property, on top of the lookup methods inherited from
 * IRecordSourceProvider. Media-bearing sources are typed as IMediaRecordSource and the rest as
 * plain IRecordSource. The layered media levels L1 to L4 are exposed through interfaces rather
 * than concrete model classes, and Notebooks takes Notebook as both type arguments.
 */
namespace OblaRo.Data;

using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using System.Collections.Generic;

public interface IRecordSources :
    IRecordSourceProvider
{
    IMediaRecordSource<Audiovisual> Audiovisuals { get; }

    IMediaRecordSource<AudiovisualSegment> AudiovisualSegments { get; }

    IRecordSource<CaseProperties> CaseProperties { get; }

    IRecordSource<CaseVersion> CaseVersion { get; }

    IRecordSource<RecordSourceChange> Changes { get; }

    IMediaRecordSource<Clip> Clips { get; }

    IMediaRecordSource<DesignationScript> DesignationScripts { get; }

    IMediaRecordSource<DesignationScene> DesignationScenes { get; }

    IMediaRecordSource<Deposition> Depositions { get; }

    IMediaRecordSource<DepositionSegment> DepositionSegments { get; }

    IMediaRecordSource<Designation> Designations { get; }

    IMediaRecordSource<Document> Documents { get; }

    IRecordSource<Highlighter> Highlighters { get; }

    IRecordSource<Limit> Limits { get; }

    IMediaRecordSource<Link> Links { get; }

    IRecordSource<Notebook, Notebook> Notebooks { get; }

    IMediaRecordSource<Page> Pages { get; }

    IMediaRecordSource<MediaScript> MediaScripts { get; }

    IMediaRecordSource<MediaScene> MediaScenes { get; }

    IMediaRecordSource<TimelineScript> TimelineScripts { get; }

    IMediaRecordSource<TimelineScene> TimelineScenes { get; }

    IMediaRecordSource<Model> Models { get; }

    IMediaRecordSource<ModelScene> ModelScenes { get; }

    IMediaRecordSource<ModelTreatment> ModelTreatments { get; }

    IRecordSource<Transcript> Transcripts { get; }

    IMediaRecordSource<Treatment> Treatments { get; }

    IRecordSource<User> Users { get; }

    IRecordSource<CaseActivity> Activity { get; }

    IMediaRecordSource<IL1Media> L1Media { get; }

    /// <summary>
    /// Each of the L2 to L4 sources carries the preceding level's interface as its second type
    /// argument: L2 with L1, L3 with L2, L4 with L3.
    /// </summary>
    IMediaRecordSource<IL2Media, IL1Media> L2Media { get; }

    IMediaRecordSource<IL3Media, IL2Media> L3Media { get; }

    IMediaRecordSource<IL4Media, IL3Media> L4Media { get; }

    /// <summary>
    /// Lists the sources through the untyped IRecordSource view.
    /// </summary>
    IReadOnlyList<IRecordSource> All { get; }
}
