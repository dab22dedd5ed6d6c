/*
 * Shared context for exports. It creates export jobs for a format and a set of records, with an
 * optional output filename, and runs them under an execution status. It supplies the settings,
 * file manager, navigation, repository, media services, image and MDB writers, case paths and
 * highlighters the jobs use, along with the output folder. It also confirms output file paths and
 * builds output filenames for one record or for a span between two records.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
	public interface IExportContext
	{
		Task<IReadOnlyArray<IExport>> CreateExports(ExportFormat format, IReadOnlyArray<IRecord> records, string? outputFilename = null);
		Task Export(IReadOnlyArray<IExport> exports, IExecutionStatus status);

		IAppSettings AppSettings { get; }
		ExportSettings Settings { get; }
		IFileManager FileManager { get; }
		INavigationService NavigationService { get; }
		Data.IRepository Repository { get; }
		IMediaContext MediaContext { get; }
		IMediaProvider MediaProvider { get; }
		string OutputFolderPath { get; }

		Task<string?> ConfirmOutputFilePath(string? filename, bool showApplyToAll);
		string GetOutputFilename(IMediaRecord? record, string extension, string? prefix = null);
		/// <summary>
		/// This overload names the output for the span from beginRecord to endRecord; in both
		/// overloads prefix is null by default.
		/// </summary>
		string GetOutputFilename(IMediaRecord beginRecord, IMediaRecord endRecord, string extension, string? prefix = null);

		IImageWriter ImageWriter { get; }
		Data.IMdbWriter? MdbWriter { get; }
		ICasePaths? CasePaths { get; }
		IReadOnlyArray<Highlighter>? Highlighters { get; }

		/// <summary>
		/// The composer and the pipeline the video exports compose and encode their scenes with.
		/// </summary>
		Presentation.Composition.IPresentationComposer Composer { get; }
		IVideoExportPipeline VideoExportPipeline { get; }
	}
}
