/*
 * Imports notebook trees from an XML export into the case repository. Import loads the export,
 * then CreateNotebooks and CreateNotebook build unsaved Notebook records level by level, resolving
 * each media-linked entry to a database key and holding its media name and Bates number aside in a
 * dictionary. Only then does Import open one read-write repository, save the tree top-down through
 * ImportNotebooks, apply the held media renames, attach the new notebooks to the parent and
 * commit. Entries whose media or native file cannot be found are dropped, with an import exception
 * or one warning dialog.
 */
using System.IO;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.IO.Import;

public class NotebooksXmlImport : XmlImport<Notebook>
{
    public NotebooksXmlImport(string path, IImportContext importContext) : base(path, importContext) { }

    public NotebooksXmlImport(string path, Notebook parent, IImportContext importContext) : base(path, parent, importContext)
    {
    }

    /// <summary>
    /// With an empty key list, media ids are resolved only through the repository lookup in
    /// CreateNotebooks.
    /// </summary>
    public sealed override Task Import(IExecutionStatus status) => Import(ReadOnlyArray<MediaDatabaseKey>.Empty, status);

    public async Task Import(IReadOnlyArray<MediaDatabaseKey> importedMediaIds, IExecutionStatus status)
    {
        try
        {
            if (!TryLoad(out NotebookExportDto? dto))
            {
                return;
            }

            var mediaProperties = new Dictionary<Notebook, NotebookMediaProperties>();
            var notebooks = await CreateNotebooks(dto.Notebooks, importedMediaIds, mediaProperties, status);
            // Returning here when every entry was skipped avoids opening a write repository or
            // touching the parent.
            if (notebooks.Count == 0)
            {
                return;
            }

            IDisposable? suspension = null;
            try
            {
                using var repo = await ImportContext.Repository.OpenReadWrite();

                // Suspend notifications so PropertyChanged doesn't fire off the main thread.
                suspension = ((ObservableObject?)Parent)?.BeginNotifySuspensionScope(false);

                // Import notebooks into the notebook parent's children
                Notebook? parent = Parent;
                await ImportNotebooks(notebooks, parent, repo, status);

                // Persist media name/batesnumber renames that were deferred from background thread
                foreach (var (notebook, props) in mediaProperties)
                {
                    // This runs after ImportNotebooks has saved the notebooks and loaded their
                    // associated records. A blank held value means that field is left as it is.
                    IMediaRecord media = notebook.Attachment;
                    bool changed = false;
                    if (!string.IsNullOrWhiteSpace(props.Name))
                    {
                        media.Name = props.Name;
                        changed = true;
                    }

                    // The Bates number is applied only to media that implement IL2Media; other
                    // media can still get the name change.
                    if (!string.IsNullOrWhiteSpace(props.BatesNumber) && media is IL2Media l2)
                    {
                        l2.BatesNumber = props.BatesNumber;
                        changed = true;
                    }

                    // Media with neither value set are not saved.
                    if (changed)
                    {
                        await repo.Save(media);
                    }
                }

                if (parent is not null)
                {
                    // New notebooks are appended after the parent's existing children; the records
                    // that ReassignDisplayOrder returns are then written through Update,
                    // separately from the parent's own save.
                    parent.Children.AddRange(notebooks.ToReadOnly());
                    IReadOnlyArray<IChildRecord> updated = parent.Children.ReassignDisplayOrder();
                    await repo.Save(parent);
                    await repo.Update(updated); // save display order
                }

                // The dialog appears once per import, however many native entries were dropped. It
                // is awaited before CommitChanges, so the commit waits until the user closes it.
                if (HasNativeMissing)
                {
                    IMessageBoxViewModel dialog = ImportContext.NavigationService.CreateMessageDialog(null);
                    dialog.Title = "Import Notebooks";
                    dialog.Message = "The imported notebook(s) contain native file references that don't exist in your case." + Str.Nl2 +
                        "This does not affect the rest of your notebook import.";
                    dialog.Icon = MessageBoxIcon.Warning;
                    await dialog.ShowDialog();
                }

                await repo.CommitChanges();
            }
            finally
            {
                // Notifications resume whether or not saving succeeded; the outer catch then
                // records any failure on the status instead of rethrowing.
                suspension?.Dispose();
            }
        }
        catch (Exception ex)
        {
            status.Exceptions.AddImportExceptions(ex, this);
        }
    }

