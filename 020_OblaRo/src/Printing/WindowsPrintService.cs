/*
 * Prints the records of a print session to a Windows print queue by drawing each page as a WPF
 * visual and streaming the visuals to an XPS document writer. BeginSession builds a session on the
 * print context's dispatcher and keeps it as the pending one, disposing whichever session it
 * replaces. Print runs every job of the session on that dispatcher and disposes the session
 * afterwards, even when printing fails. For each job, SubmitPrintJob sets the queue description
 * and print ticket, then calls DrawPage for each page; DrawPage splits the page into a grid of
 * cells and calls DrawRecord for each cell that has a record. DrawRecord renders the record's
 * media to an image, draws the template's label fields with DrawField, and fits the image into the
 * space the labels leave.
 */
using System.Printing;
using System.Windows;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;

using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Printing;

using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Thickness = OblaRo.Spatial.Thickness;
using FontFamily = System.Windows.Media.FontFamily;
using Brushes = System.Windows.Media.Brushes;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using PageOrientation = OblaRo.Models.PageOrientation;

namespace OblaRo.Printing;

/// <summary>
/// The attribute lists one instance under both interfaces with a singleton creation policy.
/// </summary>
[ServiceRegistration( CreationPolicy.Singleton, typeof( IWpfPrintService ), typeof( IPrintService ) )]
public class WindowsPrintService : ServiceBase, IWpfPrintService
{
	#region Private Helper Classes

	/// <summary>
	/// Supplies a fixed print ticket to an XPS writer through its WritingPrintTicketRequired event.
	/// </summary>
	private class WriterTicketEventHandler
	{
		private readonly PrintTicket _ticket;

		public WriterTicketEventHandler( PrintTicket ticket )
		{
			_ticket = ticket;
		}

		/// <summary>
		/// Hands out the same ticket instance on each request, whatever part of the document the
		/// writer is asking about.
		/// </summary>
		public void SetPrintTicket( object sender, WritingPrintTicketRequiredEventArgs args )
		{
			args.CurrentPrintTicket = _ticket;
		}
	}

	#endregion
	#region Constructors

	/// <summary>
	/// Needs System.Windows.Application.Current to exist, because the barcode font is read from
	/// application resources here.
	/// </summary>
	public WindowsPrintService(
		Func<IWindowsPrinter, PrintSettings, string, IWindowsPrintSession> sessionFactory,
		Func<IPrintPageViewModel> pageModelFactory,
		Func<IMediaContentRasterizer> rasterizerFactory,
		Lazy<IPrintContext> printContext,
		Lazy<IOblaRoContext> oblaRoContext )
		: base( oblaRoContext )
	{
		_printContext = printContext;

		// The as cast yields null when the resource is missing or is not a FontFamily.
		var typeface = System.Windows.Application.Current.Resources[ "OblaRo.FontFamily.Barcode" ] as FontFamily;
		BarcodeTypeface = new Typeface( typeface, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal );

		SessionFactory = sessionFactory;
		PageModelFactory = pageModelFactory;
		RasterizerFactory = rasterizerFactory;
	}

	#endregion
	#region IPrintService

	/// <summary>
	/// Throws through Guard when the printer is not an IWindowsPrinter. Creation runs on the print
	/// context dispatcher under SyncLock, so only one pending session exists at a time.
	/// </summary>
	public async Task<IPrintSession> BeginSession( IPrinter printer, PrintSettings settings, string? jobNameDefault = null )
	{
		var windowsPrinter = printer as IWindowsPrinter;
		Guard.IsNotNull( windowsPrinter, nameof( windowsPrinter ) );

		var session = await PrintContext.Dispatcher.InvokeAsyncChecked(
			() =>
			{
				using var _ = TimedLocker.Lock( SyncLock );
				// A second BeginSession call disposes the session returned by the first, so only
				// the latest session stays usable.
				PendingSession?.Dispose();

				var session = SessionFactory( windowsPrinter, settings, jobNameDefault );
				PendingSession = session;

				return session;
			} );

		return session;
	}

