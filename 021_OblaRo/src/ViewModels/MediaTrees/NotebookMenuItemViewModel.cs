/*
 * Builds a notebook menu tree whose nodes load lazily from the repository. Load fetches the
 * non-media notebooks under one parent (or the root) as view models. LoadChildren fills the
 * Children of a batch of nodes with a single repository read. LoadGrandchildren runs LoadChildren
 * on a node's existing children, so nodes can be filled one level ahead of what is shown. When an
 * item raises ChildCollectionChanged, that node's Children is reset to empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.MediaTrees;

public class NotebookMenuItemViewModel : ObservableObject
{
    /// <summary>
    /// Null when the view model was built with a null item, since the subscription is then never
    /// made.
    /// </summary>
    private readonly WeakEventSubscription<Notebook, CollectionChangeEventArgs>? _childChangeSub;

    public NotebookMenuItemViewModel(Notebook item, IRepository repo, IPresentationContext presentation)
    {
        Repository = repo;
        Item = item;
        Presentation = presentation;
        // The null-conditional call means a null item creates no subscription rather than
        // throwing.
        _childChangeSub = item?.WeakSubscribe<Notebook, CollectionChangeEventArgs>(nameof(Notebook.ChildCollectionChanged), HandleChildrenChanged);
    }

    // only for design-time support
    public NotebookMenuItemViewModel()
    {
        Repository = null;
        Item = null;
        Presentation = null;
    }

    public Task Publish()
    {
        var snapshot = Item;
        var presentation = Presentation;
        
        // With no item or no presentation context, nothing is published and an already completed
        // task is returned.
        return snapshot == null || presentation == null
            ? Task.CompletedTask
            : presentation.CommandManager.Commands.Presentation.Publish.Execute(new PublishCommandParameter() { Records = snapshot.AsReadOnlyArrayOf<IRecord>(), MaxCount = 1 });
    }

    public async Task LoadGrandchildren(bool containersOnly)
    {
        var repo = Repository;
        var presentation = Presentation;

        if (repo is not null && presentation is not null)
        {
            // This loads the children of this node's children, so it does nothing until Children
            // has been filled.
            await LoadChildren(Children, containersOnly, repo, presentation);
        }
    }

    public static async Task LoadChildren(IReadOnlyArray<NotebookMenuItemViewModel> parents, bool containersOnly, IRepository repo, IPresentationContext presentation)
    {
        if (parents == null || parents.Count == 0)
        {
            return;
        }

        // Only parents that report children contribute keys, and duplicate keys are dropped, so
        // one query covers the whole batch.
        var parentKeys = parents.Where(p => p.Item?.ChildCount > 0).SelectDistinctToArray(p => p.Item.PrimaryKey);

        var filter = new RecordFilterList(RecordFilterCombineMethod.And)
        {
            new NotebookParentKeyInFilter(parentKeys)
        };

        // In containers-only mode, media and native notebooks are both excluded from the query.
        if (containersOnly)
        {
            filter.Add(new NotebookIsMediaFilter(false));
            filter.Add(new NotebookIsNativeFilter(false));
        }
        
        var books = await repo.Read(r => r.Select<Notebook>(new RecordRange(filter)));

        // Every parent gets a new array, so parents with no matching rows end up with an empty
        // Children array.
        foreach (var p in parents)
        {
            var children =
                books.Where(n => n.ParentId == p.Item?.PrimaryKey)
                     .OrderBy(n => n.DisplayOrder)
                     .ThenBy(n => n.AutoId)
                     .SelectToArray(n => new NotebookMenuItemViewModel(n, repo, presentation))
                     .AsReadOnlyArray();
                
            p.Children = children;
        }
    }

    public static async Task<IReadOnlyArray<NotebookMenuItemViewModel>> Load(Notebook? parent, IRepository repo, IPresentationContext presentation)
    {
        // A null parent maps to key 0, which selects the top-level notebooks.
        var parentId = parent?.AutoId ?? 0;
        
        var filter = new RecordFilterList(RecordFilterCombineMethod.And)
        {
            new NotebookParentKeyFilter(parentId),
            new NotebookIsMediaFilter(false)
        };
                                                  
        var books = await repo.Read(r => r.Select<Notebook>(new RecordRange(filter)));

        return books.Select(n => new NotebookMenuItemViewModel(n, repo, presentation))
                    .OrderBy(n => n.Item?.DisplayOrder)
                    .ThenBy(n => n.Item?.AutoId)
                    .ToReadOnly();
    }

    private void HandleChildrenChanged(object? sender, CollectionChangeEventArgs e)
    {
        // Dropping the loaded children means a later LoadChildren call rebuilds them from the
        // repository.
        Children = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;
    }

    protected IPresentationContext? Presentation { get; }
    protected IRepository? Repository { get; }

    /// <summary>
    /// Falls back to a placeholder when there is no item, as with the design-time constructor.
    /// </summary>
    public string DisplayName => Item?.Name ?? "Loading...";

    public Notebook? Item { get; }

    /// <summary>
    /// Assignments go through Notifier.SetProperty so bound views can refresh.
    /// </summary>
    public IReadOnlyArray<NotebookMenuItemViewModel> Children { get; set => Notifier.SetProperty(ref field, value); } = ReadOnlyArray<NotebookMenuItemViewModel>.Empty;
}
