using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.IO.Import.Transcripts;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.IO.Import;

/// <summary>
/// Base for user-file transcript imports (`.docx` + `.txt`). Each subclass supplies a
/// <see cref="LoadSource"/> implementation appropriate for its format; the parsing pipeline,
/// metadata lookup, deposition DTO construction, and notebook insertion are shared. The structured-DTO
/// import path used by the .videopro and .oblaro providers is unaffected.
/// </summary>
public abstract class TranscriptImportBase : FileBase, IFileImport
{
	// MARK: - Properties

	public IImportContext ImportContext { get; }

	public string DisplayName { get; }

	/// <summary>
	/// Notebook the import should add the deposition into on success. <see langword="null"/> to leave ungrouped.
	/// </summary>
	protected Notebook? AddToNotebook { get; }

	/// <summary>
	/// Diagnostics from the most recent <see cref="Import(IExecutionStatus)"/> attempt. <see langword="null"/>
	/// until the first import has been parsed.
	/// </summary>
	public TranscriptEngineResult? EngineResult { get; private set; }

	// MARK: - Constructors

	protected TranscriptImportBase(string path, Notebook? addToNotebook, IImportContext importContext) : base(path, importContext.FileManager)
	{
		ImportContext = importContext;
		AddToNotebook = addToNotebook;
		// Falls back to an empty name when Filename is null.
		DisplayName = Filename ?? string.Empty;
	}

	// MARK: - Source

	protected abstract TranscriptSourceDocument LoadSource(IExecutionStatus status);

	// MARK: - Import

	public async Task Import(IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();

		// 1. Substrate. Subclass handles the format-specific load.
		TranscriptSourceDocument source = LoadSource(status);

		// 2. Parse.
		var engine = new TranscriptImportEngine();
		// The engine result is stored before the checks below, so its diagnostics are still
		// available when the parse is rejected.
		TranscriptEngineResult engineResult = EngineResult = engine.Parse(source, status);
		TranscriptParseResult? parse = engineResult.Best;
		// A file with no best parse, or one with no lines, cannot be used as a transcript.
		if (parse is null || parse.Lines.Count == 0)
			throw new FileImportFormatException(this);

		// 3. Detect the inputs the toolkit needs — date, deponent names, non-depo flag — and then
		// call exactly one toolkit method that both persists the user's answer AND carries the
		// reflow geometry.
		//
		// Pre-numbered transcripts skip the reflow geometry question entirely; the page/line numbers
		// in the file are already correct and the user shouldn't be asked anything about line counts.
		// Parsers that auto-generate their own numbering (plain text, .docx fallback) set
		// StructureIsFabricated and get a dedicated reflow-mode prompt that pre-fills the stenographic
		// letter-paper defaults.
		TranscriptTitleInfo title = TranscriptTitleScanner.Scan(source, Path);
		TranscriptInfo info;
		if (parse.StructureIsFabricated && parse.ReflowInputs is not null)
		{
			info = await GetReflowInfo(title);
			// The line length is never below 20 characters. For example, an answer of 12 reflows
			// at 20.
			parse.Lines = TranscriptReflower.Reflow(parse.ReflowInputs, info.LinesPerPage, Math.Max(20, info.MaxLineLength));
			parse.LinesPerPage = info.LinesPerPage;
			// Reflow replaces every line, so the result is validated again.
			TranscriptParseRepair.Validate(parse);
		}
		else
		{
			// The non-depo flag is sent as null rather than false when it was not detected. The
			// parsed lines-per-page value goes with it.
			TranscriptInfo? nullable = await ImportContext.TranscriptToolkit.GetTranscriptInfo(title.DeponentFirstName, title.DeponentLastName, title.Date, null, title.IsNonDepoTranscript ? true : null, Path, parse.LinesPerPage, ShowUserPrompt.Always);
			// A null answer means the user cancelled, so the method returns without importing and
			// without an error.
			if (!nullable.HasValue) return;
			info = nullable.Value;
		}

		// 4. Convert to the existing DepositionDto shape so we can reuse the import pipeline as-is.
		IReadOnlyArray<DepositionDto> dtos = BuildDepositionDtos(parse, info);

		// 5. Run DepositionMediaImport — it validates, awaits toolkit attention if necessary, persists,
		//    and exposes ImportedMediaInfo for the notebook step.
		var mediaImport = new DepositionMediaImport(dtos, this);
		await mediaImport.Import(status);

		// 6. Notebook wiring — match what the existing import paths do.
		IReadOnlyArray<Deposition> depos = mediaImport.ImportedMedia.ToReadOnlyWhereOfType<Deposition>();
		// Depositions are added to a notebook only when one was given and at least one deposition
		// was imported.
		if (AddToNotebook is not null && depos.Count > 0)
			await ImportContext.Repository.Write((w) => w.InsertNotebooks(depos, AddToNotebook));
	}

