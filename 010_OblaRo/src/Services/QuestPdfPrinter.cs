using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Document = QuestPDF.Fluent.Document;
using Size = OblaRo.Spatial.Size;
using TextStyle = OblaRo.Drawing.TextStyle;

namespace OblaRo.Services;

/// <summary>
/// Defines an object that prints jobs to PDF files using QuestPDF for document
/// generation and layout.
/// </summary>
/// <remarks>Job information is rendered via Skia canvases, so content and fonts
/// are as consistent as possible with the UI and other print surfaces.</remarks>
[ServiceRegistration(CreationPolicy.Any, typeof(IPdfPrinter))]
public class QuestPdfPrinter : IPdfPrinter
{
	#region constructors and destructor

	/// <summary>
	/// Initializes a new instance of the <see cref="QuestPdfPrinter"/> class.
	/// </summary>
	/// <param name="rasterizerFactory">A callback that can be used to acquire
	/// content renderers.</param>
	/// <param name="printContext">A lazily-evaluated print context.</param>
	/// <param name="oblaRoContext">A lazily-evaluated OblaRo repository
	/// context.</param>
	public QuestPdfPrinter(Func<IMediaContentRasterizer> rasterizerFactory,
		Lazy<IPrintContext> printContext, Lazy<IOblaRoContext> oblaRoContext)
	{
		this._rasterizerFactory = rasterizerFactory;
		this._printContext = printContext;
		this._oblaRoContext = oblaRoContext;
	}
	#endregion

	#region instance methods
	/// <inheritdoc/>
	public async Task Print(IPrintSession session, int jobIndex, string path,
		IExecutionStatus status)
	{
		// If the case cannot be held, the print is treated as cancelled. The hold lasts until the
		// whole file is written.
		if (!((ICaseContextSource)this._oblaRoContext.Value.Case).TryHold(
			out ICaseContext case_context))
		{
			throw new OperationCanceledException();
		}

		using (case_context)
		{
			IReadOnlyArray<PrintJobPage> pages = this._printContext.Value.
				GetPageInfo(session, jobIndex, status);

			// With no pages, no file is written and no status is set.
			if (pages.Count > 0)
			{
				using (IMediaContentRasterizer rasterizer =
					this._rasterizerFactory())
				{
					PrintSettings settings = session.Settings;

					// create a set of printable pages
					List<PageModel> models = new List<PageModel>(pages.Count);
					// Page preparation uses 95% of the progress bar; the remaining 5% is left for
					// writing the PDF.
					float progress_each = 0.95f / pages.Count;
					int job_number = 1;
					foreach (PrintJobPage page in pages)
					{
						status.ThrowIfCancellationRequested();
						status.Message = $"Preparing page {job_number:N0} of" +
							$" {pages.Count:N0}...";
						status.PercentComplete = progress_each * (job_number - 1);

						List<PageModel> column = models;
						column.Add(await this.
							CreatePageModel(page, settings, rasterizer,
							case_context, status.ToRange(progress_each)));

						job_number++;
					}

					// generate and save file
					status.ThrowIfCancellationRequested();
					status.Message = "Writing PDF...";

					// PDF generation runs off the calling thread. The token is checked only before
					// the work starts, so it cannot stop generation already under way.
					await Task.Run(() =>
					{
						Document document = Document.Create((c) =>
							ComposeDocument(c, models));

						document.GeneratePdf(path);
					}, status.CancellationToken);

					status.PercentComplete = 1.0f;
					status.Message = $"Saved PDF to '{path}'.";
				}
			}
		}
	}