	public async Task Print( IPrintSession session, IExecutionStatus status )
	{
		async Task AsyncAction()
		{
			// Each job is submitted on its own: the print context lays out its pages, and a page
			// model takes the session's settings.
			for( int jobIndex = 0 ; jobIndex < session.Jobs.Count ; jobIndex++ )
			{
				// Each job gets a fresh page model, and the session settings are copied into it so
				// page layout follows the session rather than the model's defaults.
				var pageModel = PageModelFactory();
				session.Settings.CopyTo( pageModel.Settings );

				await SubmitPrintJob(
						job: session.Jobs[ jobIndex ],
						pages: PrintContext.GetPageInfo( session, jobIndex, status ),
						session: session,
						pageModel: pageModel,
						status: status
					);
			}
		}

		// The whole job loop runs on the dispatcher, and the finally disposes the session on
		// success, failure or cancellation.
		try
		{
			await PrintContext.Dispatcher.InvokeAsyncChecked( AsyncAction );
		}
		finally
		{
			( session as IWindowsPrintSession )?.Dispose();
		}
	}

	#endregion
	#region Drawing

	/// <summary>
	/// Draws one page into the visual, in DIPs at 96 per inch; a Letter page of 8.5 by 11 inches
	/// becomes 816 by 1056. Throws OperationCanceledException when the case context cannot be held,
	/// and keeps it held until drawing ends.
	/// </summary>
	public async Task DrawPage(
		PrintJobPage page,
		IPrintPageViewModelBase pageModel,
		DrawingVisual visual,
		double pixelsPerDip,
		IExecutionStatus status )
	{
		if( !OblaRoContext.Case.TryHold( out var context ) )
			throw new OperationCanceledException();

		using var _ = context;

		var settings = pageModel.Settings;
		Size pageSize = new Size(
				width: settings.PaperSizeInches.Width * 96f,
				height: settings.PaperSizeInches.Height * 96f
			);

		var template = settings.Template;
		// Page margins apply only when the template scales to fit; otherwise cells span the whole
		// page.
		var margin = template.ScaleToFit ? settings.Margins : Thickness.Zero;

		float rotationDegrees = 0;
		Point rotationCenter = Point.Origin;

		// When the template orientation differs from the paper, drawing happens in a transposed
		// page and a quarter turn maps it onto the paper.
		PageOrientation pageOrientation = pageSize.Aspect.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
		if( template.Orientation != pageOrientation )
		{
			if( template.Orientation == PageOrientation.Portrait )
			{
				rotationDegrees = -90;
				// Rotating about the point at half the short side lands the transposed page at the
				// origin. For landscape paper 1056 by 816, the portrait page 816 by 1056 turns -90
				// degrees about (408, 408): corner (0, 0) maps to (0, 816) and corner (816, 1056)
				// maps to (1056, 0), covering the paper exactly.
				rotationCenter = new Point( pageSize.Height / 2.0f, pageSize.Height / 2.0f );
			}
			else
			{
				rotationDegrees = 90;
				rotationCenter = new Point( pageSize.Width / 2.0f, pageSize.Width / 2.0f );
			}

			pageSize = pageSize.Transpose();
		}

		// Cell size after margins; for example a width of 816 with no margins and two columns
		// gives 408 per cell.
		var innerPageSize = new Size(
				width: ( pageSize.Width - margin.Horizontal ) / template.ColumnCount,
				height: ( pageSize.Height - margin.Vertical ) / template.RowCount
			);

		// The page model receives the possibly transposed size and the margins back in inches.
		pageModel.SetPageSize( pageSize.Width / 96f, pageSize.Height / 96f );
		pageModel.SetPageMargin( margin.Left / 96f, margin.Top / 96f, margin.Right / 96f, margin.Bottom / 96f );

		using var drawingContext = visual.RenderOpen();

		if( rotationDegrees != 0 )
		{
			var transform = new RotateTransform( rotationDegrees, rotationCenter.X, rotationCenter.Y );
			if( transform.CanFreeze )
				transform.Freeze();

			drawingContext.PushTransform( transform );
		}

		var borderPen = new Pen( Brushes.Black, 1.0 );

		drawingContext.DrawRectangle( Brushes.White, null, new Rect( 0, 0, pageSize.Width, pageSize.Height ) );

		if( !page.IsSlipSheet )
		{
			using IMediaContentRasterizer? rasterizer = Globals.HasFeature_Obsidian ? RasterizerFactory() : null;

			for( int row = 0 ; row < template.RowCount ; row++ )
			{
				for( int col = 0 ; col < template.ColumnCount ; col++ )
				{
					// Cancellation returns quietly, leaving the page partly drawn.
					if( status.CancellationToken.IsCancellationRequested )
						return;

					// Each cell gets an equal share of the page's progress; a 2 by 3 grid gives
					// one sixth each.
					float progressEach = 1f / ( template.RowCount * template.ColumnCount );

					// Cells are filled row by row; cells past the last record on the page stay
					// blank.
					int index = row * template.ColumnCount + col;
					float x = margin.Left + innerPageSize.Width * col;
					float y = margin.Top + innerPageSize.Height * row;
					var bounds = new Extent( x, y, innerPageSize.Width, innerPageSize.Height );

					if( index < page.Records.Count )
						await DrawRecord( index, bounds, page, pageModel, drawingContext, pixelsPerDip, context, rasterizer, status.ToRange( progressEach ) );
				}
			}
		}
	}

