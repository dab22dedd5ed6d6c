/*
 * Serves as the shared base for the media bar trees, where the root record type TRootData picks
 * the tree's display name, its settings and the messages its roots listen to. The constructors
 * wrap the root and node factories so the base tree context can build typed roots and nodes from a
 * plain context. Settings is assigned before Nodes because the node registry is built from it. All
 * nodes of one context share one expanded-state map keyed by record key. Writes to that map ignore
 * empty keys, and reads of them return false.
 */
using System.Collections.Concurrent;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.MediaTrees;

public abstract class MediaTreeContextBase<TRoot, TRootData, TNode> :

    TreeContextBase<TRoot, TRootData, TNode>,
    IMediaTreeContextBase<TRootData>

    where TRoot : class, ITreeRecordRootViewModel, TNode
    where TRootData : class, ICaseRecord
    where TNode : class, ITreeRecordViewModel
{
    /// <summary>
    /// Maps a record key to its last saved expanded flag. A key that was never saved reads as
    /// collapsed.
    /// </summary>
    private readonly ConcurrentDictionary<RecordKey, bool> _expandedStates = new();

    private readonly Func<ICaseContext, IEditRecordViewModel> _editModelFactory;
    private readonly Func<IMediaSummaryViewModel> _summaryModelFactory;

    /// <summary>
    /// Passes null settings to the main constructor, so the settings always come from the
    /// application settings that GetSettings picks for TRootData.
    /// </summary>
    protected MediaTreeContextBase(
        Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory,
        Func<IMediaTreeContext, TNode> nodeFactory,
        IRecordSources recordSources,
        Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
        Func<ICaseContext, IEditRecordViewModel> editModelFactory,
        Func<IMediaSummaryViewModel> summaryModelFactory,
        ITranscriptToolkit transcriptToolkit,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboard clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext
    ) : this(
        null,
        rootFactory,
        nodeFactory,
        recordSources,
        contextualMenuModelFactory,
        editModelFactory,
        summaryModelFactory,
        transcriptToolkit,
        workList,
        dropListenerFactory,
        undoServiceFactory,
        clipboard,
        navigationService,
        commandManager,
        oblaRoContext
    )
    {
    }

    /// <summary>
    /// Each wrapped factory casts the context to IMediaTreeContext, so the base must pass a context
    /// that implements it or the cast throws. GetSource&lt;TRootData&gt;() runs inside the lambda,
    /// once for each root created.
    /// </summary>
    protected MediaTreeContextBase(
        MediaTreeSettings? settings,
        Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory,
        Func<IMediaTreeContext, TNode> nodeFactory,
        IRecordSources recordSources,
        Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
        Func<ICaseContext, IEditRecordViewModel> editModelFactory,
        Func<IMediaSummaryViewModel> summaryModelFactory,
        ITranscriptToolkit transcriptToolkit,
        IWorkList workList,
        Func<IDragDropListener> dropListenerFactory,
        Func<IUndoService> undoServiceFactory,
        IClipboard clipboard,
        INavigationService navigationService,
        ICommandManager commandManager,
        IOblaRoContext oblaRoContext
    ) : base(
        ctx => rootFactory(recordSources.GetSource<TRootData>(), (IMediaTreeContext)ctx),
        ctx => nodeFactory((IMediaTreeContext)ctx),
        contextualMenuModelFactory,
        workList,
        dropListenerFactory,
        undoServiceFactory,
        clipboard,
        navigationService,
        commandManager,
        oblaRoContext
    )
    {
        // Types that match no known media type still get the name "Media" here.
        DisplayName = GenerateDisplayName();
        SelectionMode = TreeSelectionMode.Siblings;

        _editModelFactory = editModelFactory;
        _summaryModelFactory = summaryModelFactory;

        // A type that GetSettings cannot match throws here unless settings were passed in. Nodes
        // depends on this value, so this line must run first.
        Settings = settings ?? GetSettings();
        Nodes = new MediaTreeNodeRegistry(transcriptToolkit, Settings);
    }

    public void RegisterRootInsertionHandler(
        IMediaTreeViewModel owner,
        Func<IReadOnlyArray<IRecord>, CancellationToken, Task> handler
    )
    {
        // This is an exact type test, unlike the IsAssignableFrom tests in GetSettings, so a type
        // derived from Notebook takes the media branch.
        if (typeof(TRootData) == typeof(Notebook))
        {
            AppMessenger.Register<RootNotebooksInsertedMessage>(
                owner, (o, m, t) => handler(m.Records, t)
            );
        }
        else
        {
            // The channel carries the media type of TRootData, so a tree only receives insertions
            // of its own media type.
            AppMessenger.Register<RootMediaInsertedMessage, MediaTypeChannel>(
                owner,
                new MediaTypeChannel(MediaRecord.GetMediaType(typeof(TRootData))),
                (o, m, t) => handler(m.Records, t)
            );
        }
    }

    public void RegisterRootDeletionHandler(
        IMediaTreeViewModel owner,
        Func<IReadOnlyArray<int>, CancellationToken, Task> handler
    )
    {
        if (typeof(TRootData) == typeof(Notebook))
        {
            AppMessenger.Register<RootNotebooksDeletedMessage>(
                owner, (o, m, t) => handler(m.PrimaryKeys, t)
            );
        }
        else
        {
            // No channel is given, so every non-notebook tree registered here gets every root
            // media deletion and must pick its own keys out of PrimaryKeys.
            AppMessenger.Register<RootMediaDeletedMessage>(
                owner, (o, m, t) => handler(m.PrimaryKeys, t)
            );
        }
    }

    /// <summary>
    /// Explicit interface members forward to the typed base factories and return TRoot and TNode as
    /// their interface types.
    /// </summary>
    ITreeRecordRootViewModel ITreeContext<ITreeRecordRootViewModel, TRootData, ITreeRecordViewModel>.CreateRoot()
        => CreateRoot();

    ITreeRecordViewModel ITreeContext<ITreeRecordViewModel>.CreateNode()
        => CreateNode();

    public IEditRecordViewModel CreateEditRecordModel(ICaseContext caseContext)
        => _editModelFactory(caseContext);

    public IMediaSummaryViewModel CreateSummaryModel()
        => _summaryModelFactory();

    public void ClearExpandedStates()
    {
        _expandedStates.Clear();
    }

    /// <summary>
    /// A null node, a null Item or an empty key all give false rather than throwing.
    /// </summary>
    public bool IsExpanded(ITreeRecordViewModel node)
    {
        var key = node?.Item?.RecordKey ?? RecordKey.Empty;
        if (!key.IsEmpty && _expandedStates.TryGetValue(key, out var state))
        {
            return state;
        }
        return false;
    }

    /// <summary>
    /// The node itself must not be null, but a null Item yields an empty key, which the write
    /// skips.
    /// </summary>
    public void SaveExpandedState(ITreeRecordViewModel node)
    {
        var key = node.Item?.RecordKey ?? RecordKey.Empty;
        SetExpandedState(key, node.IsExpanded);
    }

    /// <summary>
    /// Applies the same flag to every record, for example to expand or collapse several records at
    /// once.
    /// </summary>
    public void SetExpandedState(IReadOnlyArray<IRecord> records, bool isExpanded)
    {
        foreach (var record in records)
        {
            SetExpandedState(record.RecordKey, isExpanded);
        }
    }

    private void SetExpandedState(RecordKey key, bool isExpanded)
    {
        if (!key.IsEmpty)
        {
            // The update delegate ignores the old value, so the last write wins whether or not the
            // key already exists.
            _expandedStates.AddOrUpdate(key, isExpanded, (k, v) => isExpanded);
        }
    }

    private MediaTreeSettings GetSettings()
    {
        var type = typeof(TRootData);
        // A branch matches when TRootData is the listed type or a type derived from it. The first
        // match wins.
        if (typeof(Document).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.DocumentsTreeSettings;
        }
        if (typeof(Audiovisual).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.AudiovisualsTreeSettings;
        }
        if (typeof(Deposition).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.TranscriptsTreeSettings;
        }
        if (typeof(DesignationScript).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.DesignationsTreeSettings;
        }
        if (typeof(MediaScript).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.MediaScriptsTreeSettings;
        }
        if (typeof(TimelineScript).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.TimelinesTreeSettings;
        }
        if (typeof(Notebook).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.NotebooksTreeSettings;
        }
        if (typeof(Model).IsAssignableFrom(type))
        {
            return OblaRoContext.AppSettings.MediaBar.ModelsTreeSettings;
        }
        // Reached only when TRootData derives from none of the listed types. For example, a
        // subtype of Deposition stops at the third test and gets TranscriptsTreeSettings.
        throw new ArgumentOutOfRangeException();
    }

    /// <summary>
    /// The tests run in the same order as in GetSettings, so the name and the settings always come
    /// from the same branch. The only difference is the fallback to "Media" instead of an
    /// exception.
    /// </summary>
    private string GenerateDisplayName()
    {
        var type = typeof(TRootData);
        if (typeof(Document).IsAssignableFrom(type))
        {
            return "Documents";
        }
        if (typeof(Audiovisual).IsAssignableFrom(type))
        {
            return "Audiovisuals";
        }
        if (typeof(Deposition).IsAssignableFrom(type))
        {
            return "Transcripts";
        }
        if (typeof(DesignationScript).IsAssignableFrom(type))
        {
            return "Designations";
        }
        if (typeof(MediaScript).IsAssignableFrom(type))
        {
            return "Media Scripts";
        }
        if (typeof(TimelineScript).IsAssignableFrom(type))
        {
            return "Timelines";
        }
        if (typeof(Notebook).IsAssignableFrom(type))
        {
            return "Notebooks";
        }
        if (typeof(Model).IsAssignableFrom(type))
        {
            return "3D Models";
        }
        return "Media";
    }

    public MediaTreeSettings Settings { get; }

    public IMediaTreeNodeRegistry Nodes { get; }

    public string DisplayName { get; }
}