	private async Task<TranscriptInfo> GetReflowInfo(TranscriptTitleInfo title)
	{
		// Lines per page is passed as null so the user supplies it. Cancelling here throws instead
		// of returning quietly.
		TranscriptInfo? nullable = await ImportContext.TranscriptToolkit.GetTranscriptInfo(title.DeponentFirstName, title.DeponentLastName, title.Date, null, title.IsNonDepoTranscript ? true : null, Path, null, ShowUserPrompt.Always) ?? throw new OperationCanceledException();
		return nullable.Value;
	}

	// MARK: - DTO Construction

	/// <summary>
	/// Project the parser's output into the legacy <see cref="DepositionDto"/> shape so
	/// <see cref="DepositionMediaImport"/> can persist it. The existing pipeline assumes one segment
	/// spanning every line; multi-segment import isn't supported here.
	/// </summary>
	private IReadOnlyArray<DepositionDto> BuildDepositionDtos(TranscriptParseResult parse, TranscriptInfo info)
	{
		var lines = new List<TranscriptLineDto>(parse.Lines.Count);
		foreach (TranscriptParsedLine parsed in parse.Lines)
		{
			// A line counts as synced only when it has both a video time and non-blank text. Lines
			// without a time start at 0.
			bool hasSync = parsed.VideoTime is not null && !string.IsNullOrWhiteSpace(parsed.Text);
			lines.Add(new TranscriptLineDto
			{
				Page = parsed.Page,
				Line = parsed.Line,
				Prefix = parsed.Prefix,
				Text = parsed.Text,
				VideoId = 1,
				VideoStart = parsed.VideoTime?.TotalSeconds ?? 0,
				IsSynched = hasSync.ToYesNull()
			});
		}

		// Reflow may have replaced the lines, so this is checked again before lines[0] is read.
		if (lines.Count == 0)
			throw new FileImportFormatException(this);

		string? timeString = null;
		string dateString = info.Date.ToTranscriptDateString();
		// A time string is set only when the date carries a time of day.
		if (info.Date.HasTime())
			timeString = info.Date.ToTranscriptTimeString();

		PageLine firstLine = new(lines[0].Page, lines[0].Line);
		PageLine lastLine = new(lines[^1].Page, lines[^1].Line);

		// A non-depo transcript has no first name and stores the transcript name in the last-name
		// field.
		var dto = new DepositionDto(info.IsNonDepoTranscript)
		{
			Date = dateString,
			Time = timeString,
			DepoFirstName = info.IsNonDepoTranscript ? null : info.DeponentFirstName,
			DepoLastName = info.IsNonDepoTranscript ? info.TranscriptName : info.DeponentLastName,
			LinesPerPage = parse.LinesPerPage,
			Segments = new DepositionSegmentDto[]
			{
				new()
				{
					// A single segment runs from the first line to the last one.
					Id = 1,
					FirstPgLn = firstLine.PgLn,
					LastPgLn = lastLine.PgLn,
					TranscriptLines = lines.ToArray()
				}
			}
		};

		return ReadOnlyArray.AsReadOnlyArrayOf(dto);
	}
}