	/// <summary>
	/// Returns the extent the media image occupies in the cell, mapped through the auto-rotation
	/// matrix, or a default extent when cancelled.
	/// </summary>
	public async Task<Extent> DrawRecord(
		int recordIndexOnPage,
		Extent bounds,
		PrintJobPage page,
		IPrintPageViewModelBase pageModel,
		DrawingContext ctx,
		double pixelsPerDip,
		ICaseContext caseContext,
		IMediaContentRasterizer? rasterizer,
		IExecutionStatus status )
	{
		var settings = pageModel.Settings;
		var template = settings.Template;

		// The render size assumes 16:9 media at the cell's height in device pixels; a cell 300
		// DIPs tall at scale 2 renders 600 pixels tall and about 1067 wide.
		Aspect aspect = Aspect.Ratio16x9;
		Size renderSize = new Size(
				width: bounds.Height * aspect.Ratio * (float)pixelsPerDip,
				height: bounds.Height * (float)pixelsPerDip
			);

		CancellationToken token = status.CancellationToken;

		var record = page.Records[ recordIndexOnPage ];
		Guard.IsNotNull( record, nameof( record ) );
		if( token.IsCancellationRequested )
			return default;

		ImageSource? rasterized = null;
		// Only printable media kinds get an image; other records still get their label fields
		// below.
		if( IsContentPrintable( record.GetAttachmentOrSelf() as IMediaRecord ) )
		{
			if( Globals.HasFeature_Obsidian )
			{
				Guard.IsNotNull( rasterizer );

				// A cancelled render leaves the image null, and the next cancellation check
				// returns early.
				try
				{
					using var raster = await rasterizer.RenderRecord(
							record,
							caseContext.Repository,
							new MediaRasterizeOptions
							{
								PixelHeight = (int)renderSize.Height
							},
							status
						);

					if( raster != null )
						rasterized = ToImageSource( raster );
				}
				catch( OperationCanceledException )
				{
				}
			}
			else
			{
				// Without the rasterizer, the record is shown in the page model's content and its
				// canvas is captured on the dispatcher.
				var renderer = pageModel.Content.Renderer as IBufferedCanvasRenderer;
				Guard.IsNotNull( renderer );

				async Task<ImageDrawing?> AsyncAction()
				{
					pageModel.AvailableSize = renderSize;
					await pageModel.Content.ShowMedia( record );

					if( token.IsCancellationRequested )
						return null;

					// Capture is retried up to 100 times, 10 ms apart, so about one second without
					// an image throws.
					int spinCount = 100;
					ImageDrawing? rendered;
					do
					{
						if( token.IsCancellationRequested )
							return null;

						rendered = await renderer.Capture();
						if( rendered == null )
						{
							if( --spinCount <= 0 )
								throw new Exception( "Failed to render page." );

							await Task.Delay( 10 );
						}
					}
					while( rendered == null );

					renderer.InvalidateCache();
					return rendered;
				}

				var drawing = await PrintContext.Dispatcher.InvokeAsyncChecked( AsyncAction );
				rasterized = drawing?.ImageSource;
			}
		}

		token = status.CancellationToken;
		if( token.IsCancellationRequested )
			return default;

		var innerBounds = bounds;
		var rotation = Matrix.Identity;

		// Label numbers are 1-based across the whole job; a page whose first record index is 12
		// labels its third cell 15.
		int labelId = page.FirstRecordIndex + recordIndexOnPage + 1;

		bool isBarcode;
		// Fields are drawn in template order, and each can shrink innerBounds so the image avoids
		// the labels.
		foreach( var field in template.Fields )
		{
			string value = field.GetValue( record, labelId, caseContext.CaseName, out isBarcode, settings.MaxIncludedBarcodeSegments );
			DrawField( value, field.Position, field.TextStyle, isBarcode, bounds, ref innerBounds, ctx );
		}

		token = status.CancellationToken;
		if( token.IsCancellationRequested )
			return default;

		if( rasterized != null )
		{
			Size mediaSize = new Size( (float)rasterized.Width, (float)rasterized.Height );

			Transform transform = Transform.Identity;
			// Auto-rotation picks whichever media orientation has an aspect closer to the cell's,
			// comparing absolute log ratios. For 1920 by 1080 media in a 300 by 400 cell,
			// landscape gives 2.37 and portrait 0.75, so the portrait turn wins.
			if( settings.AutoRotate )
			{
				float mediaLandscapeRatio = mediaSize.Aspect.Ratio / innerBounds.Aspect.Ratio;
				float mediaPortraitRatio = mediaSize.Transpose().Aspect.Ratio / innerBounds.Aspect.Ratio;

				if( Math.Abs( Math.Log( mediaPortraitRatio ) ) < Math.Abs( Math.Log( mediaLandscapeRatio ) ) )
				{
					// After the -90 degree turn the image is scaled by the cell's height over
					// width about the cell center.
					float scale = innerBounds.Height / innerBounds.Width;
					var rotate = new RotateTransform( -90, innerBounds.Center.X, innerBounds.Center.Y );
					var zoom = new ScaleTransform( scale, scale, innerBounds.Center.X, innerBounds.Center.Y );

					var group = new TransformGroup();
					group.Children.Add( rotate );
					group.Children.Add( zoom );
					transform = group;

					var matrix = transform.Value;
					// The WPF transform's elements are reordered in rows (M11, M21, OffsetX, then
					// M12, M22, OffsetY) to build the Matrix that the returned extent is mapped
					// through.
					rotation = new Matrix(
							(float)matrix.M11, (float)matrix.M21, (float)matrix.OffsetX,
							(float)matrix.M12, (float)matrix.M22, (float)matrix.OffsetY
						);
				}
			}

			// Fit the image bounds to the media proportion
			if( innerBounds.Aspect.Ratio < mediaSize.Aspect.Ratio )
			{
				// content is taller/zoomed-out compared to target width, so height is larger
				float fitHeight = innerBounds.Width / mediaSize.Aspect.Ratio;
				// Centers the image vertically; a 400 by 300 area holding 16:9 media gives a fit
				// height of 225 and a 37.5 offset.
				float halfDiff = ( innerBounds.Height - fitHeight ) / 2f;
				innerBounds = new Extent( innerBounds.X, innerBounds.Y + halfDiff, innerBounds.Width, fitHeight );
			}
			else
			{
				// content is zoomed in compared to target height, so width is larger
				float fitWidth = innerBounds.Height * mediaSize.Aspect.Ratio;
				// Centers the image horizontally when the area is relatively wider than the media.
				float halfDiff = ( innerBounds.Width - fitWidth ) / 2f;
				innerBounds = new Extent( innerBounds.X + halfDiff, innerBounds.Y, fitWidth, innerBounds.Height );
			}

			// The transform is popped after the image, so labels already drawn stay upright.
			ctx.PushTransform( transform );
			ctx.DrawImage( rasterized, innerBounds.ToRect() );
			ctx.Pop();
		}

		status.PercentComplete = 1f;

		return innerBounds.Transform( rotation );
	}