	/// <summary>
	/// Creates a model for rendering a printable page.
	/// </summary>
	/// <param name="page">A page to inspect.</param>
	/// <param name="settings">The current print settings.</param>
	/// <param name="rasterizer">An object that can rasterize media.</param>
	/// <param name="caseContext">The current case.</param>
	/// <param name="status">An object that can be used to monitor or cancel a
	/// print process.</param>
	/// <returns>A task that represents the asynchronous operation. The value of
	/// its <see cref="Task{TResult}.Result"/> property contains a printable
	/// page.</returns>
	private async Task<PageModel> CreatePageModel(PrintJobPage page,
		PrintSettings settings, IMediaContentRasterizer rasterizer,
		ICaseContext caseContext, IExecutionStatus status)
	{
		// Paper size is converted from inches to 96 DPI pixels. For example, 8.5 x 11 inches
		// becomes 816 x 1056.
		Size paper_size = new Size(settings.PaperSizeInches.Width * Size.Standard96DotsPerInch,
			settings.PaperSizeInches.Height * Size.Standard96DotsPerInch);

		PrintTemplate template = settings.Template;

		// Margins apply only when the template scales to fit; otherwise cells span the whole
		// sheet.
		Thickness margins = template.ScaleToFit ? settings.Margins :
			Thickness.Zero;

		// match the orientation of the template
		PageOrientation current_orientation = paper_size.Aspect.IsLandscape ?
			PageOrientation.Landscape : PageOrientation.Portrait;

		// Swapping width and height makes the paper orientation match the template, whatever the
		// orientation of the paper setting.
		if (template.Orientation != current_orientation)
		{
			paper_size = paper_size.Transpose();
		}

		// A slip sheet is written as a blank page of the same size, so the page count stays
		// aligned with the job.
		if (page.IsSlipSheet) // empty page
		{
			return new PageModel(paper_size, Array.Empty<CellModel>());
		}

		// get cell dimensions
		Size cell_size = new Size((paper_size.Width - margins.Horizontal) /
			template.ColumnCount, (paper_size.Height - margins.Vertical) /
			template.RowCount);

		// generate cells
		List<CellModel> cells = new List<CellModel>();
		// Each grid slot gets an equal share of this page's progress range, including empty slots.
		float progress_each = 1F / (template.RowCount * template.ColumnCount);

		for (int r = 0; r < template.RowCount; r++)
		{
			for (int c = 0; c < template.ColumnCount; c++)
			{
				status.ThrowIfCancellationRequested();
				int index = (r * template.ColumnCount) + c;

				// Grid positions beyond the page's record count are left empty, so a partial last
				// page has no cells there.
				if (index < page.Records.Count)
				{
					float x = margins.Left + (cell_size.Width * c);
					float y = margins.Top + (cell_size.Height * r);

					Extent bounds = new Extent(x, y, cell_size.Width,
						cell_size.Height);

					List<CellModel> column = cells;
					column.Add(await CreateCellModel(index, bounds, page, settings,
						rasterizer, caseContext, status.ToRange(
						progress_each)));
				}
			}
		}

		return new PageModel(paper_size, cells);
	}

	/// <summary>
	/// Creates a model for rendering a single cell of a page.
	/// </summary>
	/// <param name="recordIndexOnPage">Index of the record on the current
	/// page.</param>
	/// <param name="bounds">The bounds of the current cell.</param>
	/// <param name="page">A page to inspect.</param>
	/// <param name="settings">The current print settings.</param>
	/// <param name="rasterizer">An object that can rasterize media.</param>
	/// <param name="caseContext">The current case.</param>
	/// <param name="status">An object that can be used to monitor or cancel a
	/// print process.</param>
	/// <returns>A task that represents the asynchronous operation. The value of
	/// its <see cref="Task{TResult}.Result"/> property contains the
	/// cell.</returns>
	private static async Task<CellModel> CreateCellModel(int recordIndexOnPage, Extent bounds,
		PrintJobPage page, PrintSettings settings,
		IMediaContentRasterizer rasterizer, ICaseContext caseContext,
		IExecutionStatus status)
	{
		// create barcodes, text, and rasters
		PrintTemplate template = settings.Template;
		IMediaRecord record = page.Records[recordIndexOnPage];
		// This is a 1-based number across the whole job, passed to fields such as numbering. For
		// example, the third record on a page starting at index 10 is 13.
		int page_record_number = page.FirstRecordIndex + recordIndexOnPage + 1;

		List<LabelModel> labels = new List<LabelModel>();
		foreach (LabelField field in template.Fields)
		{
			string text = field.GetValue(record, page_record_number,
				caseContext.CaseName, out bool is_barcode,
				settings.MaxIncludedBarcodeSegments);

			labels.Add(new LabelModel(text, field.Position, field.TextStyle,
				is_barcode));
		}

		// get an image, if necessary
		byte[]? image_bytes = null;
		// Printability is judged on the attachment when there is one, but the record itself is
		// what gets rendered.
		if (IsContentPrintable(record.GetAttachmentOrSelf(true) as
			IMediaRecord))
		{
			using (Raster? raster = await rasterizer.RenderRecord(record,
				caseContext.Repository, new MediaRasterizeOptions()
				{
					PixelHeight = (int)(bounds.Height * DpiScale)
				}, status))
			{
				if (raster != null)
				{
					using (MemoryStream stream = new MemoryStream())
					{
						await raster.Stream.CopyToAsync(stream,
							status.CancellationToken);

						// The encoded bytes are copied out here because the raster is disposed
						// when this block ends; decoding happens later, when the page is drawn.
						image_bytes = stream.ToArray();
					}
				}
			}
		}
		status.PercentComplete = 1.0f;

		return new CellModel(bounds, labels, image_bytes,
			settings.AutoRotate);
	}

