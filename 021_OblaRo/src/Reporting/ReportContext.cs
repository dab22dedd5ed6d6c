/*
 * Service created per dependency that turns case records into report files. CreateReports gets
 * report objects from the factory and picks the Word, Excel or PDF engine by file type. It then
 * writes either one combined file or one file per report, disposing the reports afterwards.
 * ConfirmOutputFilePath remembers apply-to-all choices for later calls on the same instance. The
 * engines, file manager and toolkit resolve lazily.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.Transcripts;
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Reporting
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IReportContext))]
	public class ReportContext : CaseScopedContext, IReportContext
	{
        // Public constructors

        public ReportContext(
	        ReportTypeSettings settings,
	        ICaseContext caseContext,
	        Lazy<IPdfReportingEngine> pdfEngine,
	        Lazy<IMsExcelReportingEngine> excelEngine,
	        Lazy<IMsWordReportingEngine> wordEngine,
	        Lazy<IFileManager> fileManager,
	        Lazy<ITranscriptToolkit> transcriptToolkit,
	        IOblaRoContext oblaRoContext) : base(caseContext, oblaRoContext)
        {
	        Settings = settings;
	        _pdfEngine = pdfEngine;
	        _excelEngine = excelEngine;
	        _wordEngine = wordEngine;
	        // The factory is built from this context while the constructor is still running;
	        // Settings is set at this point, but the toolkit and file manager fields are not yet.
	        ReportFactory = Reporting.ReportFactory.CreateFactory(this);
	        _transcriptToolkit = transcriptToolkit;
            _fileManager = fileManager;
            OutputFolderPath = CaseContext.CasePaths.ReportsFolder;
        }

        // Public methods

        public bool HasValidRecords(IReadOnlyArray<IRecord> records) => ReportFactory.HasValidRecords(records);

        public async Task<IReadOnlyArray<string>> CreateReports(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status)
        {
	        var reports = await ReportFactory.Create(records);
	        // With no reports, progress is marked complete and an empty list returned before the
	        // folder is checked.
	        if (reports.Count == 0)
	        {
		        status.PercentComplete = 1.0f;
		        return ReadOnlyArray<string>.Empty;
	        }
	        
	        var folderPath = OutputFolderPath;
            // A blank output folder throws a plain Exception.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new Exception("Missing output folder path.");
            }

            // The folder is added to the status results before any file is written.
            status.Results.Add(new WorkPathResult(folderPath));

            try
            {
	            var engine = GetEngine();

	            // Single-file mode applies only to CombinedReportSettings with IsSingleFileOutput.
	            // All reports go into one Generate call, named after the first report plus the
	            // engine's extension.
	            if (Settings is CombinedReportSettings comSettings &&
		            comSettings.IsSingleFileOutput)
	            {
		            var filename = reports.First().FilenameWithoutExtension + engine.OutputFileExtension;
		            var path = await ConfirmOutputFilePath(folderPath, filename, false);
		            await engine.Generate(reports, path, status);
		            // Returns the confirmed path rather than Generate's result and sets no success
		            // message.
		            return ReadOnlyArray.AsReadOnlyArrayOf(path);
	            }
	            else
	            {
		            var paths = new List<string>();
		            foreach (var report in reports)
		            {
			            var filename = report.FilenameWithoutExtension + engine.OutputFileExtension;
			            // Because showApplyToAll is false, these calls never store a conflict
			            // choice or a confirmed path.
			            var filePath = await ConfirmOutputFilePath(folderPath, filename, false);
			            // Collects the path that Generate returns, not filePath.
			            var path = await engine.Generate(report.AsReadOnlyArrayOf(), filePath, status);
			            paths.Add(path);
		            }

		            status.Message = "Reports created successfully.";
		            return paths.AsReadOnlyArray();
	            }
            }
            finally
            {
	            // Reports are disposed whether generation succeeds or throws.
	            reports.DisposeEach();
            }
        }

		public async Task<string> ConfirmOutputFilePath(string folderPath, string filename, bool showApplyToAll)
		{
			// Earlier apply-to-all paths and the stored conflict choice go to the file manager
			// along with the overwrite-confirmation setting.
			var disallowedPaths = _confirmedOutputFilePaths.ReadOnly;
			var conflictHandling = _outputFilePathConflictHandling;
			var result = await FileManager.ConfirmOutputFilePath(folderPath, filename, showApplyToAll, Settings.ConfirmBeforeOverwrite, conflictHandling, disallowedPaths);
			var path = result.Path;

			if (showApplyToAll)
			{
				// The choice is stored only when apply-to-all was offered and the answer is not
				// Ask; the path is added at most once.
				if (result.ConflictHandling != PathConflictHandling.Ask)
				{
					_outputFilePathConflictHandling = result.ConflictHandling;
					if (!disallowedPaths.Contains(path))
					{
						_confirmedOutputFilePaths.Add(path);
					}
				}
			}

			return path;
		}

        // Private data members

        private readonly Lazy<IFileManager> _fileManager;
        private readonly Lazy<ITranscriptToolkit> _transcriptToolkit;
        private readonly Lazy<IPdfReportingEngine> _pdfEngine;
        private readonly Lazy<IMsExcelReportingEngine> _excelEngine;
        private readonly Lazy<IMsWordReportingEngine> _wordEngine;
        private PathConflictHandling _outputFilePathConflictHandling;
        private readonly IndexedList<string> _confirmedOutputFilePaths = new IndexedList<string>();

        // Private properties

        private IReportFactory ReportFactory { get; }

        // Private methods

        private IReportingEngine GetEngine()
        {
	        // Docx selects Word and Xlsx selects Excel; any other file type uses the PDF engine.
	        // Reading the property resolves its lazy instance.
	        return Settings.FileType switch
	        {
		        FileType.Docx => WordReportingEngine,
		        FileType.Xlsx => ExcelReportingEngine,
		        _ => PdfReportingEngine
	        };
        }

        #region IReportContext Members

        public ReportTypeSettings Settings { get; }

        public string OutputFolderPath { get; }

        public IPdfReportingEngine PdfReportingEngine => _pdfEngine.Value;

        public IMsExcelReportingEngine ExcelReportingEngine => _excelEngine.Value;

        public IMsWordReportingEngine WordReportingEngine => _wordEngine.Value;

		public ITranscriptToolkit TranscriptToolkit => _transcriptToolkit.Value;

		public IFileManager FileManager => _fileManager.Value;

        public IRepository Repository => CaseContext.Repository;

        public ICasePaths CasePaths => CaseContext.CasePaths;

        public IPaths Paths => OblaRoContext.Paths;

        #endregion
    }
}