	/// <summary>
	/// Places text at one of six cell positions and trims innerBounds so the image stays clear of
	/// it. Barcode values use the barcode typeface at 1.2 times the style's font size.
	/// </summary>
	private void DrawField( string value, LabelPosition position, TextStyle textStyle, bool isBarcode, Extent printBounds, ref Extent innerBounds, DrawingContext drawingContext )
	{
		FormattedText text = textStyle.Format.FormatText( value );

		if( isBarcode )
		{
			text.SetFontSize( textStyle.Format.FontSize * 1.2 );
			text.SetFontTypeface( BarcodeTypeface );
		}

		// Left positions keep the cell's left edge as x.
		float x = printBounds.X;
		switch( position )
		{
			case LabelPosition.TopCenter:
			case LabelPosition.BottomCenter:
				x = printBounds.Center.X - (float)text.Width / 2f;
				break;
			case LabelPosition.TopRight:
			case LabelPosition.BottomRight:
				x = printBounds.Right - (float)text.Width;
				break;
		}

		float y = printBounds.Y;
		switch( position )
		{
			case LabelPosition.TopLeft:
			case LabelPosition.TopCenter:
			case LabelPosition.TopRight:
				// Top labels all start at the cell top, so innerBounds moves down only to the
				// tallest one; with inner bounds 0 to 300 and 20-high text, they become 20 to 300.
				float top = printBounds.Top + (float)text.Height;
				if( top > innerBounds.Top )
				{
					float margin = innerBounds.Bottom - top;
					innerBounds = new Extent( innerBounds.X, top, innerBounds.Width, margin );
				}
				break;

			case LabelPosition.BottomLeft:
			case LabelPosition.BottomCenter:
			case LabelPosition.BottomRight:
				// Bottom labels end at the cell bottom, and innerBounds is cut off just above
				// them.
				y = printBounds.Bottom - (float)text.Height;
				if( y < innerBounds.Bottom )
				{
					float margin = y - innerBounds.Top;
					innerBounds = new Extent( innerBounds.X, innerBounds.Y, innerBounds.Width, margin );
				}
				break;
		}

		drawingContext.DrawText( text, new System.Windows.Point( x, y ) );
	}