    /// <summary>
    /// Set by CreateNotebook when an IsNative entry's file is absent from the native folder; read
    /// after saving to decide whether to warn.
    /// </summary>
    bool HasNativeMissing { get; set; }

    /// <summary>
    /// Media name and Bates number from one export entry, held per created notebook until the write
    /// transaction; an empty string means no change.
    /// </summary>
    record NotebookMediaProperties(string Name, string BatesNumber);

    /// <summary>
    /// Saves one level, then recurses into each notebook's children, so a notebook has been saved
    /// before its AutoId is copied into its children's ParentId. Without a parent, top-level
    /// notebooks get ParentId 0.
    /// </summary>
    async Task ImportNotebooks(IReadOnlyList<Notebook> notebooks, Notebook? parent, IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
        if (notebooks.Count == 0)
        {
            return;
        }

        foreach (Notebook n in notebooks)
        {
            n.ParentId = parent?.AutoId ?? 0;
        }

        await repo.Save(notebooks);

        // Load any child notebooks
        await repo.LoadAssociatedRecords(notebooks);
        // Only notebooks whose IsAttachmentRequired is false have their children saved.
        IReadOnlyArray<Notebook> childNotebooks = notebooks.Where(n => !n.IsAttachmentRequired).ToReadOnly();
        foreach (Notebook n in childNotebooks)
        {
            await ImportNotebooks(n.Children.ReadOnly, n, repo, status);
        }
    }

    async Task<Notebook?> CreateNotebook(NotebookDto dto, IReadOnlyArray<MediaDatabaseKey> mediaKeys,
        IDictionary<Notebook, NotebookMediaProperties> mediaProperties, IExecutionStatus status)
    {
        // don't import registration flag
        var flags = (NotebookFlags)(dto.Flags & ~2);

        // With the mask above, Flags 7 becomes 5. A native entry needs a file at NativeFolder
        // combined with its Name; otherwise the entry and its whole subtree are dropped and the
        // warning flag is raised.
        if (flags.HasFlag(NotebookFlags.IsNative))
        {
            string path = System.IO.Path.Combine(ImportContext.CasePaths.NativeFolder, dto.Name ?? string.Empty);
            if (!ImportContext.FileManager.IsFile(path))
            {
                if (!HasNativeMissing)
                {
                    HasNativeMissing = true;
                }

                return null;
            }
        }

        // The record is created here but not saved; saving happens later in ImportNotebooks.
        var notebook = ImportContext.Repository.CreateRecord<Notebook>();
        notebook.DisplayOrder = dto.DisplayOrder;
        notebook.Flags = flags;
        
        var attributes = dto.Attributes;
        attributes?.CopyTo(notebook.GetAttributes());

        if (dto.MediaId != null)
        {
            // map media id to db id
            if (dto.MediaKey.IsEmpty && MediaId.TryParse(dto.MediaId, out MediaId mediaId))
            {
                MediaDatabaseKey key = mediaKeys.Find(mediaId);
                if (!key.IsEmpty)
                {
                    dto.MediaKey = key;
                    notebook.Name = key.DatabaseId.ToString(); // will be overwritten with Media.Name after Associate Children
                    return notebook;
                }
                else
                {
                    Log.Warning("Media Id was unassigned for notebook: " + dto.MediaId);
                    status.Exceptions.Add(new ImportException("Media ID not found: '" + dto.MediaId + "'", this));
                    return null;
                }
            }
        }

        // For media-linked entries CreateNotebooks has already replaced Name with the key's
        // database id, so that string becomes the notebook name.
        if (dto.Name is not null)
        {
            notebook.Name = dto.Name;
        }

        // Use the IMPORT repo for creating records
        IReadOnlyList<Notebook> children = await CreateNotebooks(dto.Notebooks, mediaKeys, mediaProperties, status);
        notebook.Children.SetItems(children.ToReadOnly());

        return notebook;
    }