	/// <summary>
	/// Creates a document using the specified pages.
	/// </summary>
	/// <param name="container">A container in which to draw the
	/// document.</param>
	/// <param name="pages">The models to inspect during the process.</param>
	private static void ComposeDocument(IDocumentContainer container,
		IReadOnlyList<PageModel> pages)
	{
		foreach (PageModel page in pages)
		{
			container.Page(p =>
			{
				// printer DPI:  96
				// QuestPDF DPI:  72
				// correction:  0.75f, same as PointsPerDip
				p.Size(page.PaperSize.Width * PointsPerDip,
					page.PaperSize.Height * PointsPerDip);

				p.Content().Canvas((canvas, _) =>
				{
					DrawPage(canvas, page);
				});
			});
		}
	}

	/// <summary>
	/// Draws the specified page.
	/// </summary>
	/// <param name="canvas">A canvas to paint on.</param>
	/// <param name="page">A page to inspect.</param>
	private static void DrawPage(SKCanvas canvas, PageModel page)
	{
		// The page model is in 96 DPI pixels and QuestPDF uses 72-point units, so the whole page
		// is drawn at 0.75 scale.
		canvas.Scale(PointsPerDip);

		foreach (CellModel cell in page.Cells)
		{
			DrawCell(canvas, cell);
		}
	}

	/// <summary>
	/// Draws the specified cell.
	/// </summary>
	/// <param name="canvas">A canvas to paint on.</param>
	/// <param name="cell">A cell to inspect.</param>
	private static void DrawCell(SKCanvas canvas, CellModel cell)
	{
		// write labels
		Extent inner_bounds = cell.Bounds;
		foreach (LabelModel label in cell.Labels)
		{
			// Labels are drawn first because each top or bottom label trims inner_bounds. The
			// image then fits only the space the labels leave free.
			DrawField(canvas, label, cell.Bounds, ref inner_bounds);
		}

		// paint image
		if (cell.Image != null)
		{
			using (SKImage? image = SKImage.FromEncodedData(cell.Image))
			{
				if (image != null)
				{
					Size image_size = new Size(image.Width, image.Height);

					// Save and Restore keep the rotation and scale local to this cell, so the next
					// cell is drawn in unrotated page coordinates.
					canvas.Save();
					{
						if (cell.AutoRotate)
						{
							// Compare how far each orientation's aspect ratio is from the cell's;
							// a ratio of 1 means the image already matches the cell shape.
							// Rotation is chosen only when the transposed image gives the ratio
							// closer to 1, measured as a factor so 2 and 0.5 are equally far.
							float unrotated_scale = image_size.Aspect.Ratio /
								inner_bounds.Aspect.Ratio;

							float rotated_scale = image_size.Transpose().Aspect.Ratio /
								inner_bounds.Aspect.Ratio;

							if (Math.Abs(MathF.Log(rotated_scale)) < Math.Abs(MathF.Log(unrotated_scale)))
							{
								// rotation will make the media more compatible with
								// its bounds
								float rotate_scale = inner_bounds.Height /
									inner_bounds.Width;

								canvas.RotateDegrees(-90,
									inner_bounds.Center.X, inner_bounds.Center.Y);

								canvas.Scale(rotate_scale, rotate_scale,
									inner_bounds.Center.X, inner_bounds.Center.Y);
							}
						}

						// This is an aspect fit. A wider image keeps the full width and is centred
						// vertically; otherwise it keeps the full height and is centred
						// horizontally. For example, with 200x100 bounds and a 4:1 image, the new
						// height is 50 and the vertical pad is 25.
						if (inner_bounds.Aspect.Ratio < image_size.Aspect.Ratio)
						{
							float new_height = inner_bounds.Width /
								image_size.Aspect.Ratio;
							float y_pad = (inner_bounds.Height - new_height) / 2f;

							inner_bounds = new Extent(inner_bounds.X,
								inner_bounds.Y + y_pad, inner_bounds.Width,
								new_height);
						}
						else
						{
							float new_width = inner_bounds.Height *
								image_size.Aspect.Ratio;
							float xPad = (inner_bounds.Width - new_width) / 2f;

							inner_bounds = new Extent(inner_bounds.X + xPad,
								inner_bounds.Y, new_width, inner_bounds.Height);
						}

						canvas.DrawImage(image, new SKRect(inner_bounds.Left,
							inner_bounds.Top, inner_bounds.Right,
							inner_bounds.Bottom));
					}
					canvas.Restore();
				}
			}
		}
	}

