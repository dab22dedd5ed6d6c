/*
 * Backs a report-creation dialog. It keeps a working copy of the caller's settings, the chosen
 * file type, the filename format and the output folder, and it resolves the selected case records
 * into script and deposition media. Showing the view clones InitialSettings into DialogSettings
 * and selects matching options. Setting Records starts an asynchronous search through a read
 * repository that also descends into notebooks. Confirming checks the folder, writes the chosen
 * format and type into DialogSettings, and saves the folder as the case's reports folder.
 */
using System.Text;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Reporting;

public abstract class ReportViewModelBase<TSettings> : DialogViewModelBase
	where TSettings : ReportTypeSettings
{
	private TSettings? _initialSettings;
	private TSettings? _dialogSettings;
	private string _outputFolderPath = string.Empty;
	private Option<FilenameFormat>? _selectedFilenameFormat;
	private IReadOnlyArray<ICaseRecord> _records;
	private IReadOnlyArray<IScriptRecord> _scripts;
	private IReadOnlyArray<Deposition> _depositions;
	private string _scriptIds;
	private string _depositionIds;
	private bool _hasScripts;
	private bool _hasDepositions;
	private Option<FileType>? _selectedFileType;

	public ReportViewModelBase(ICaseContext caseContext, IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		CaseContext = caseContext;
		DisplayName = "Create Report";

		FileTypes.SetItems(new[]
		{
			Option.Create("PDF", FileType.Pdf, false)
		}.AsReadOnlyArray());
		// PDF is the only option, so it is the default until OnViewAppearing picks from the
		// settings.
		SelectedFileType = FileTypes[0];

		FilenameFormats.SetItems(new[]
		{
			Option.Create("Media ID", FilenameFormat.Id, false),
			Option.Create("Media ID and Name", FilenameFormat.IdName, false),
			Option.Create("Name", FilenameFormat.Name, false)
		}.AsReadOnlyArray());
	}

	public ObservableList<Option<FileType>> FileTypes { get; } = [];

	public ObservableList<Option<FilenameFormat>> FilenameFormats { get; } = [];

	protected ICaseContext CaseContext { get; }

	public Option<FileType>? SelectedFileType
	{
		get => _selectedFileType;
		set => Notifier.SetProperty(ref _selectedFileType, value);
	}

	public Option<FilenameFormat>? SelectedFilenameFormat
	{
		get => _selectedFilenameFormat;
		set => Notifier.SetProperty(ref _selectedFilenameFormat, value);
	}

	public IReadOnlyArray<IScriptRecord> Scripts
	{
		get => _scripts;
		set => Notifier.SetProperty(ref _scripts, value);
	}

	public IReadOnlyArray<Deposition> Depositions
	{
		get => _depositions;
		set => Notifier.SetProperty(ref _depositions, value);
	}

	public string ScriptIds
	{
		get => _scriptIds;
		set => Notifier.SetProperty(ref _scriptIds, value);
	}

	public string DepositionIds
	{
		get => _depositionIds;
		set => Notifier.SetProperty(ref _depositionIds, value);
	}

	public TSettings? InitialSettings
	{
		get => _initialSettings;
		set => Notifier.SetProperty(ref _initialSettings, value);
	}

	public TSettings? DialogSettings
	{
		get => _dialogSettings;
		set => Notifier.SetProperty(ref _dialogSettings, value);
	}

	public virtual TSettings? OutputSettings => DialogSettings;

	public string OutputFolderPath
	{
		get => _outputFolderPath;
		set => Notifier.SetProperty(ref _outputFolderPath, value);
	}

	public IReadOnlyArray<ICaseRecord> Records
	{
		get => _records;
		set
		{
			// An unchanged value returns here, so the repository search runs only on a real
			// change. The search is not awaited, and HandleFaulted receives any failure instead of
			// the setter's caller.
			if (!Notifier.SetProperty(ref _records, value, out _))
			{
				return;
			}

			OnRecordsChanged().HandleFaulted(LogAspect.UserInterface);
			OnPropertyChanged(nameof(Records));
		}
	}

	public bool HasScripts
	{
		get => _hasScripts;
		set => Notifier.SetProperty(ref _hasScripts, value);
	}

	public bool HasDepositions
	{
		get => _hasDepositions;
		set => Notifier.SetProperty(ref _hasDepositions, value);
	}

	public virtual async Task BrowseForFolder()
	{
		// A blank path falls back to the case's reports folder as the dialog's starting location.
		var path = string.IsNullOrWhiteSpace(OutputFolderPath)
			? CaseContext.CasePaths.ReportsFolder
			: OutputFolderPath;
		var result = await NavigationService.ShowOpenFolderDialog(path, "Choose Output Folder");

		if (result.Result)
		{
			// If the dialog reports success but returns no path, the previous path is kept.
			path = result.Paths.FirstOrDefault() ?? path;
			OutputFolderPath = path;
		}
	}

	protected override async Task<bool> ValidateYesResult()
	{
		var pathResolver = ViewModelContext.FileManager;

		// A folder that neither exists validly nor can be created gets a warning and a false
		// result.
		if (!pathResolver.IsFolderValidOrCreateable(OutputFolderPath))
		{
			await NavigationService.ShowWarningDialog(
				"Please use a different output path." + Str.Nl2 + "The reports can't be saved to the location specified.",
				title:   "Error");
			return false;
		}

		return true;
	}

	protected override Task OnYesResult()
	{
		var ds = DialogSettings;

		if (ds != null)
		{
			// Without a selection, the file type falls back to the first listed option and the
			// format to IdName.
			var selectedFileType    = SelectedFileType?.Value ?? FileTypes.FirstOrDefault()?.Value;
			var selectedFilenameFmt = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;

			ds.FilenameFormat = selectedFilenameFmt;

			if (selectedFileType.HasValue)
			{
				ds.FileType = selectedFileType.Value;
			}
		}

		// The folder is stored even when DialogSettings is null.
		var path = OutputFolderPath;
		CaseContext.CaseProperties.Settings.FolderPaths.SetFolderPath(CaseFolder.Reports, path, CaseContext,
			ViewModelContext.FileManager);

		return Task.CompletedTask;
	}

	protected override void OnViewAppearing()
	{
		// Dialog edits go to a clone, leaving InitialSettings untouched. DialogSettings is null
		// when InitialSettings is null or the clone is not a TSettings. The folder is reset to the
		// reports folder each time the view appears.
		var ds = InitialSettings?.Clone(true) as TSettings;
		DialogSettings   = ds;
		OutputFolderPath = CaseContext.CasePaths.ReportsFolder;
		base.OnViewAppearing();

		// Tries the settings' format, or Name when there are no settings, then IdName, then the
		// first option.
		var selectedFilenameFormat =
			FilenameFormats.FirstOrDefault(f => f.Value == (ds?.FilenameFormat ?? FilenameFormat.Name))
			?? FilenameFormats.FirstOrDefault(f => f.Value == FilenameFormat.IdName)
			?? FilenameFormats.FirstOrDefault();

		SelectedFilenameFormat = selectedFilenameFormat;

		var selectedFileType =
			FileTypes.FirstOrDefault(f => f.Value == (ds?.FileType ?? FileType.Pdf))
			?? FileTypes.FirstOrDefault(f => f.Value == FileType.Pdf)
			?? FileTypes.FirstOrDefault();

		SelectedFileType = selectedFileType;
	}

	protected virtual async Task OnRecordsChanged()
	{
		// Both searches share one read context, which is disposed after the second search.
		using (var repo = await CaseContext.Repository.OpenRead())
		{
			Scripts    = await FindMedia<IScriptRecord>(Records, repo);
			ScriptIds  = GetIds(Scripts);
			HasScripts = Scripts.Count > 0;

			Depositions    = await FindMedia<Deposition>(Records, repo);
			DepositionIds  = GetIds(Depositions);
			HasDepositions = Depositions.Count > 0;
		}
	}

	/// <summary>
	/// Joins ids with commas and stops once the text passes 100 characters. For example, with 30
	/// records and the limit crossed at index 9, " and 20 more." is added (30 - 1 - 9). If the
	/// limit is crossed at the last id, no suffix is added.
	/// </summary>
	protected string GetIds(IReadOnlyArray<IL1Media> records)
	{
		var sb = new StringBuilder();

		for (var i = 0; i < records.Count; i++)
		{
			if (i > 0)
			{
				sb.Append(", ");
			}

			sb.Append(records[i].Id);

			if (sb.Length <= 100)
			{
				continue;
			}

			var more = records.Count - 1 - i;

			if (more > 0)
			{
				sb.Append($" and {more:N0} more.");
			}

			break;
		}

		return sb.ToString();
	}

	/// <summary>
	/// The single-type form passes the same type twice and narrows the result to TL1Media.
	/// </summary>
	protected async Task<IReadOnlyArray<TL1Media>>
		FindMedia<TL1Media>(IReadOnlyArray<ICaseRecord>? records, IRepositoryReadContext repo)
		where TL1Media : IL1Media
		=> (await FindMedia<TL1Media, TL1Media>(records, repo)).ToReadOnly<TL1Media>();

	protected async Task<IReadOnlyArray<IL1Media>>
		FindMedia<TL1Media1, TL1Media2>(IReadOnlyArray<ICaseRecord>? records, IRepositoryReadContext repo)
		where TL1Media1 : IL1Media
		where TL1Media2 : IL1Media
	{
		if (records == null || records.Count == 0)
		{
			return ReadOnlyArray<IL1Media>.Empty;
		}

		var media = new List<IL1Media>();

		foreach (var record in records)
		{
			// The first matching case wins, so a record of both types is added once. A record of
			// neither type that is not a Notebook is skipped.
			switch (record)
			{
				case TL1Media1 m1:
					media.Add(m1);
					continue;
				case TL1Media2 m2:
					media.Add(m2);
					continue;
				case Notebook n:
				{
					// An attachment takes precedence over children. Children are read only when
					// there is no attachment and none is required, so a notebook that requires an
					// attachment but lacks one adds nothing.
					if (n.Attachment != null)
					{
						media.AddRange(await FindMedia<TL1Media1, TL1Media2>(n.Attachment.AsReadOnlyArrayOf<IMediaRecord>(), repo));
					}
					else if (!n.IsAttachmentRequired)
					{
						var children = await n.GetChildren(repo);
						media.AddRange(await FindMedia<TL1Media1, TL1Media2>(children, repo));
					}

					continue;
				}
			}
		}

		return media.AsReadOnlyArray();
	}
}
