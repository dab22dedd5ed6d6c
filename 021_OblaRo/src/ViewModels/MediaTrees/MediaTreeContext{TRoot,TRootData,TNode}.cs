using Autofac.Core;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// Defines the Media Tree context implementation.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaTreeContext<,,>))]
public class MediaTreeContext<TRoot, TRootData, TNode> :
	MediaTreeContextBase<TRoot, TRootData, TNode>,
	IMediaTreeContext<TRoot, TRootData, TNode>
		where TRoot : class, ITreeRecordRootViewModel, TNode
		where TRootData : class, ICaseRecord
		where TNode : class, ITreeRecordViewModel
{
	/// <summary>
	/// Creates a new <see cref="MediaTreeContext{Root, RootData, Node}"/> instance.
	/// </summary>
	/// <param name="rootFactory">
	/// A reference to the <see cref="ITreeRecordRootViewModel"/> factory.
	/// </param>
	/// <param name="nodeFactory">
	/// A reference to the <see cref="ITreeRecordViewModel"/> factory.
	/// </param>
	/// <param name="recordSources">
	/// A reference to the <see cref="IRecordSources"/> resource.
	/// </param>
	/// <param name="contextualMenuModelFactory">
	/// A reference to the contextual menu model factory.
	/// </param>
	/// <param name="renameRecordModelFactory">
	/// A delegate that instantiates the view model for renaming records.
	/// </param>
	/// <param name="summaryModelFactory">
	/// A delegate that instantiates the view model summarizing media records.
	/// </param>
	/// <param name="transcriptToolkit">
	/// Exposes operations for accessing and managing the transcription of media records.
	/// </param>
	/// <param name="workList">
	/// The <see cref="IWorkList"/> that tracks work to be processed by the context.
	/// </param>
	/// <param name="dropListenerFactory">
	/// A delegate for creating an <see cref="IDragDropListener"/>.
	/// </param>
	/// <param name="undoServiceFactory">
	/// A delegate that creates a new <see cref="IUndoService"/> instance.
	/// </param>
	/// <param name="clipboard">
	/// A reference to the <see cref="IClipboard"/> resource.
	/// </param>
	/// <param name="navigationService">
	/// A reference to the <see cref="INavigationService"/> instance.
	/// </param>
	/// <param name="commandManager">
	/// A reference to the <see cref="ICommandManager"/> instance.
	/// </param>
	/// <param name="oblaRoContext">
	/// A reference to the <see cref="IOblaRoContext"/> singleton instance.
	/// </param>
	public MediaTreeContext(
		Func<IRecordSource, IMediaTreeContext, TRoot> rootFactory,
		Func<IMediaTreeContext, TNode> nodeFactory,
		IRecordSources recordSources,
		Func<IViewModel, IMediaTreeContextualMenuViewModel> contextualMenuModelFactory,
		Func<ICaseContext, IEditRecordViewModel> renameRecordModelFactory,
		Func<IMediaSummaryViewModel> summaryModelFactory,
		ITranscriptToolkit transcriptToolkit,
		IWorkList workList,
		Func<IDragDropListener> dropListenerFactory,
		Func<IUndoService> undoServiceFactory,
		IClipboard clipboard,
		INavigationService navigationService,
		ICommandManager commandManager,
		IOblaRoContext oblaRoContext)
			: base(rootFactory, nodeFactory, recordSources, contextualMenuModelFactory, renameRecordModelFactory, summaryModelFactory, transcriptToolkit, workList, dropListenerFactory, undoServiceFactory, clipboard, navigationService, commandManager, oblaRoContext)
	{
	}
}