	private static BitmapImage ToImageSource( Raster raster )
	{
		var result = new BitmapImage();
		result.BeginInit();
		// OnLoad reads the whole stream during EndInit, so the raster can be disposed after this
		// returns; Freeze lets the image be used from other threads.
		result.CacheOption = BitmapCacheOption.OnLoad;
		result.StreamSource = raster.Stream;
		result.EndInit();
		result.Freeze();

		return result;
	}

	#endregion
	#region Privates

	private async Task SubmitPrintJob(
		IPrintJob job,
		IReadOnlyList<PrintJobPage> pages,
		IPrintSession session,
		IPrintPageViewModel pageModel,
		IExecutionStatus status )
	{
		// Jobs with no pages, or with only slip sheets, are skipped without printing.
		if( pages.Count == 0 )
			return;

		var first = pages.FirstOrDefault( p => !p.IsSlipSheet );
		var last = pages.LastOrDefault( p => !p.IsSlipSheet );
		if( first == null || last == null )
			return;

		// Set print ticket and job information
		var queue = ( (IWindowsPrinter)session.Printer ).PrintQueue;
		var settings = session.Settings;

		// Collects the distinct L1 media ids on the job's pages in sorted order, skipping records
		// without one, for naming the job.
		var localIds = pages
			.SelectMany( p => p.Records?.Select( r => r.FindL1Media() ) ?? Array.Empty<IL1Media?>() )
			.WhereNotNull()
			.DistinctByEquivalence()
			.Select( m => m.Id )
			.OrderBy( m => m, Comparers.IdComparer.Default )
			.ToReadOnly();

		string name = job.Name;
		// An unnamed job is named after its id, or after its first and last ids joined with " to "
		// when there are several.
		if( string.IsNullOrWhiteSpace( name ) )
		{
			if( localIds.Count == 1 )
				name = localIds[ 0 ];
			else if( localIds.Count > 1 )
				name = localIds[ 0 ] + " to " + localIds[ ^1 ];
		}

		queue.CurrentJobSettings.Description = name;

		// The session ticket is cloned so collation and copies do not alter it; without a Windows
		// session the queue's user ticket is used.
		var printTicket = ( session as IWindowsPrintSession )?.Ticket.Clone() ?? queue.UserPrintTicket;
		printTicket.Collation = settings.IsCollated ? Collation.Collated : Collation.Uncollated;
		printTicket.CopyCount = settings.CopyCount;

		// Missing resolutions count as 96. A 600 DPI ticket gives a scale of 6.25, while 96 DPI
		// gives 1, which the floor below raises to 2.
		double pixelsPerInch = Math.Max( printTicket.PageResolution.X ?? 96, printTicket.PageResolution.Y ?? 96 );
		double dpiScale = pixelsPerInch / 96.0; // 96 DPI is the default resolution for WPF/XPS
		dpiScale = Math.Max( 2.0, dpiScale ); // Ensure a minimum DPI scale of 2.0 for high-quality rendering

		var writer = CreateWriter( queue, printTicket );

		// All pages go into one batch; EndBatchWrite commits it and any exception cancels it
		// instead.
		var collator = writer.CreateVisualsCollator();
		collator.BeginBatchWrite();

		int pageNumber = 1;
		// Pages share the progress range with one extra share left for sending to the printer.
		float progressEach = 1f / ( pages.Count + 1 );
		try
		{
			foreach( var page in pages )
			{
				status.Message = $"Preparing page {pageNumber:N0} of {pages.Count:N0}...";
				status.PercentComplete = ( pageNumber - 1f ) / pages.Count;

				status.ThrowIfCancellationRequested();

				var visual = new DrawingVisual();
				// The same page model is reused for every page of the job.
				await DrawPage( page, pageModel, visual, dpiScale, status.ToRange( progressEach ) );
				collator.Write( visual );

				pageNumber++;
				// Collection runs when the counter reaches 9, 19, 29 and so on, after pages 8, 18,
				// 28.
				if( pageNumber % 10 == 9 )
					GC.Collect();
			}
		}
		catch
		{
			collator.Cancel();
			throw;
		}

		GC.Collect();

		status.Message = "Sending to printer...";
		await Task.Delay( 250 );

		// Close the collator to commit the job to the printer
		collator.EndBatchWrite();

		status.PercentComplete = 1f;
	}

