/*
 * Writes a set of reports into a single PDF with QuestPDF: Generate wraps them in a
 * ReportDocument, lets the context's file manager pick a free path from the requested one, renders
 * synchronously and returns that path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using OblaRo.Reporting;

using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace OblaRo.Services
{
	/// <summary>
	/// Provides an implementation of <see cref="IPdfReportingEngine"/> using the SkiaSharp 
	/// implementation.
	/// </summary>
	/// <remarks>
	/// .NetCore only.
	/// </remarks>
	[ServiceRegistration(CreationPolicy.Single, typeof(IPdfReportingEngine))]
	public class QuestPdfReportingEngine
		: ServiceBase,
		  IPdfReportingEngine
	{
		public QuestPdfReportingEngine(Transcripts.ITranscriptToolkit transcriptToolkit, Lazy<IOblaRoContext> oblaRoContext)
			: base(oblaRoContext)
		{
			this.TranscriptToolkit = transcriptToolkit;

			// These QuestPDF settings are static, so they apply to every document the process
			// renders, not only this engine's.
			QuestPDF.Settings.DocumentLayoutExceptionThreshold = 100000;
			QuestPDF.Settings.EnableCaching = true;
			QuestPDF.Settings.EnableDebugging = false;
		}

		public Task<String> Generate(
			     Collections.IReadOnlyArray<Report> reports,
			     String outputPath,
			     Threading.IExecutionStatus status)
		{
			try
			{
				var report = new ReportDocument(reports);

				outputPath = this.OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath, null);

				report.GeneratePdf(outputPath);

				return Task.FromResult(outputPath);
			}
			catch(Exception ex)
			{
				// Failures come back as a faulted task rather than a thrown exception, so callers
				// see them when awaiting.
				return Task.FromException<String>(ex);
			}
		}

		public Transcripts.ITranscriptToolkit TranscriptToolkit { get; }

		public String OutputFileExtension => ".pdf";
	}
}
