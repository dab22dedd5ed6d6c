/*
 * Writes case activity records to a CSV file with one header row and then one row per record. The
 * user's machine and name for each row are looked up by id among users read from the repository.
 * The instance Export reads those users and passes them to the static Export, which can also be
 * called directly with a user list already loaded. BrowseForOutputPath proposes a timestamped file
 * name and throws OperationCanceledException if the save dialog is not confirmed.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public class CaseActivityCsvExport(IReadOnlyArray<CaseActivity> records, string outputPath, IExportContext exportContext)
	: TextExport<CaseActivity>(records, outputPath, exportContext)
{
	public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
	{
		return new CaseActivityCsvExport(Records, newOutputPath, ExportContext);
	}

	public override async Task Export(IExecutionStatus status)
	{
		IReadOnlyArray<User> users = await ExportContext.Repository.Read(async r => await r.Select<User>());
		Export(Records, users, Path, FileManager, status);
	}

	public static void Export(IReadOnlyList<CaseActivity> activity, IReadOnlyList<User> users, string outputPath, IFileManager fileManager, IExecutionStatus status)
	{
		fileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath));
		// ToDictionary throws if two users share an AutoId.
		var usersById = users.ToDictionary(u => u.AutoId);

		string[] headers = ["Time", "Machine", "User", "Activity", "Details"];
		// The time uses a 12-hour clock with an AM/PM marker, so 14:05 writes 02:05:00 PM.
		Func<CaseActivity, string>[] getters = [
			a => a.ActivityOn.ToString("yyyy-MM-dd hh:mm:ss tt"),
			a => usersById.TryGetValue(a.ActivityBy, out User? u) ? u.Machine ?? string.Empty : string.Empty,
			a => usersById.TryGetValue(a.ActivityBy, out User? u) ? u.Name ?? string.Empty : string.Empty,
			a => a.ActivityCode.GetLabel(),
			a => a.Details?.GetSummary() ?? string.Empty
		];

		fileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath));

		using StreamWriter writer = new StreamWriter(outputPath, false);

		writer.WriteLine(string.Join(',', headers));
		// Each row adds an equal share, so 4 records add 0.25 each. With no records the share is
		// infinite, but it is never added.
		float percentTracker = 1f / activity.Count;

		foreach (var a in activity)
		{
			string[] strings = getters.Select(f => f(a)).ToArray();

			for (int x = 0; x < strings.Length; x++)
			{
				string val = strings[x];
				// A value is quoted only if it holds a comma or a quote. For example, a "b"
				// becomes "a ""b""".
				if (val.Contains(',') || val.Contains('"'))
				{
					// CSV escaping: surround with " and double internal "
					strings[x] = "\"" + val.Replace("\"", "\"\"") + "\"";
				}
			}

			writer.WriteLine(string.Join(',', strings));
			status.PercentComplete += percentTracker;
		}

		// Setting the value to exactly 1 covers float rounding in the summed shares.
		status.PercentComplete = 1;
	}

	public static async Task<string> BrowseForOutputPath(string folderPath, INavigationService navService)
	{
		var filename = $"OblaRo-CaseActivity-{DateTime.Now:yyyy-MM-dd-HHmm}.csv";
		var proposedPath = System.IO.Path.Combine(folderPath, filename);
		var result = await navService.ShowSaveFileDialog(FileFilter.CsvFiles, proposedPath, "Export Case Log to File");
		if (!result.Result)
		{
			throw new OperationCanceledException();
		}
		return result.Paths[0];
	}
}