    async Task<IReadOnlyList<Notebook>> CreateNotebooks(NotebookDto[]? dtos, IReadOnlyArray<MediaDatabaseKey> mediaKeys,
        IDictionary<Notebook, NotebookMediaProperties> mediaProperties, IExecutionStatus status)
    {
        // Null or empty input yields an empty array, which makes Import stop before opening the
        // write repository.
        if (dtos is null || dtos.Length == 0)
        {
            return Array.Empty<Notebook>();
        }

        var notebooks = new List<Notebook>();

        try
        {
            var missing = new List<NotebookDto>();
            FindNotebooksWithMissingMedia(dtos, missing);

            // Unparseable ids are dropped and duplicates merged, so one repository read serves
            // every distinct id found below this level; the passed-in keys go to FindMediaKeys
            // too.
            var keysToFind = missing.Select(d =>
                    MediaId.TryParse(d.MediaId, out MediaId id) ? id : default(MediaId?)).WhereHasValue().Distinct(MediaIdComparer.Default).ToReadOnly();

            // Find media keys that were not included in this batch of notebooks.
            IReadOnlyArray<MediaDatabaseKey> foundKeys = await ImportContext.Repository.Read(r => r.FindMediaKeys(keysToFind, mediaKeys));

            foreach (NotebookDto dto in dtos)
            {
                NotebookMediaProperties? m = null;

                // Entries whose MediaId is null or unparseable skip the key lookup and get no held
                // properties.
                if (MediaId.TryParse(dto.MediaId, out MediaId mediaId))
                {
                    // Find media key
                    if (dto.MediaKey.IsEmpty)
                    {
                        dto.MediaKey = foundKeys.Find(mediaId);
                    }

                    // An entry with no resolvable key is skipped together with its whole subtree,
                    // and the loop moves on to the next sibling.
                    if (dto.MediaKey.IsEmpty)
                    {
                        status.Exceptions.Add(new ImportException($"No media found for notebook: '{mediaId}'", this));
                        continue;
                    }

                    dto.Name = dto.MediaKey.DatabaseId.ToString(); // will be overwritten with Media.Name after Associate Children

                    // Defer media name/batesnumber persistence until foreground transaction
                    string name = string.Empty, bates = string.Empty;

                    if (!string.IsNullOrWhiteSpace(dto.MediaName))
                    {
                        name = dto.MediaName;
                    }

                    if (!string.IsNullOrWhiteSpace(dto.MediaBatesNumber))
                    {
                        bates = dto.MediaBatesNumber;
                    }

                    m = new NotebookMediaProperties(name, bates);
                }

                // If CreateNotebook returns null, the held properties for this entry are
                // discarded.
                Notebook? notebook = await CreateNotebook(dto, mediaKeys, mediaProperties, status);
                if (notebook is not null)
                {
                    notebooks.Add(notebook);
                    if (m != null && mediaProperties != null)
                    {
                        mediaProperties.Add(notebook, m);
                    }
                }

                m = null; // To remove the reference
            }
        }
        catch (Exception ex)
        {
            // A failure part way through still returns the notebooks built before it.
            status.Exceptions.AddImportExceptions(ex, this);
        }

        return notebooks;
    }

    /// <summary>
    /// Walks depth first, collecting entries that name a media id but carry no key. It descends
    /// only into entries without a media id. Example: A (media id, no key), and B (no media id)
    /// with child C (media id, no key), yield [A, C].
    /// </summary>
    static void FindNotebooksWithMissingMedia(NotebookDto[]? dtos, List<NotebookDto> results)
    {
        if (dtos != null)
        {
            foreach (NotebookDto dto in dtos)
            {
                if (dto.MediaId is not null)
                {
                    if (dto.MediaKey.IsEmpty)
                    {
                        results.Add(dto);
                    }
                }
                else
                {
                    FindNotebooksWithMissingMedia(dto.Notebooks, results);
                }
            }
        }
    }
}
