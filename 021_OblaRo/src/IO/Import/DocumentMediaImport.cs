/*
 * Imports the documents listed in a manifest into the repository and settles clashes with records
 * that already exist. For each document entry, Import builds a MediaRegistration from the entry
 * and its page entries. It then decides, by comparison, by a remembered apply-to-all answer or by
 * asking the user, how an ID or name/Bates clash is handled, and sorts the results into four
 * lists. Those lists drive three later steps: updating names and Bates numbers in place,
 * registering new documents (renumbering them where needed) and replacing existing documents.
 * FindConflicts must run first because it fills the lists the other steps read, and the added or
 * replaced keys are appended to ImportedMediaKeys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.IO.Packaging;
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using OblaRo.Services;

namespace OblaRo.IO.Import;

public class DocumentMediaImport : IMediaImport
{
	/// <summary>
	/// The result collections start empty, so IsEmpty stays true until an import step appends keys.
	/// </summary>
	public DocumentMediaImport(IReadOnlyList<IManifestEntry> manifestEntries, string manifestRootPath, IFileImport file)
	{
		File = file;
		ManifestRootPath = manifestRootPath;
		Sources = manifestEntries;
		DisplayName = $"Documents";
		ImportedMedia = ReadOnlyArray<IMediaRecord>.Empty;
		ImportedMediaKeys = ReadOnlyArray<MediaDatabaseKey>.Empty;
		Errors = ReadOnlyArray<Exception>.Empty;
	}

	/// <summary>
	/// Progress is split into 0.1 for the conflict search, 0.1 for name/Bates updates, and the
	/// remaining 0.8 between adding and replacing in proportion to their counts.
	/// </summary>
	public async Task Import(IExecutionStatus status)
	{
		var docs = Sources.OfType<IDocumentEntry>().ToList();
		List<ConflictedNameBatesImportResult> docsToUpdate = new();
		List<ConflictedIdImportResult> docsToAddAndIncrementId = new();
		List<ConflictedIdImportResult> docsToAddAndKeepId = new();
		List<ConflictedIdImportResult> docsToReplace = new();
		// Collects every registration handed to the registrar in ImportDocuments, whether it keeps
		// its ID or is renumbered.
		var mediaRegistrations = new List<MediaRegistration>();

		// A document resolved as UseExisting whose names and Bates numbers are not to be updated
		// lands in none of the lists and is left untouched.
		await FindConflicts(docs, docsToUpdate, docsToAddAndIncrementId, docsToAddAndKeepId, docsToReplace, status.ToRange(0.1f));

		await ImportNameAndBates(docsToUpdate, status.ToRange(0.1f));

		float docsTotalShare = (float)0.8;
		float docsTotal = docsToAddAndIncrementId.Count + docsToAddAndKeepId.Count + docsToReplace.Count;
		// Example: 2 documents to increment, 1 to keep and 1 to replace give 3 / 4 * 0.8 = 0.6 for
		// adding and 0.2 for replacing.
		float processNewIdShare = (docsToAddAndIncrementId.Count + docsToAddAndKeepId.Count) / docsTotal * docsTotalShare;
		float replaceShare = docsTotalShare - processNewIdShare;

		await ImportDocuments(mediaRegistrations, docsToAddAndKeepId, docsToAddAndIncrementId, status.ToRange(processNewIdShare));

		await ReplaceDocuments(docsToReplace, status.ToRange(replaceShare));

		status.PercentComplete = 1;
	}


	/// <summary>
	/// Dispatches on the concrete entry type and keeps only page entries of the matching kind.
	/// Unsupported entry types throw NotSupportedException, which FindConflicts records in the
	/// status exceptions before moving to the next document.
	/// </summary>
	protected MediaRegistration CreateMediaRegistration(IDocumentEntry docEntry, IReadOnlyList<IPageEntry> pageEntries, IExecutionStatus status)
	{
		return docEntry switch
		{
			PdfDocumentEntry doc => CreateMediaRegistration(doc, [.. pageEntries.OfType<PdfPageEntry>()], status),
			ImageDocumentEntry doc => CreateMediaRegistration(doc, [.. pageEntries.OfType<ImagePageEntry>()], status),
			_ => throw new NotSupportedException("Unsupported document entry type: " + docEntry.GetType().Name),
		};
	}

	/// <summary>
	/// A PDF document has one source file, and each page points into it by page number. The
	/// document's RelativePath is the entry's directory with the default documents folder prefix
	/// removed. The registration still receives the unstripped relative path and the absolute file
	/// path under the manifest root.
	/// </summary>
	protected MediaRegistration CreateMediaRegistration(PdfDocumentEntry docEntry, IReadOnlyList<PdfPageEntry> pageEntries, IExecutionStatus status)
	{
		var absoluteSourcePath = Path.Combine(ManifestRootPath, docEntry.RelativePath);
		List<Page> pages = new();
		string relativePath = docEntry.RelativePath;
		var newDoc = ImportContext.Repository.CreateRecord<Document>();


		newDoc.Name = docEntry.Name;
		newDoc.Id = docEntry.Id;
		var fileName = Path.GetFileName(docEntry.RelativePath);
		newDoc.Filename = fileName;
		newDoc.IsFileShared = true;
		var relPath = Path.GetDirectoryName(docEntry.RelativePath);
		if (relPath.StartsWith(Constants.DefaultDocumentsFolder))
		{
			relPath = relPath.Substring(Constants.DefaultDocumentsFolder.Length);
		}
		newDoc.RelativePath = relPath;

		foreach (var page in pageEntries)
		{

			var newpage = newDoc.CreateChild();
			newpage.Name = page.Name;
			newpage.BatesNumber = page.BatesNumber;
			newpage.BarcodeId = page.BarcodeId;
			newpage.DisplayOrder = page.DisplayOrder;
			// The colon-prefixed page number stands in for a file name, because all pages share
			// the PDF's file.
			newpage.Filename = $":{page.PageNumber}";
			newpage.Parent = newDoc;
			// L1Id ties the page to its parent record through the parent's AutoId.
			newpage.L1Id = newDoc.AutoId;
			pages.Add(newpage);
		}



		// Passes no branch file list, because a PDF carries all its pages in the single source
		// file.
		var pdfMedia = new MediaRegistration(newDoc, absoluteSourcePath, null, relativePath);

		pdfMedia.L2Media.AddRange(pages.ToReadOnly());
		return pdfMedia;
	}

	/// <summary>
	/// An image document has one file per page. The directory of the first non-null page entry sets
	/// both the document's stripped RelativePath and the registration's source path, which is a
	/// folder under the manifest root and not a file. Every page's absolute file path is gathered
	/// into the branch file list given to the registration.
	/// </summary>
	protected MediaRegistration CreateMediaRegistration(ImageDocumentEntry docEntry, IReadOnlyList<ImagePageEntry> pageEntries, IExecutionStatus status)
	{
		List<Page> pages = new();
		string relativePath = string.Empty;
		var absoluteSourcePath = string.Empty;

		var inBranchFiles = new List<string>();

		var newDoc = ImportContext.Repository.CreateRecord<Document>();
		newDoc.Name = docEntry.Name;
		newDoc.Id = docEntry.Id;
		string sourcePath = absoluteSourcePath;
		string relPath = relativePath;


		newDoc.RelativePath = relativePath;

		foreach (var page in pageEntries)
		{
			if (page is not null)
			{
				var imagePageEntry = page!;
				// Only the first page sets the directory; later pages inherit the document's
				// RelativePath even if their own files sit elsewhere.
				if (string.IsNullOrEmpty(relativePath))
				{
					var path = Path.GetDirectoryName(imagePageEntry.RelativePath);
					relativePath = path;
					if (path.StartsWith(Constants.DefaultDocumentsFolder))
					{
						path = path.Substring(Constants.DefaultDocumentsFolder.Length);
					}
					newDoc.RelativePath = path;
				}
				if (string.IsNullOrEmpty(absoluteSourcePath))
				{
					absoluteSourcePath = Path.Combine(ManifestRootPath, relativePath);
				}

				var newpage = newDoc.CreateChild();
				newpage.Name = imagePageEntry.Name;
				newpage.BatesNumber = imagePageEntry.BatesNumber;
				newpage.BarcodeId = imagePageEntry.BarcodeId;
				newpage.DisplayOrder = imagePageEntry.DisplayOrder;
				newpage.Filename = Path.GetFileName(imagePageEntry.RelativePath);
				newpage.Parent = newDoc;
				newpage.L1Id = newDoc.AutoId;
				newpage.RelativePath = newDoc.RelativePath;
				inBranchFiles.Add(Path.Combine(ManifestRootPath, imagePageEntry.RelativePath));

				pages.Add(newpage);
			}

		}
		// A document whose page entries are all null or absent throws here; FindConflicts catches
		// it, records it and goes on.
		if (pages.Count <= 0)
		{
			throw new Exception("No pages found.");
		}
		// The document's Filename is the first page's file name.
		newDoc.Filename = pages[0].Filename;


		MediaRegistration imageFileMedia = new MediaRegistration(newDoc, absoluteSourcePath, inBranchFiles.ToReadOnly(), relativePath);
		imageFileMedia.L2Media.AddRange(pages.ToReadOnly());
		return imageFileMedia;
	}

	/// <summary>
	/// For each document, page entries are matched by DocumentEntryId equal to the document's
	/// EntryId, a registration is built, and its ID conflict is resolved. The current remembered
	/// policies are passed along, so once the user ticks apply-to-all, later conflicts reuse that
	/// answer without a dialog. Cancellation propagates, while any other failure is recorded in
	/// status.Exceptions and the loop continues with the next document.
	/// </summary>
	private async Task FindConflicts(List<IDocumentEntry> docs, List<ConflictedNameBatesImportResult> docsToUpdate, List<ConflictedIdImportResult> docsToAddAndIncrementId, List<ConflictedIdImportResult> docsToAddAndKeepId, List<ConflictedIdImportResult> docsToReplace, IExecutionStatus status)
	{
		ConflictedIdImportPolicy? conflictedIdImportPolicy = null;
		ConflictedNameBatesImportPolicy? conflictedNameBatesImportPolicy = null;
		float statusInterval = 1f / (float)docs.Count;


		foreach (var doc in docs!)
		{
			try
			{
				var pEntries = Sources.OfType<IPageEntry>().Where(e => e.DocumentEntryId == doc.EntryId).ToList();
				var reg = CreateMediaRegistration(doc, pEntries, status);
				var resolveIdConflictTask = ResolveIdConflict(reg, conflictedIdImportPolicy, status);
				var idResolution = await resolveIdConflictTask;
				var idPolicy = idResolution.Policy;
				// A reused remembered policy comes back with ApplyToAll true, so the remembered
				// value is simply set again.
				if (idResolution.ApplyToAll == true)
				{
					conflictedIdImportPolicy = idPolicy;
				}
				// Only documents that keep the existing record get the name/Bates check, and only
				// an UpdateFromImported answer queues them for updating.
				if (idPolicy == ConflictedIdImportPolicy.UseExisting)
				{
					var resolveNameBatesConflictTask = ResolveNameBatesConflict(reg, conflictedNameBatesImportPolicy, status);
					var nameBatesResolution = await resolveNameBatesConflictTask;
					var nameBatesPolicy = nameBatesResolution.Policy;
					if (nameBatesResolution.ApplyToAll == true)
					{
						conflictedNameBatesImportPolicy = nameBatesPolicy;
					}
					if (nameBatesPolicy == ConflictedNameBatesImportPolicy.UpdateFromImported)
					{
						docsToUpdate.Add(nameBatesResolution);
					}
				}
				else if (idPolicy == ConflictedIdImportPolicy.ReplaceExisting)
				{
					docsToReplace.Add(idResolution);
				}
				else if (idPolicy == ConflictedIdImportPolicy.IncrementIdAndAddNew)
				{
					docsToAddAndIncrementId.Add(idResolution);
				}
				else if (idPolicy == ConflictedIdImportPolicy.KeepIdAndAddNew)
				{
					docsToAddAndKeepId.Add(idResolution);
				}
			}
			catch (OperationCanceledException)
			{
				throw;
			}
			catch (AggregateException ae)
			{
				// The inner exceptions are recorded one by one, so status.Exceptions holds the
				// individual failures.
				status.Exceptions.AddRange(ae.InnerExceptions.ToReadOnly());
			}
			catch (Exception e)
			{
				status.Exceptions.Add(e);
			}
			finally
			{
				// Runs in finally so progress advances by 1 / count even for a document that
				// failed.
				status.PercentComplete += statusInterval;
			}
		}
		status.PercentComplete = 1f;
	}

	/// <summary>
	/// Loads the children of every existing document in one read session, so Children is filled
	/// before it is compared. It then copies the imported document name, page Bates numbers and
	/// page names onto the existing records. Changed records are written through a read-write
	/// session and committed.
	/// </summary>
	private async Task ImportNameAndBates(List<ConflictedNameBatesImportResult> docsToUpdate, IExecutionStatus status)
	{
		List<IRecord> recordsToUpdate = [];
		using (var db = await ImportContext.Repository.OpenRead(status.CancellationToken))
		{
			var docs = docsToUpdate.Select(e => e.ExistingRecord).WhereNotNull().ToReadOnly();
			await db.LoadChildren(docs, status.CancellationToken);
		}

		float statusInterval = 1f / docsToUpdate.Count;
		// Deconstructs the record as Policy, ExistingRecord, ImportedRecord and ApplyToAll.
		foreach (var (_, existingRecord, importedRecord, _) in docsToUpdate)
		{
			var importedDoc = importedRecord;
			var importedMedia = importedDoc.L2Media;
			// ExistingRecord is typed as IL1Media; only Document records are updated, and others
			// are skipped.
			if (existingRecord is not Document existingDoc)
			{
				continue;
			}
			var existingChildren = existingDoc.Children;
			if (MediaNameComparer.Default.Equals(existingDoc.Name, importedDoc.L1Media.Name) == false)
			{
				existingDoc.Name = importedDoc.L1Media.Name;
				recordsToUpdate.Add(existingDoc);
			}
			// Pages are paired by position, and only when both sides have the same count;
			// otherwise only the document name can change.
			if (existingChildren.Count == importedMedia.Count)
			{
				for (int i = 0; i < existingChildren.Count; i++)
				{
					var existingPage = existingChildren[i]!;
					var importedPage = importedMedia[i]!;
					bool batesChanged = false, nameChanged = false;
					if (BatesComparer.Default.Equals(existingPage.BatesNumber, importedPage?.BatesNumber) == false)
					{
						batesChanged = true;
						existingPage.BatesNumber = importedPage?.BatesNumber;
					}
					if (MediaNameComparer.Default.Equals(existingPage.Name, importedPage?.Name) == false)
					{
						nameChanged = true;
						existingPage.Name = importedPage?.Name;
					}
					if (batesChanged || nameChanged)
					{
						recordsToUpdate.Add(existingPage);
					}

					status.PercentComplete += statusInterval;
				}
			}
			// The database is opened for writing only when at least one record differs.
			if (recordsToUpdate.Count > 0)
			{
				using (var db = await ImportContext.Repository.OpenReadWrite(status.CancellationToken))
				{
					await db.Update(recordsToUpdate);
					await db.CommitChanges();
				}
			}
		}
		status.PercentComplete = 1f;
	}

	/// <summary>
	/// Keep-ID registrations are queued unchanged. Increment-ID registrations with a non-null ID
	/// get the first available ID from BarcodeHelper, which is also passed the IDs already given
	/// out in this loop. Everything queued is then registered in one call, and keys are built for
	/// records the registrar did not flag with HasError.
	/// </summary>
	private async Task ImportDocuments(List<MediaRegistration> mediaRegistrations, List<ConflictedIdImportResult> docsToAddAndKeepId, List<ConflictedIdImportResult> docsToAddAndIncrementId, IExecutionStatus status)
	{
		mediaRegistrations.AddRange(docsToAddAndKeepId.Select(e => e.ImportedRecord));
		// Half of this step's range is counted as soon as the keep-ID registrations are queued.
		status.PercentComplete += 0.5f;

		float statusInterval = 1f / docsToAddAndIncrementId.Count;
		using (var db = await ImportContext.Repository.OpenRead(status.CancellationToken))
		{
			var newIds = new List<string>();
			foreach (var (_, existing, imported, _, _) in docsToAddAndIncrementId)
			{
				if (imported.L1Media.Id is not null)
				{
					var newId = await BarcodeHelper.GetFirstAvailableId(imported.L1Media.Id!, db, true, newIds);
					imported.L1Media.Id = newId;
					newIds.Add(newId);
				}
				// A registration with a null ID is queued without renumbering.
				mediaRegistrations.Add(imported);
			}
			status.PercentComplete += statusInterval;
		}
		await ImportContext.MediaRegistrar.RegisterMedia(mediaRegistrations.ToReadOnly(), status);

		// Import Completed. Build list of database keys.
		List<MediaDatabaseKey> keysImported = new();
		// Deconstructs Policy, ExistingRecord, ImportedRecord, ImportedMediaId and ApplyToAll. The
		// key pairs the DatabaseId assigned during registration with the MediaId captured when the
		// ID conflict was resolved.
		foreach (var (_, _, imported, mediaId, _) in docsToAddAndKeepId.Concat(docsToAddAndIncrementId).Where(d => !d.ImportedRecord.HasError))
		{
			keysImported.Add(new MediaDatabaseKey(imported.L1Media.DatabaseId, mediaId));

			foreach (var pageEntry in imported.L2Media!)
			{
				var databaseId = pageEntry.DatabaseId;
				// Each page key combines the document's ID with the page's BarcodeId.
				var pageMediaId = new MediaId(mediaId.Id, pageEntry.BarcodeId);
				keysImported.Add(new MediaDatabaseKey(databaseId, pageMediaId));
			}
		}
		// Concatenation keeps keys already added, so keys from this step and the replace step
		// accumulate.
		ImportedMediaKeys = ImportedMediaKeys.Concat(keysImported.ToReadOnly());
		status.PercentComplete = 1f;
	}


	/// <summary>
	/// Hands all replacement registrations to the registrar in one call, then records one key per
	/// document; unlike ImportDocuments, no page keys are added.
	/// </summary>
	private async Task ReplaceDocuments(List<ConflictedIdImportResult> docsToReplace, IExecutionStatus status)
	{

		var importedDocs = docsToReplace.Select(e => e.ImportedRecord).ToReadOnly();
		await ImportContext.MediaRegistrar.ReplaceMedia(importedDocs, null, status);
		var replacedKeys = docsToReplace.Select(d => new MediaDatabaseKey(d.ImportedRecord.L1Media.DatabaseId, d.ImportedMediaId)).ToReadOnly();
		ImportedMediaKeys = ImportedMediaKeys.Concat(replacedKeys);
		status.PercentComplete = 1f;
	}

	/// <summary>
	/// Decides in this order. A free ID gives KeepIdAndAddNew with no prompt. An ID taken by
	/// something other than a Document shows a notice and gives IncrementIdAndAddNew. A document
	/// with equal media gives UseExisting silently. A remembered policy is reused with ApplyToAll
	/// true. Otherwise the user is asked.
	/// </summary>
	private async Task<ConflictedIdImportResult> ResolveIdConflict(MediaRegistration reg, ConflictedIdImportPolicy? conflictedIdImportPolicy, IExecutionStatus status)
	{
		Document? existingDocument = null;
		MediaId importedId = new MediaId(reg.L1Media.Id);
		using (var db = await ImportContext.Repository.OpenRead(status.CancellationToken))
		{
			var availableId = await BarcodeHelper.GetFirstAvailableId(importedId.ToString(), db);
			// The ID counts as free when the first available ID equals it under BarcodeComparer.
			if (BarcodeComparer.Default.Equals(importedId.ToString(), availableId))
			{
				return new ConflictedIdImportResult(ConflictedIdImportPolicy.KeepIdAndAddNew, null, reg, importedId, false);
			}

			var existingMatching = (await db.FindByMediaId(importedId.ToString())).OfType<IL1Media>();
			if (existingMatching.FirstOrDefault() is Document doc)
			{
				existingDocument = doc;
				// Children are loaded inside the read session because AreDocumentsEqual compares
				// pages.
				await existingDocument.LoadChildren(db);
			}
		}

		if (existingDocument is null)
		{
			await ImportContext.NavigationService.ShowMessageDialog($"The media ID '{importedId}' is in use and cannot be used. The next available ID will be used instead.");
			return new ConflictedIdImportResult(ConflictedIdImportPolicy.IncrementIdAndAddNew, null, reg, importedId, false);
		}

		// Only media equality matters here; name and Bates differences are handled later by
		// ResolveNameBatesConflict, which UseExisting leads to.
		var (docsEqual, _) = AreDocumentsEqual(existingDocument!, reg);
		if (docsEqual)
		{
			return new ConflictedIdImportResult(ConflictedIdImportPolicy.UseExisting, existingDocument, reg, importedId, false);
		}

		if (conflictedIdImportPolicy is not null)
		{
			return new ConflictedIdImportResult(conflictedIdImportPolicy.Value, existingDocument, reg, importedId, true);
		}

		var docConflictDialog = ImportContext.NavigationService.CreateMessageDialog();
		docConflictDialog.Title = "Media ID Conflict";
		docConflictDialog.Message = $"The media ID '{importedId}' is in use by an existing document." +
		Str.Nl2 + "Do you want to use the existing document, replace it with this one, or keep both and assign the next available ID to this document?";
		docConflictDialog.YesOkCaption = "Increment ID, Add New";
		docConflictDialog.NoCaption = "Replace Existing";
		docConflictDialog.IsNoOptionVisible = true;
		docConflictDialog.CancelCaption = "Use Existing";
		docConflictDialog.IsCancelOptionVisible = true;
		docConflictDialog.IsApplyToAllVisible = true;
		// Yes means increment and add, No means replace, and any other result, including cancel,
		// means use the existing document.
		var result = await docConflictDialog.ShowDialog();
		var applyToAll = docConflictDialog.ApplyToAll;

		if (result == DialogResult.Yes)
		{
			return new ConflictedIdImportResult(ConflictedIdImportPolicy.IncrementIdAndAddNew, existingDocument, reg, importedId, applyToAll);
		}
		else if (result == DialogResult.No)
		{
			return new ConflictedIdImportResult(ConflictedIdImportPolicy.ReplaceExisting, existingDocument, reg, importedId, applyToAll);
		}
		else
		{
			return new ConflictedIdImportResult(ConflictedIdImportPolicy.UseExisting, existingDocument, reg, importedId, applyToAll);
		}
	}

	/// <summary>
	/// Looks the document up again by ID; if no Document matches, nothing is updated. A remembered
	/// policy is returned before names are compared, so it applies even when names and Bates
	/// numbers already match.
	/// </summary>
	private async Task<ConflictedNameBatesImportResult> ResolveNameBatesConflict(MediaRegistration reg, ConflictedNameBatesImportPolicy? conflictedNameBatesImportPolicy, IExecutionStatus status)
	{
		var regId = reg.L1Media.Id;
		Document existingDocument;
		using (var db = await ImportContext.Repository.OpenRead(status.CancellationToken))
		{
			var matching = (await db.FindByMediaId(regId)).OfType<IMediaRecord>();
			var firstMatching = matching.OfType<Document>().FirstOrDefault();
			if (firstMatching is null)
			{
				return new ConflictedNameBatesImportResult(ConflictedNameBatesImportPolicy.DoNotUpdate, null, reg, false);
			}
			existingDocument = firstMatching;
			await existingDocument.LoadChildren(db);
		}

		if (conflictedNameBatesImportPolicy is not null)
		{
			return new ConflictedNameBatesImportResult(conflictedNameBatesImportPolicy.Value, existingDocument, reg, true);
		}

		var (_, batesAndNamesEqual) = AreDocumentsEqual(existingDocument, reg);
		if (batesAndNamesEqual)
		{
			return new ConflictedNameBatesImportResult(ConflictedNameBatesImportPolicy.DoNotUpdate, existingDocument, reg, false);
		}

		var diag = ImportContext.NavigationService.CreateMessageDialog();
		diag.Title = "Name/Bates Conflict";
		diag.Message = "The names and/or Bates numbers assigned to '" + regId + "' differ from what is assigned to the existing document." +
		Str.Nl2 + "Do you want to update the existing document with the imported names and/or Bates numbers?";
		diag.YesOkCaption = "Keep Existing";
		diag.NoCaption = "Update From Imported";
		diag.IsNoOptionVisible = true;
		diag.IsApplyToAllVisible = true;

		var result = await diag.ShowDialog();
		var applyToAll = diag.ApplyToAll;

		// Only Yes, captioned Keep Existing, leaves the existing document alone; any other result
		// updates it from the import.
		if (result == DialogResult.Yes)
		{
			return new ConflictedNameBatesImportResult(ConflictedNameBatesImportPolicy.DoNotUpdate, existingDocument, reg, applyToAll);
		}
		return new ConflictedNameBatesImportResult(ConflictedNameBatesImportPolicy.UpdateFromImported, existingDocument, reg, applyToAll);
	}

	/// <summary>
	/// ExistingRecord is null when no matching Document was found.
	/// </summary>
	private sealed record ConflictedNameBatesImportResult(ConflictedNameBatesImportPolicy Policy, IL1Media? ExistingRecord, MediaRegistration ImportedRecord, bool? ApplyToAll = null);

	private enum ConflictedNameBatesImportPolicy
	{
		DoNotUpdate,
		UpdateFromImported
	}



	/// <summary>
	/// Returns two flags. The first is media equality: same file kind, for PDFs the same file byte
	/// length, the same page count, and the same per-page display order, barcode and page offset.
	/// The second is text equality: document name, page Bates numbers and page names. A
	/// registration whose L1Media is not a Document, or a PDF compared with an image document,
	/// gives false for both.
	/// </summary>
	private (bool DocsAreEqual, bool BatesAndNamesAreEqual) AreDocumentsEqual(Document existingDocument, MediaRegistration tentative)
	{
		if (tentative.L1Media is not Document tentativeDoc)
		{
			return (false, false);
		}
		bool existingIsPdf = existingDocument.IsPdf, tentativeIsPdf = tentativeDoc.IsPdf;
		if (existingIsPdf != tentativeIsPdf)
		{
			return (false, false);
		}

		var existingChildren = existingDocument!.Children!;
		var tentativeChildren = tentative.L2Media.Cast<Page>().ToList();
		bool displayOrderAreEqual = true, pageOffsetsAreEqual = true, barcodesAreEqual = true;
		bool batesAreEqual = true, namesAreEqual = true;
		var sourceFilesAreEqual = true;

		var absoluteExisting = existingDocument.GetAbsoluteFilePath();
		var absoluteTentative = tentative.SourcePath;
		if (existingIsPdf && tentativeIsPdf)
		{
			// PDF sources are compared only by the length of the two files, not by their contents.
			long tentativeFileSize = new FileInfo(absoluteTentative).Length;
			long existingFileSize = new FileInfo(absoluteExisting).Length;
			sourceFilesAreEqual = tentativeFileSize == existingFileSize;
		}
		string existingName = existingDocument.Name, tentativeName = tentativeDoc.Name;
		var docNamesAreEqual = MediaNameComparer.Default.Equals(existingName, tentativeName);

		var existingChildrenCount = tentativeDoc.ChildCount;
		var tentativeChildrenCount = existingDocument.ChildCount;
		var pageCountsAreEqual = existingChildrenCount == tentativeChildrenCount;
		// If page counts differ, the per-page flags stay true. Media equality still fails through
		// pageCountsAreEqual, but the name/Bates flag can come out true when the document names
		// match.
		if (pageCountsAreEqual)
		{
			for (int i = 0; i < tentativeChildrenCount; i++)
			{
				var existingChild = existingChildren[i];
				var tentativeChild = tentativeChildren[i];
				if (existingChild?.DisplayOrder != tentativeChild.DisplayOrder)
				{
					displayOrderAreEqual = false;
				}
				if (existingChild?.BarcodeId != tentativeChild.BarcodeId)
				{
					barcodesAreEqual = false;
				}
				if (existingChild?.GetPageNumberInFile() != tentativeChild.GetPageNumberInFile())
				{
					pageOffsetsAreEqual = false;
				}
				if (BatesComparer.Default.Equals(existingChild?.BatesNumber, tentativeChild.BatesNumber) == false)
				{
					batesAreEqual = false;
				}
				if (MediaNameComparer.Default.Equals(existingChild?.Name, tentativeChild.Name) == false)
				{
					namesAreEqual = false;
				}
			}
		}

		bool mediaAreEqual = sourceFilesAreEqual && pageCountsAreEqual && displayOrderAreEqual && pageOffsetsAreEqual && barcodesAreEqual;
		bool batesAndNamesAreEqual = batesAreEqual && namesAreEqual && docNamesAreEqual;
		return (mediaAreEqual, batesAndNamesAreEqual);
	}

	public IFileImport File { get; }
	public string DisplayName { get; set; }
	/// <summary>
	/// Repository, registrar and dialog service all come from the owning file import's context.
	/// </summary>
	public IImportContext ImportContext => File.ImportContext;
	public string ManifestRootPath { get; }
	public IReadOnlyList<IManifestEntry> Sources { get; }
	public IReadOnlyArray<IMediaRecord> ImportedMedia { get; protected set; }
	public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; protected set; }
	public IReadOnlyArray<Exception> Errors { get; protected set; }
	/// <summary>
	/// True until an import step has added keys or media.
	/// </summary>
	public bool IsEmpty => ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;
}
