using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Data;

/// <summary>
/// Record sources for all record types in the database.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, interfaceTypes: typeof(IRecordSources))]
public class RecordSources : ServiceBase, IRecordSources
{
    /// <summary>
    /// Builds every source once for the singleton. Each child source receives its parent source, so
    /// a parent must be created before any source that takes it.
    /// </summary>
    public RecordSources(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        DataContext = dataContext;
        // Case properties, case version, change log, users and activity set TrackChanges to false;
        // all other sources keep the default.
        CaseProperties = new RecordSource<CaseProperties>(RecordSourceLocation.CaseProperties, DataContext) { TrackChanges = false };
        // CaseVersion reads from the CaseProperties location, so two sources share one location.
        CaseVersion = new RecordSource<CaseVersion>(RecordSourceLocation.CaseProperties, DataContext) { TrackChanges = false };
        Changes = new RecordSource<RecordSourceChange>(RecordSourceLocation.Changes, DataContext) { TrackChanges = false };
        L1Media = new L1MediaSource<IL1Media>(DataContext);
        // The four interface levels chain from L1 to L4, each built from the level above it.
        L2Media = new L2MediaSource<IL2Media, IL1Media>(L1Media, DataContext);
        L3Media = new L3MediaSource<IL3Media, IL2Media>(L2Media, DataContext);
        L4Media = new L4MediaSource<IL4Media, IL3Media>(L3Media, DataContext);
        Notebooks = new NotebookRecordSource(DataContext);
        Limits = new RecordSource<Limit>(RecordSourceLocation.Limits, DataContext);
        Transcripts = new RecordSource<Transcript>(RecordSourceLocation.Transcripts, DataContext);
        Highlighters = new RecordSource<Highlighter>(RecordSourceLocation.Highlighters, DataContext);
        Users = new RecordSource<User>(RecordSourceLocation.Users, DataContext) { TrackChanges = false };
        Audiovisuals = new L1MediaSource<Audiovisual>(DataContext);
        AudiovisualSegments = new L2MediaSource<AudiovisualSegment, Audiovisual>(Audiovisuals, DataContext);
        Clips = new L3MediaSource<Clip, AudiovisualSegment>(AudiovisualSegments, DataContext);
        DesignationScripts = new L1MediaSource<DesignationScript>(DataContext);
        DesignationScenes = new L2MediaSource<DesignationScene, DesignationScript>(DesignationScripts, DataContext);
        Depositions = new L1MediaSource<Deposition>(DataContext);
        DepositionSegments = new L2MediaSource<DepositionSegment, Deposition>(Depositions, DataContext);
        Designations = new L3MediaSource<Designation, DepositionSegment>(DepositionSegments, DataContext);
        Documents = new L1MediaSource<Models.Document>(DataContext);
        // Links sit at level four under Designations, the only concrete level-four source here.
        Links = new L4MediaSource<Link, Designation>(Designations, DataContext);
        Pages = new L2MediaSource<Page, Models.Document>(Documents, DataContext);
        MediaScripts = new L1MediaSource<MediaScript>(DataContext);
        MediaScenes = new L2MediaSource<MediaScene, MediaScript>(MediaScripts, DataContext);
        TimelineScripts = new L1MediaSource<TimelineScript>(DataContext);
        TimelineScenes = new L2MediaSource<TimelineScene, TimelineScript>(TimelineScripts, DataContext);
        Models = new L1MediaSource<Model>(DataContext);
        ModelScenes = new L2MediaSource<ModelScene, Model>(Models, DataContext);
        ModelTreatments = new L3MediaSource<ModelTreatment, ModelScene>(ModelScenes, DataContext);
        // Pages must already be assigned at this point. Moving this line above the Pages
        // assignment would pass null as the parent source.
        Treatments = new L3MediaSource<Treatment, Page>(Pages, DataContext);
        Activity = new RecordSource<CaseActivity>(RecordSourceLocation.Activity, DataContext) { TrackChanges = false };
        // All lists every source built above, Activity and CaseVersion included.
        // GetSource(RecordSourceLocation) has no arm for either, so they are reached only through
        // this list, their properties or GetSource(Type).
        All = ReadOnlyArray.AsReadOnlyArray(new IRecordSource[]
        {
            Activity,
            CaseProperties,
            CaseVersion,
            Changes,
            L1Media,
            L2Media,
            L3Media,
            L4Media,
            Notebooks,
            Limits,
            Transcripts,
            Highlighters,
            Users,
            Audiovisuals,
            AudiovisualSegments,
            Clips,
            DesignationScripts,
            DesignationScenes,
            Depositions,
            DepositionSegments,
            Designations,
            Documents,
            Links,
            Pages,
            MediaScripts,
            MediaScenes,
            TimelineScripts,
            TimelineScenes,
            Treatments,
            Models,
            ModelScenes,
            ModelTreatments
        });
    }