	/// <summary>
	/// Draws the specified field.
	/// </summary>
	/// <param name="canvas">A canvas to paint on.</param>
	/// <param name="label">A field to inspect.</param>
	/// <param name="printBounds">The print bounds.</param>
	/// <param name="innerBounds">The inner bounds.</param>
	private static void DrawField(SKCanvas canvas, LabelModel label,
		Extent printBounds, ref Extent innerBounds)
	{
		using (SKFont font = CreateFont(label))
		{
			SKFontMetrics metrics = font.Metrics;
			float text_width = (string.IsNullOrEmpty(label.Text)) ? 0 :
				font.MeasureText(label.Text);
			float text_height = metrics.Descent - metrics.Ascent;

			// paint text
			float left = printBounds.X;
			switch (label.Position)
			{
				case LabelPosition.TopCenter:
				case LabelPosition.BottomCenter:
					left = printBounds.Center.X - (text_width / 2);
					break;

				case LabelPosition.TopRight:
				case LabelPosition.BottomRight:
					left = printBounds.Right - text_width;
					break;
			}

			float top = printBounds.Y;
			switch (label.Position)
			{
				case LabelPosition.TopLeft:
				case LabelPosition.TopRight:
				case LabelPosition.TopCenter:
					// A top label reserves its line height from the cell top. Inner bounds shrink
					// only if that reaches further down than any previous top label, so stacked
					// top labels do not add up.
					float new_top = printBounds.Top + text_height;
					if (new_top > innerBounds.Top)
					{
						float new_height = innerBounds.Bottom - new_top;
						innerBounds = new Extent(innerBounds.X, new_top,
							innerBounds.Width, new_height);
					}
					break;

				case LabelPosition.BottomLeft:
				case LabelPosition.BottomRight:
				case LabelPosition.BottomCenter:
					top = printBounds.Bottom - text_height;
					// Bottom labels are handled the same way: the inner bottom moves up to the
					// label's top, but only if that is higher than the current bottom.
					if (top < innerBounds.Bottom)
					{
						float new_height = top - innerBounds.Top;
						innerBounds = new Extent(innerBounds.X,
							innerBounds.Y, innerBounds.Width, new_height);
					}
					break;
			}

			if (!string.IsNullOrEmpty(label.Text))
			{
				using (SKPaint paint = new SKPaint()
				{
					Color = (label.TextStyle.Fill?.PredominantColor ??
						Colors.Black).ToSKColor(),

					IsAntialias = true
				})
				{
					// The text baseline sits at top minus Ascent. Ascent is negative in Skia, so
					// this puts the glyph tops at top.
					canvas.DrawText(label.Text, left, top - metrics.Ascent,
						SKTextAlign.Left, font, paint);
				}
			}
		}
	}

	/// <summary>
	/// Creates a font to use when painting the specified label.
	/// </summary>
	/// <param name="label">A label to inspect.</param>
	/// <returns>An object to use when painting the specified label.</returns>
	private static SKFont CreateFont(LabelModel label)
	{
		// load barcode font
		if (label.IsBarcode && (SkiaFontManager.Barcode is SKTypeface ctf))
		{
			// Barcode text is drawn 20% larger than the style's font size. If no barcode typeface
			// is available, the label falls back to the normal text font.
			return new SKFont(ctf, label.TextStyle.Format.FontSize *
				1.2F)
			{
				Subpixel = true
			};
		}
		else
		{
			return label.TextStyle.ToSKFont();
		}
	}

	/// <summary>
	/// Returns a status indicating whether or not the <see cref=
	/// "IMediaRecord"/> contains printable content.
	/// </summary>
	/// <param name="item">The item to inspect.</param>
	/// <returns><see langword="true"/> if <paramref name="item"/> should
	/// display a printable thumbnail; otherwise, <see langword="false"/>.
	/// </returns>
	private static bool IsContentPrintable(IMediaRecord? item)
	{
		// Audiovisual and deposition-type records, and null, get no thumbnail.
		return (item is not Audiovisual) && (item is not AudiovisualSegment)
			&& (item is not Clip) && (item is not Deposition)
			&& (item is not DepositionSegment) && (item is not Designation)
			&& (item != null);
	}
	#endregion

	#region private classes

	private sealed record PageModel(Size PaperSize,
		IReadOnlyList<CellModel> Cells);

	private sealed record CellModel(Extent Bounds,
		IReadOnlyList<LabelModel> Labels, byte[]? Image, bool AutoRotate);

	private sealed record LabelModel(string? Text, LabelPosition Position,
		TextStyle TextStyle, bool IsBarcode);
	#endregion

	#region private data
	/// <summary>
	/// The scaling factor between screen pixels and print pixels.
	/// </summary>
	private const float DpiScale = 2.0f;

	/// <summary>
	/// The scaling factor between drawing DIPs and screen pixels.
	/// </summary>
	private const float PointsPerDip = 0.75f;

	private readonly Func<IMediaContentRasterizer> _rasterizerFactory;

	private readonly Lazy<IPrintContext> _printContext;

	private readonly Lazy<IOblaRoContext> _oblaRoContext;
	#endregion
}