	/// <summary>
	/// The writer's event delegate keeps the handler, and with it the ticket, alive as long as the
	/// writer.
	/// </summary>
	private static XpsDocumentWriter CreateWriter( PrintQueue queue, PrintTicket ticket )
	{
		var writer = PrintQueue.CreateXpsDocumentWriter( queue );
		var handler = new WriterTicketEventHandler( ticket );

		writer.WritingPrintTicketRequired += handler.SetPrintTicket;
		return writer;
	}

	private static bool IsContentPrintable( IMediaRecord? r )
	{
		// False for null and for the listed audiovisual, clip and deposition record kinds.
		return r is not Audiovisual && r is not AudiovisualSegment
			&& r is not Clip && r is not Deposition && r is not DepositionSegment && r is not Designation
			&& r is not null;
	}

	#endregion
	#region Properties

	/// <summary>
	/// The session last created by BeginSession; it is disposed when a newer one replaces it.
	/// </summary>
	protected IWindowsPrintSession? PendingSession { get; set; }

	protected Func<IPrintPageViewModel> PageModelFactory { get; }

	protected Func<IMediaContentRasterizer> RasterizerFactory { get; }

	protected Func<IWindowsPrinter, PrintSettings, string?, IWindowsPrintSession> SessionFactory { get; }

	protected Typeface BarcodeTypeface { get; }

	#endregion
	#region IPrintService

	/// <summary>
	/// The print context is created on first access rather than in the constructor.
	/// </summary>
	public IPrintContext PrintContext => _printContext.Value;

	#endregion

	private readonly Lazy<IPrintContext> _printContext;
}
