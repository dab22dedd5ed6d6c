/*
 * Builds a plain-text exhibit list by gathering media records from a repository and writing them
 * as bracketed, tab-separated sections. Export opens a read context and fills one list per media
 * kind. It gathers either every record of each enabled kind or only the records attached under the
 * selected notebooks, which GetExhibitsForNotebooksOnly walks recursively. The lists then go to
 * WriteExhibits, which sorts, removes duplicates and writes each section. WriteExhibit writes one
 * line per record, with the columns chosen by the export settings. Gathering reports the first
 * half of progress and writing reports the second half.
 */
using Humanizer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
	public class ExhibitListTextExport : TextExport
	{
		public IReadOnlyArray<Notebook> SelectedNotebooks { get; set; }

		public ExhibitListTextExport(String outputPath, IExportContext exportContext)
			: base(outputPath, exportContext) {}

		public ExhibitListTextExport(String outputPath, IReadOnlyArray<Notebook> notebooks, IExportContext exportContext)
			: base(outputPath, exportContext) 
		{
			this.SelectedNotebooks = notebooks;
		}

		/// <summary>
		/// The clone gets only the new path and the context; SelectedNotebooks is not copied, so
		/// its Export gathers from the whole repository.
		/// </summary>
		public override IExportToFile Clone(String newOutputPath, Boolean deepCopy = false)
		{
			return new ExhibitListTextExport(newOutputPath, this.ExportContext);
		}

		/// <summary>
		/// Use this overload to keep a notebook selection on the copy.
		/// </summary>
		public IExportToFile Clone(String newOutputPath, IReadOnlyArray<Notebook> notebooks, Boolean deepCopy = false)
		{
			return new ExhibitListTextExport(newOutputPath, notebooks, this.ExportContext);
		}

		public override async Task Export(IExecutionStatus status)
		{
			using (var repo = await this.ExportContext.Repository.OpenRead())
			{
				Boolean includeOnlyNotebooks = this.ExportContext.Settings.IncludeOnlyNotebookContentsInExhibitList;
				Boolean includeAdmittedOnly = this.ExportContext.Settings.IncludeOnlyAdmittedMediaInExhibitList;
				List<Document> documents = new List<Document>();
				List<Page> pages = new List<Page>();
				List<Treatment> treatments = new List<Treatment>();
				List<Audiovisual> videos = new List<Audiovisual>();
				List<Deposition> transcripts = new List<Deposition>();
				List<DesignationScript> designationLists = new List<DesignationScript>();
				List<MediaScript> mediaScripts = new List<MediaScript>();

				// A null SelectedNotebooks makes the comparison null, which is false, so the
				// full-repository path below runs. The notebook path never gathers designation
				// lists or media scripts, so those two lists reach WriteExhibits empty.
				if (includeOnlyNotebooks && this.SelectedNotebooks?.Count > 0)
				{
					await this.GetExhibitsForNotebooksOnly(documents, pages, treatments, videos, transcripts, this.SelectedNotebooks, repo, status.ToRange(0.5f));
					this.WriteExhibits(documents, pages, treatments, videos, transcripts, designationLists, mediaScripts, status.ToRange(0.5f));
					return;
				}

				// Counts the enabled sections so the gathering half of progress can be split
				// evenly among them.
				Int32 sections = 
					(this.ExportContext.Settings.IncludeDocumentsInExhibitList ? 1 : 0) + 
					(this.ExportContext.Settings.IncludePagesInExhibitList ? 1 : 0) + 
					(this.ExportContext.Settings.IncludeAnnotationsInExhibitList ? 1 : 0) +
					(this.ExportContext.Settings.IncludeAudiovisualsInExhibitList ? 1 : 0) +
					(this.ExportContext.Settings.IncludeTranscriptsInExhibitList ? 1 : 0) +
					(this.ExportContext.Settings.IncludeDesignationListsInExhibitList ? 1 : 0) +
					(this.ExportContext.Settings.IncludeMediaScriptsInExhibitList ? 1 : 0);
				// Each enabled section adds an equal share of the first half of progress, e.g. 4
				// enabled sections give 1/4/2 = 0.125 each, which sums to 0.5.
				Single sectionProgress = 1.0f / sections / 2.0f;

				if (this.ExportContext.Settings.IncludeDocumentsInExhibitList)
				{
					// Documents, audiovisuals, transcripts, designation lists and media scripts
					// are fetched in L1 barcode order and written in that order. Pages and
					// annotations are fetched unordered because WriteExhibits sorts them itself.
					RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.Document))
					{
						Order = RecordOrder.ByL1Barcode()
					};
					var dd = await repo.Select<Document>(range);
					// The admitted filter is applied in memory after the select and rewraps the
					// result as read-only.
					if (includeAdmittedOnly)
						dd = dd.Where(i => i.IsAdmitted).ToReadOnly();
					documents.AddRange(dd);
					status.PercentComplete += sectionProgress;
				}

				if (this.ExportContext.Settings.IncludePagesInExhibitList)
				{
					RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.Page));
					var pp = await repo.Select<Page>(range);
					if (includeAdmittedOnly)
						pp = pp.Where(i => i.IsAdmitted).ToReadOnly();
					pages.AddRange(pp);
					status.PercentComplete += sectionProgress;
				}

				if (this.ExportContext.Settings.IncludeAnnotationsInExhibitList)
				{
					RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.Treatment));
					var tt = await repo.Select<Treatment>(range);
					if (includeAdmittedOnly)
						tt = tt.Where(i => i.IsAdmitted).ToReadOnly();
					treatments.AddRange(tt);
					status.PercentComplete += sectionProgress;
				}

				if (this.ExportContext.Settings.IncludeAudiovisualsInExhibitList)
				{
					RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.Audiovisual))
					{
						Order = RecordOrder.ByL1Barcode()
					};
					var vv = await repo.Select<Audiovisual>(range);
					if (includeAdmittedOnly)
						vv = vv.Where(i => i.IsAdmitted).ToReadOnly();
					videos.AddRange(vv);
					status.PercentComplete += sectionProgress;
				}

				// Transcripts, designation lists and media scripts have no admitted flag to filter
				// on, so they are skipped entirely when only admitted media is wanted. In that
				// case their shares of progress are never added, and gathering ends below 0.5.
				if (!this.ExportContext.Settings.IncludeOnlyAdmittedMediaInExhibitList)
				{
					if (this.ExportContext.Settings.IncludeTranscriptsInExhibitList)
					{
						RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.Transcript))
						{
							Order = RecordOrder.ByL1Barcode()
						};
						transcripts.AddRange(await repo.Select<Deposition>(range));
						status.PercentComplete += sectionProgress;
					}

					if (this.ExportContext.Settings.IncludeDesignationListsInExhibitList)
					{
						RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.DesignationScript))
						{
							Order = RecordOrder.ByL1Barcode()
						};
						designationLists.AddRange(await repo.Select<DesignationScript>(range));
						status.PercentComplete += sectionProgress;
					}

					if (this.ExportContext.Settings.IncludeMediaScriptsInExhibitList)
					{
						RecordRange range = new RecordRange(new MediaTypeInFilter(MediaType.MediaScript))
						{
							Order = RecordOrder.ByL1Barcode()
						};
						mediaScripts.AddRange(await repo.Select<MediaScript>(range));
						status.PercentComplete += sectionProgress;
					}
				}

				this.WriteExhibits(documents, pages, treatments, videos, transcripts, designationLists, mediaScripts, status.ToRange(0.5f));
			}
		}

		/// <summary>
		/// Appends into the caller's lists, so results from recursive calls accumulate in the same
		/// lists. Documents, pages, audiovisuals and transcripts are checked with Contains before
		/// adding. Annotations are added without that check, so the same annotation can appear more
		/// than once; WriteExhibits drops the repeats.
		/// </summary>
		internal async Task GetExhibitsForNotebooksOnly(
			List<Document> documents,
			List<Page> pages,
			List<Treatment> treatments,
			List<Audiovisual> videos,
			List<Deposition> transcripts,
			IReadOnlyArray<Notebook> notebooks,
			IRepositoryReadContext repo,
			IExecutionStatus status)
		{
			Boolean includeUnadmitted = !this.ExportContext.Settings.IncludeOnlyAdmittedMediaInExhibitList;
			// Nested notebooks report to a fresh status that shares only the cancellation token.
			// Progress made inside a recursive call therefore never adds to the caller's status.
			ExecutionStatus recurseStatus = new ExecutionStatus(status.CancellationToken);
			// Each top-level notebook advances the given status by an equal share, e.g. 4
			// notebooks give 0.25 each.
			Single progressEach = 1.0f / notebooks.Count;

			foreach (Notebook ns in notebooks)
			{
				var children = await ns.GetChildren(repo);

				// Container children are walked first, one at a time, each wrapped as a
				// one-element array.
				var containers = children.Where(d => d.IsContainer);
				if (containers != null && containers.Any())
				{
					foreach (Notebook container in containers)
					{
						await this.GetExhibitsForNotebooksOnly(documents, pages, treatments, videos, transcripts, container.AsReadOnlyArrayOf(), repo, recurseStatus);
					}
				}

				if (this.ExportContext.Settings.IncludeDocumentsInExhibitList)
				{
					var relevantNotebooks = children.Where(d => d.Attachment != null && d.Attachment is Document);
					foreach (var relevantNotebook in relevantNotebooks)
					{
						// A null attachment counts as not admitted, because the comparison with
						// true fails.
						Boolean include = includeUnadmitted || relevantNotebook.Attachment?.IsAdmitted == true;
						IMediaRecord media = relevantNotebook.Attachment;
						if (media is Document doc)
						{
							if (include && !documents.Contains(doc))
								documents.Add(doc);

							// A document's pages are loaded and considered even when the document
							// itself was excluded as unadmitted; each page is judged by its own
							// admitted flag.
							if (this.ExportContext.Settings.IncludePagesInExhibitList)
							{
								await doc.LoadChildren(repo);
								foreach (var child in doc.Children)
								{
									Page page = child;
									if (!pages.Contains(page))
									{
										if (includeUnadmitted || page.IsAdmitted)
										{
											pages.Add(page);
										}
									}

									// Annotations are taken from every page of the document,
									// including pages already in the list or not admitted.
									if (this.ExportContext.Settings.IncludeAnnotationsInExhibitList)
									{
										await page.LoadChildren(repo);
										foreach (var ch in page.Children)
										{
											if (includeUnadmitted || ch.IsAdmitted)
											{
												treatments.Add(ch);
											}
										}
									}
								}
							}
						}
					}
				}

				// Pages attached directly to a notebook are handled separately from pages reached
				// through a document; Contains keeps a page found both ways from being added
				// twice.
				if (this.ExportContext.Settings.IncludePagesInExhibitList)
				{
					var relevantNotebooks = children.Where(d => d.Attachment != null && d.Attachment is Page);
					foreach (var relevantNotebook in relevantNotebooks)
					{
						Boolean include = includeUnadmitted || relevantNotebook.Attachment?.IsAdmitted == true;
						IMediaRecord media = relevantNotebook.Attachment;
						if (media is Page page)
						{
							if (include && !pages.Contains(page))
								pages.Add(page);

							if (this.ExportContext.Settings.IncludeAnnotationsInExhibitList)
							{
								await page.LoadChildren(repo);
								foreach (var child in page.Children)
								{
									if (includeUnadmitted || child.IsAdmitted)
									{
										treatments.Add(child);
									}
								}
							}
						}
					}
				}

				if (this.ExportContext.Settings.IncludeAnnotationsInExhibitList)
				{
					var relevantNotebooks = children.Where(d => d.Attachment != null && d.Attachment is Treatment);
					foreach (var relevantNotebook in relevantNotebooks)
					{
						Boolean include = includeUnadmitted || relevantNotebook.Attachment?.IsAdmitted == true;
						if (relevantNotebook.Attachment is Treatment treatment && include && !treatments.Contains(treatment))
							treatments.Add(treatment);
					}
				}

				if (this.ExportContext.Settings.IncludeAudiovisualsInExhibitList)
				{
					var relevantNotebooks = children.Where(d => d.Attachment != null && d.Attachment is Audiovisual);
					foreach (var relevantNotebook in relevantNotebooks)
					{
						Boolean include = includeUnadmitted || relevantNotebook.Attachment?.IsAdmitted == true;
						if (relevantNotebook.Attachment is Audiovisual video && include && !videos.Contains(video))
							videos.Add(video);
					}
				}

				// Mirrors the full-repository path: transcripts are gathered only when unadmitted
				// media is allowed.
				if (!this.ExportContext.Settings.IncludeOnlyAdmittedMediaInExhibitList)
				{
					if (this.ExportContext.Settings.IncludeTranscriptsInExhibitList)
					{
						var relevantNotebooks = children.Where(d => d.Attachment != null && d.Attachment is Deposition);
						foreach (var relevantNotebook in relevantNotebooks)
						{
							if (relevantNotebook.Attachment is Deposition transcript && !transcripts.Contains(transcript))
								transcripts.Add(transcript);
						}
					}
				}

				status.PercentComplete += progressEach;
			}
		}

		private void WriteExhibits(
			IReadOnlyList<Document> documents,
			IReadOnlyList<Page> pages,
			IReadOnlyList<Treatment> treatments,
			IReadOnlyList<Audiovisual> videos,
			IReadOnlyList<Deposition> transcripts,
			IReadOnlyList<DesignationScript> designationLists,
			IReadOnlyList<MediaScript> mediaScripts,
			IExecutionStatus status)
		{
			// The output folder is created before the writer opens the file, which would otherwise
			// fail on a missing directory.
			this.ExportContext.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(this.Path));
			
			Int32 totalCount = documents.Count + pages.Count + treatments.Count + videos.Count + transcripts.Count + designationLists.Count + mediaScripts.Count;
			// Progress advances once per input record, skipped duplicates included, so this half
			// of progress adds up to 1.0 over totalCount.
			Single progressEach = 1.0f / totalCount;

			// The file is opened for overwriting, so any existing content at this path is replaced
			// by the list.
			using (StreamWriter writer = new StreamWriter(this.Path, false))
			{
				Int32 count = 1;
				if (documents.Count > 0)
				{
					writer.WriteLine("[Documents]");
					foreach (Document doc in documents)
					{
						this.WriteExhibit(doc, writer);
						count++;
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}
				if (pages.Count > 0)
				{
					Int32 lastBarcodeId = -1;
					writer.WriteLine("[Pages]");
					// Sorting by parent id, then barcode id, then primary key places copies of the
					// same page next to each other. Comparing with the previous key then writes
					// each page once, e.g. keys 7, 7, 9 write 7 and 9.
					foreach (Page p in pages.OrderBy(p => p.Parent?.Id, IdComparer.Default).ThenBy(p => p.BarcodeId).ThenBy(p => p.PrimaryKey))
					{
						if (p.PrimaryKey != lastBarcodeId)
						{
							lastBarcodeId = p.PrimaryKey;
							this.WriteExhibit(p, writer);
							count++;
						}
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}
				if (treatments.Count > 0)
				{
					Int32 lastBarcodeId = -1;
					writer.WriteLine("[Annotations]");
					// Annotations are grouped by their document (the page's parent) and then by
					// page barcode. The trailing primary-key order lets the check below skip
					// repeats that the notebook walk added.
					foreach (Treatment t in treatments.OrderBy(t => t.Parent?.Parent?.Id, IdComparer.Default).ThenBy(t => t.Parent?.BarcodeId).ThenBy(t => t.BarcodeId).ThenBy(p => p.PrimaryKey))
					{
						if (t.PrimaryKey != lastBarcodeId)
						{
							lastBarcodeId = t.PrimaryKey;
							this.WriteExhibit(t, writer);
							count++;
						}
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}
				if (videos.Count > 0)
				{
					writer.WriteLine("[Video]");
					foreach (Audiovisual video in videos)
					{
						this.WriteExhibit(video, writer);
						count++;
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}
				if (transcripts.Count > 0)
				{
					writer.WriteLine("[Transcripts]");
					foreach (Deposition transcript in transcripts)
					{
						// Transcripts are written by name only; the column settings used by
						// WriteExhibit do not apply here.
						writer.WriteLine(transcript.Name);
						count++;
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}

				// Designation lists and media scripts take their id, then a tab and the name when
				// names are enabled; no other column setting applies.
				Boolean includeNames = this.ExportContext.Settings.IncludeNamesInExhibitList;

				if (designationLists.Count > 0)
				{
					writer.WriteLine("[Designation Lists]");
					foreach (DesignationScript designationList in designationLists)
					{
						String line = designationList.Id;
						if (includeNames)
							line += $"\t{designationList.Name}";
						writer.WriteLine(line);
						count++;
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}

				if (mediaScripts.Count > 0)
				{
					writer.WriteLine("[Media Scripts]");
					foreach (MediaScript mediaScript in mediaScripts)
					{
						String line = mediaScript.Id;
						if (includeNames)
							line += $"\t{mediaScript.Name}";
						writer.WriteLine(line);
						count++;
						status.PercentComplete += progressEach;
					}
					writer.WriteLine();
				}

				// Setting progress to exactly 1.0 removes any rounding left from adding many small
				// shares.
				status.PercentComplete = 1.0f;
			}
		}

		/// <summary>
		/// Writes one tab-separated line with the enabled columns in a fixed order: id, name, Bates
		/// number, page count, admitted date. The tab goes before a column only when an earlier
		/// column was enabled.
		/// </summary>
		private void WriteExhibit(IMediaRecord record, StreamWriter writer)
		{
			Boolean wroteOne = false;

			if (this.ExportContext.Settings.IncludeMediaIdsInExhibitList)
			{
				writer.Write(record.Barcode);
				wroteOne = true;
			}
			
			if (this.ExportContext.Settings.IncludeNamesInExhibitList)
			{
				if (wroteOne) writer.Write("\t");
				writer.Write(record.Name);
				wroteOne = true;
			}
			
			// The column slot is kept even for records that are not IL2Media, which get an empty
			// value. That keeps the columns aligned across lines.
			if (this.ExportContext.Settings.IncludeBatesNumbersInExhibitList)
			{
				if (wroteOne) writer.Write("\t");
				if (record is IL2Media media) writer.Write(media.BatesNumber);
				wroteOne = true;
			}

			if (this.ExportContext.Settings.IncludePageCountsInExhibitList)
			{
				if (wroteOne) writer.Write("\t");
				// The page count comes from Humanizer's ToQuantity, e.g. 3 gives "3 pages" and 1
				// gives "1 page". Records other than documents leave this column empty.
				if (record is Document doc) writer.Write("page".ToQuantity(doc.ChildCount, ShowQuantityAs.Numeric));
				wroteOne = true;
			}

			// This is the last column, so wroteOne needs no update. Unadmitted records leave it
			// empty.
			if (this.ExportContext.Settings.IncludeAdmittedDateInExhibitList)
			{
				if (wroteOne) writer.Write("\t");
				if (record.IsAdmitted)
					writer.Write(record.AdmittedOn.ToString());
			}

			writer.WriteLine();
		}
	}
}