    /// <summary>
    /// Gets the data context for all record sources.
    /// </summary>
    protected IDataContext DataContext { get; }

    /// <inheritdoc />
    public IRecordSource<TRecord> GetSource<TRecord>() where TRecord : class, IRecord
    {
        // The cast yields null when the type maps to a source whose record type differs from
        // TRecord. The guard then fails instead of returning null.
        IRecordSource<TRecord> source = GetSource(typeof(TRecord)) as IRecordSource<TRecord>;
        Guard.IsNotNull(source);
        return source;
    }

    public IRecordSource GetSource(Type type)
    {
        // A null type returns null rather than throwing; every other unmatched type ends in
        // Guard.ThrowUnexpected.
        if (type is null)
        {
            return null;
        }

        // Media records can be identified by their type (interface type) or by their media type (concrete record attribute)
        if (typeof(IMediaRecord).IsAssignableFrom(type))
        {
            // Interface types are usually used to get the source
            if (type.IsInterface)
            {
                // Checks run from L1 to L4 and the first match wins, so an interface assignable to
                // several levels resolves to the lowest-numbered one.
                if (typeof(IL1Media).IsAssignableFrom(type))
                {
                    return L1Media;
                }
                else if (typeof(IL2Media).IsAssignableFrom(type))
                {
                    return L2Media;
                }
                else if (typeof(IL3Media).IsAssignableFrom(type))
                {
                    return L3Media;
                }
                else if (typeof(IL4Media).IsAssignableFrom(type))
                {
                    return L4Media;
                }
                // Reached for a media interface that belongs to none of the four levels.
                Guard.ThrowUnexpected();
            }

            // But we also want to support getting the source with a concrete media record type
            MediaType mediaType = MediaRecord.GetMediaType(type);
            // None means no media type could be read from the type.
            if (mediaType != MediaType.None)
            {
                return GetSource(mediaType);
            }
            Guard.ThrowUnexpected();
            return null;
        }

        // IsAssignableFrom also matches subclasses of each record type, and the first match in
        // this order wins.
        if (typeof(Notebook).IsAssignableFrom(type))
        {
            return Notebooks;
        }
        else if (typeof(Limit).IsAssignableFrom(type))
        {
            return Limits;
        }
        else if (typeof(CaseProperties).IsAssignableFrom(type))
        {
            return CaseProperties;
        }
        else if (typeof(CaseVersion).IsAssignableFrom(type))
        {
            return CaseVersion;
        }
        else if (typeof(RecordSourceChange).IsAssignableFrom(type))
        {
            return Changes;
        }
        else if (typeof(Highlighter).IsAssignableFrom(type))
        {
            return Highlighters;
        }
        else if (typeof(Transcript).IsAssignableFrom(type))
        {
            return Transcripts;
        }
        else if (typeof(User).IsAssignableFrom(type))
        {
            return Users;
        }
        else if (typeof(CaseActivity).IsAssignableFrom(type))
        {
            return Activity;
        }

        Guard.ThrowUnexpected();
        return null;
    }

    /// <summary>
    /// The cast throws InvalidCastException if the child source is not typed for TChild under
    /// TSelf.
    /// </summary>
    public IRecordSource<TChild, TSelf> GetChildSource<TSelf, TChild>(CaseRecord<TSelf, TChild> parent, out IRecordFilter childFilter)
        where TSelf : CaseRecord<TSelf, TChild>, new()
        where TChild : class, ICaseRecord, IChildRecord, new() =>
        (IRecordSource<TChild, TSelf>)GetChildSource(parent, out childFilter);

