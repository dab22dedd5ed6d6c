/*
 * Optimizes a PDF by running a qpdf executable on it and, when asked, replacing the result with a
 * rasterized copy of its pages. Optimize clears any existing output, then RunQpdf builds the
 * command line through GenerateStartInfo and ToArguments, polls the process until it exits and
 * maps its exit code to success or an exception. The running process is kept in a field so
 * cancellation handlers and disposal can kill it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Media {
	[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPdfOptimizer))]
	public class QpdfOptimizer : ServiceBase, IPdfOptimizer {
		public IMediaContext MediaContext { get; }

		public QpdfOptimizer(IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext) {
			MediaContext = mediaContext;
		}

		public Task Optimize(string inputPdfPath, string outputPdfPath, IExecutionStatus status) {
			var parameters = new PdfOptimizerParameters {
				InputFilePath = inputPdfPath,
				OutputFilePath = outputPdfPath
			};
			return Optimize(parameters, status);
		}

		public async Task Optimize(PdfOptimizerParameters parameters, IExecutionStatus status) {
			if(File.Exists(parameters.InputFilePath) == false) throw new FileNotFoundException("Input file not found", parameters.InputFilePath);
			var outputPath = parameters.OutputFilePath ?? throw new ArgumentException("No output path specified");

			if(File.Exists(outputPath)) {
				await MediaContext.UnloadMedia(outputPath);
				File.Delete(outputPath);
			}
			outputPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);
			// The path may differ from the requested one, so it is written back into the
			// parameters, which ToArguments reads later.
			parameters.OutputFilePath = outputPath;

			await RunQpdf(parameters, status);

			if(parameters.RasterizeContents) {
				status.PercentComplete = 0.5f;
				status.Message = $"Rasterizing '{Path.GetFileName(outputPath)}'";
				await RasterizePdf(outputPath, status.ToRange(0.5f));
			}

			if(File.Exists(outputPath) == false) throw new Exception("Failed to save optimized PDF");
		}

		private Process _qpdfProcess;

		protected override async ValueTask DisposeAsyncCore() {
			await base.DisposeAsyncCore();
			await _qpdfProcess.KillWithRetries();
			_qpdfProcess = null;
		}

		private void KillQpdfProcess() => _qpdfProcess.KillWithRetries().HandleFaulted();

		private ProcessStartInfo GenerateStartInfo(PdfOptimizerParameters parameters) {
			var args = string.Join(" ", parameters.ToArguments()); ;

			// Resolve absolute path to qpdf executable
			var relativePath = OperatingSystem.IsWindows() ? "qpdf.exe" : "qpdf";
			// The executable is looked up under the install folder in a subfolder named after the
			// runtime architecture; on macOS the Homebrew copy is used only when that one is
			// missing.
			var qpdfExecutablePath = Path.Combine("qpdf-" + Globals.Platform.Runtime.GetArchitectureName(), relativePath);
			var fullPath = Path.Combine(OblaRoContext.Paths.InstallFolder, qpdfExecutablePath);

			// macOS: Fall back to Homebrew install
			if(!File.Exists(fullPath) && OperatingSystem.IsMacOS() && File.Exists(@"/opt/homebrew/bin/qpdf")) fullPath = @"/opt/homebrew/bin/qpdf";
			if (!File.Exists(fullPath)) throw new InvalidOperationException("Can't locate qpdf.");

			return new ProcessStartInfo {
				Arguments = args,
				FileName = fullPath,
				CreateNoWindow = true,
				RedirectStandardInput = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				WindowStyle = ProcessWindowStyle.Hidden,
				WorkingDirectory = Path.GetTempPath()
			};
		}

		private async Task RunQpdf(PdfOptimizerParameters parameters, IExecutionStatus status) {
			var receivedMessagesLog = new List<string>();
			var startInfo = GenerateStartInfo(parameters);
			var token = status.CancellationToken;

			Log.Info($"Begin qpdf process. Arguments: '{startInfo.Arguments}' ({this})");
			try {
				using var process = Process.Start(startInfo);
				_qpdfProcess = process;
				if(process == null) throw new InvalidOperationException("Qpdf process is not running.");

				// Lines from both streams are inserted at index 0, so the list is newest first and
				// receivedMessagesLog[0] is the last line qpdf printed, which the default error
				// message uses.
				process.OutputDataReceived += (_, received) => {
					if(token.IsCancellationRequested) KillQpdfProcess();
					if(received.Data == null) return;
					receivedMessagesLog.Insert(0, received.Data);
				};

				process.ErrorDataReceived += (_, received) => {
					if(token.IsCancellationRequested) KillQpdfProcess();
					if(received.Data == null) return;
					receivedMessagesLog.Insert(0, received.Data);
				};

				process.BeginErrorReadLine();
				process.BeginOutputReadLine();

				while(process.HasExited == false) {
					if(token.IsCancellationRequested) await process.KillWithRetries();
					await Task.Delay(1000); // qpdf doesn't notify us of anything, so keep polling and hold the door open until it's done
				}
				// WaitForExit without a timeout also waits for the asynchronous stream readers to
				// finish, so the message log is complete before the exit code is read.
				process.WaitForExit();

				// Exit codes 0, 1 and 3 count as success; for any other code a requested
				// cancellation surfaces as OperationCanceledException, which the first catch
				// rethrows unchanged.
				if(process.ExitCode is not (0 or 1)) {
					token.ThrowIfCancellationRequested();
					
					switch (process.ExitCode) {
						//https://qpdf.readthedocs.io/en/stable/cli.html#exit-codes
						//exit code 3 means the operation succeeded with warnings
						case 3:
							break;
						case -1073741571:
							throw new Exception("Optimization failed due to an unknown problem.");
						default:
							throw new Exception($"{process.ExitCode}: {receivedMessagesLog[0]}");
					}
				}
			}
			catch(OperationCanceledException) {
				throw;
			}
			catch(Exception e) when(e.Message.EndsWith("xref not found")) {
				throw new Exception("Failed to locate the cross-reference table within the PDF.", e);
			}
			catch(Exception e) {
				throw new Exception("Optimization failed due to an unknown problem.", e);
			}
			finally {
				Log.Info($"End qpdf process. ({this})");
			}
		}

		/// <summary>
		/// Renders every page to a PNG in a temporary folder in parallel, builds a new PDF from
		/// those images, then replaces the original file with it.
		/// </summary>
		private async Task RasterizePdf(string pdfPath, IExecutionStatus s) {
			var pdf = MediaContext.MediaProvider.GetImageablePdfDocument(pdfPath, true);
			var pageCount = pdf.GetPageCount();

			var imagePaths = new string[pageCount];

			using var temp = new TempFolder(MediaContext.FileManager);

			using (pdf.HoldReference()) {
				var pageProgress = s.ToRange(0.7f);
				// Page rendering gets a 0.7 sub-range and PDF creation 0.3; with 4 pages each
				// finished page adds 0.25 to the page progress.
				var pageEach = 1f / pageCount;

				float parallelPageProgress = 0;

				Parallel.For(0, pageCount, (int i) => {
					var imageName = $"{i}.png";
					var imagePath = Path.Combine(temp.Path, imageName);

					pdf.GetPage(i + 1)
						.Save(imagePath, 4096);

					imagePaths[i] = imagePath;
					pageProgress.PercentComplete = parallelPageProgress += pageEach;
				});
			}

			// For example report.pdf becomes report.rasterizing.pdf before the file manager picks
			// the first available path from it.
			var newFilePath = Path.ChangeExtension(pdfPath, ".rasterizing.pdf");
			newFilePath = MediaContext.FileManager.GetFirstAvailableFilePath(newFilePath);

			var rasterize = s.ToRange(0.3f);
			MediaContext.PdfToolkit.CreatePdf(imagePaths, newFilePath, default, rasterize);

			await Task.Delay(1000);
			// The original must be gone before File.Move, which does not overwrite an existing
			// file.
			await OblaRoContext.FileManager.DeleteWithRetries(pdfPath, 1000, 10000);

			File.Move(newFilePath, pdfPath);
		}
	}
}