    /// <summary>
    /// Children must match the parent key and, for media parents, also the parent's child media
    /// type; the filters are combined with And. A null or unsupported parent throws
    /// ArgumentException from GetChildSource(IParentRecord).
    /// </summary>
    public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter)
    {
        IChildSource childSource = GetChildSource(parent);

        RecordFilterList childFilters = new(RecordFilterCombineMethod.And)
        {
            new ParentKeyFilter(childSource, parent.PrimaryKey)
        };

        if (parent is IParentMediaRecord parentMediaRecord)
        {
            // Narrows the result to the single child media type of this parent's media type.
            childFilters.Add(new MediaTypeInFilter(parentMediaRecord.MediaType.GetChildMediaType()));
        }

        childFilter = childFilters;
        return childSource;
    }

    /// <summary>
    /// Only the listed locations resolve; Activity and any other value throw. The CaseProperties
    /// location always resolves to the CaseProperties source, never to CaseVersion, although both
    /// share it.
    /// </summary>
    public IRecordSource GetSource(RecordSourceLocation location) => location switch
    {
        RecordSourceLocation.L1Media => L1Media,
        RecordSourceLocation.L2Media => L2Media,
        RecordSourceLocation.L3Media => L3Media,
        RecordSourceLocation.L4Media => L4Media,
        RecordSourceLocation.Limits => Limits,
        RecordSourceLocation.Notebooks => Notebooks,
        RecordSourceLocation.Transcripts => Transcripts,
        RecordSourceLocation.Highlighters => Highlighters,
        RecordSourceLocation.CaseProperties => CaseProperties,
        RecordSourceLocation.Users => Users,
        RecordSourceLocation.Changes => Changes,
        _ => throw new ArgumentOutOfRangeException(nameof(location))
    };

    /// <summary>
    /// Resolves concrete sources only. The four interface-level sources are not reachable here, and
    /// None or any unlisted type throws.
    /// </summary>
    public IRecordSource GetSource(MediaType type) => type switch
    {
        MediaType.Document => Documents,
        MediaType.Audiovisual => Audiovisuals,
        MediaType.MediaScript => MediaScripts,
        MediaType.Page => Pages,
        MediaType.AudiovisualSegment => AudiovisualSegments,
        MediaType.MediaScene => MediaScenes,
        MediaType.Treatment => Treatments,
        MediaType.Clip => Clips,
        MediaType.Deposition => Depositions,
        MediaType.Designation => Designations,
        MediaType.Link => Links,
        MediaType.DesignationScript => DesignationScripts,
        MediaType.DepositionSegment => DepositionSegments,
        MediaType.DesignationScene => DesignationScenes,
        MediaType.TimelineScene => TimelineScenes,
        MediaType.TimelineScript => TimelineScripts,
        MediaType.Model => Models,
        MediaType.ModelScene => ModelScenes,
        MediaType.ModelTreatment => ModelTreatments,
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>
    /// Media records are routed by their MediaType value, not by their runtime type. A null record
    /// reaches the last arm and yields null.
    /// </summary>
    public IRecordSource GetSource([DisallowNull] IRecord record) => record switch
    {
        IMediaRecord mediaRecord => GetSource(mediaRecord.MediaType),
        Notebook => Notebooks,
        _ => GetSource(record?.GetType())
    };

    public IChildSource GetChildSource(IRecordSource source)
    {
        // Interface sources step one level down, and a concrete media source maps through its
        // child media type. Sources that are neither media nor exactly Notebook get null.
        if (typeof(IMediaRecord).IsAssignableFrom(source.RecordType))
        {
            if (source.RecordType.IsInterface)
            {
                if (typeof(IL1Media).IsAssignableFrom(source.RecordType))
                {
                    return (IChildSource)L2Media;
                }
                else if (typeof(IL2Media).IsAssignableFrom(source.RecordType))
                {
                    return (IChildSource)L3Media;
                }
                else if (typeof(IL3Media).IsAssignableFrom(source.RecordType))
                {
                    return (IChildSource)L4Media;
                }
                else
                {
                    // Level four has no child level.
                    return null;
                }
            }
            else
            {
                MediaType childType = MediaRecord.GetMediaType(source.RecordType).GetChildMediaType();
                // The as-cast yields null when that source is not an IChildSource.
                return GetSource(childType) as IChildSource;
            }
        }
        else if (typeof(Notebook) == source.RecordType)
        {
            // Notebooks nest in notebooks, so the source is its own child source. This check is
            // exact type equality, unlike the IsAssignableFrom checks in GetSource(Type).
            return (IChildSource)source;
        }
        return null;
    }

    /// <summary>
    /// Notebook children come from the notebook source itself. Null or any other parent throws
    /// ArgumentException.
    /// </summary>
    public IChildSource GetChildSource(IParentRecord parent) => parent switch
    {
        IParentMediaRecord parentMediaRecord => (IChildSource)GetSource(parentMediaRecord.MediaType.GetChildMediaType()),
        Notebook => (IChildSource)Notebooks,
        _ => throw new ArgumentException(nameof(parent))
    };

    /// <summary>
    /// A media child's parent source follows its parent media type, and a notebook's parent is
    /// again a notebook. Null or any other child throws ArgumentException.
    /// </summary>
    public IRecordSource GetParentSource(IChildRecord child) => child switch
    {
        IChildMediaRecord parentMediaRecord => (IMediaRecordSource)GetSource(parentMediaRecord.MediaType.GetParentMediaType()),
        Notebook => Notebooks,
        _ => throw new ArgumentException(nameof(child))
    };

    /// <summary>
    /// Gets an enumerable collection of all record sources in the collection.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<IRecordSource> All { get; }

    /// <summary>
    /// Gets the audiovisual record source.
    /// </summary>
    public IMediaRecordSource<Audiovisual> Audiovisuals { get; }

    /// <summary>
    /// Gets the audiovisual segment record source.
    /// </summary>
    public IMediaRecordSource<AudiovisualSegment> AudiovisualSegments { get; }

    /// <summary>
    /// Gets the case properties record source.
    /// </summary>
    public IRecordSource<CaseProperties> CaseProperties { get; }

    /// <summary>
    /// Gets the case version record source.
    /// </summary>
    public IRecordSource<CaseVersion> CaseVersion { get; }

    /// <summary>
    /// Gets the record changes record source.
    /// </summary>
    public IRecordSource<RecordSourceChange> Changes { get; }

    /// <summary>
    /// Gets the clip record source.
    /// </summary>
    public IMediaRecordSource<Clip> Clips { get; }

    /// <summary>
    /// Gets the designation scripts record source.
    /// </summary>
    public IMediaRecordSource<DesignationScript> DesignationScripts { get; }

    /// <summary>
    /// Gets the designation scenes record source.
    /// </summary>
    public IMediaRecordSource<DesignationScene> DesignationScenes { get; }

    /// <summary>
    /// Gets the deposition record source.
    /// </summary>
    public IMediaRecordSource<Deposition> Depositions { get; }

    /// <summary>
    /// Gets the deposition segments record source.
    /// </summary>
    public IMediaRecordSource<DepositionSegment> DepositionSegments { get; }

    /// <summary>
    /// Gets the designation record source.
    /// </summary>
    public IMediaRecordSource<Designation> Designations { get; }

    /// <summary>
    /// Gets the document record source.
    /// </summary>
    public IMediaRecordSource<Models.Document> Documents { get; }

    /// <summary>
    /// Gets the highlighter reference record source.
    /// </summary>
    public IRecordSource<Highlighter> Highlighters { get; }

    /// <summary>
    /// Gets the limit record source.
    /// </summary>
    public IRecordSource<Limit> Limits { get; }

    /// <summary>
    /// Gets the link record source.
    /// </summary>
    public IMediaRecordSource<Link> Links { get; }

    /// <summary>
    /// Gets the notebook record source.
    /// </summary>
    public IRecordSource<Notebook, Notebook> Notebooks { get; }

    /// <summary>
    /// Gets the page record source.
    /// </summary>
    public IMediaRecordSource<Page> Pages { get; }

    /// <summary>
    /// Gets the case script record source.
    /// </summary>
    public IMediaRecordSource<MediaScript> MediaScripts { get; }

    /// <summary>
    /// Gets the case scene record source.
    /// </summary>
    public IMediaRecordSource<MediaScene> MediaScenes { get; }

    /// <summary>
    /// Gets the timeline script record source.
    /// </summary>
    public IMediaRecordSource<TimelineScript> TimelineScripts { get; }

    /// <summary>
    /// Gets the timeline scene record source.
    /// </summary>
    public IMediaRecordSource<TimelineScene> TimelineScenes { get; }

    /// <summary>
    /// Gets the model record source.
    /// </summary>
    public IMediaRecordSource<Model> Models { get; }

    /// <summary>
    /// Gets the model scene record source.
    /// </summary>
    public IMediaRecordSource<ModelScene> ModelScenes { get; }

    /// <summary>
    /// Gets the model scene detail record source.
    /// </summary>
    public IMediaRecordSource<ModelTreatment> ModelTreatments { get; }

    public IRecordSource<Transcript> Transcripts { get; }

    /// <summary>
    /// Gets the treatment record source.
    /// </summary>
    public IMediaRecordSource<Treatment> Treatments { get; }

    /// <summary>
    /// Gets the user record source.
    /// </summary>
    public IRecordSource<User> Users { get; }

    /// <summary>
    /// Gets the case activity record source.
    /// </summary>
    public IRecordSource<CaseActivity> Activity { get; }

    /// <summary>
    /// Gets the media interface record source.
    /// </summary>
    public IMediaRecordSource<IL1Media> L1Media { get; }

    /// <summary>
    /// Gets the media interface record source.
    /// </summary>
    public IMediaRecordSource<IL2Media, IL1Media> L2Media { get; }

    /// <summary>
    /// Gets the media interface record source.
    /// </summary>
    public IMediaRecordSource<IL3Media, IL2Media> L3Media { get; }

    /// <summary>
    /// Gets the media interface record source.
    /// </summary>
    public IMediaRecordSource<IL4Media, IL3Media> L4Media { get; }
}
