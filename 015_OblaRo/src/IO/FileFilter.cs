/*
 * Builds file-dialog filter strings in the "Description (*.ext)|*.ext" form: each FileFilter
 * renders one description and pattern pair, and FileFilterList joins several with '|'. Both expose
 * a default extension, which the list takes from its first filter reporting one unless a value is
 * set explicitly.
 */
namespace OblaRo.IO;

public class FileFilterList : List<FileFilter>, IFileFilter {
	public override string ToString() => string.Join("|", this);

	private string _defaultExtension;

	/// <summary>
	/// Falls back to "*.*" when the list is empty or no filter has a default extension.
	/// </summary>
	private string GetDefaultExtension() => this.FirstOrDefault(f => f.HasDefaultExtension)?.DefaultExtension ?? FileFilter.AllFilesExtension;

	public bool HasDefaultExtension => !string.IsNullOrWhiteSpace(DefaultExtension?.Trim('.'));

	public string DefaultExtension {
		// The field starts as null, so the fallback lookup runs until the setter is given a
		// value.
		get => _defaultExtension ?? GetDefaultExtension();
		set => _defaultExtension = value;
	}
}

public class FileFilter : IFileFilter {
	public static string AllFilesExtension { get; } = "*.*";
	public static IFileFilter AllFiles { get; } = new FileFilter();
	public static IFileFilter CsvFiles { get; } = new FileFilter("Comma-separated values (CSV) files", ".csv");
	public static IFileFilter TextFiles { get; } = new FileFilter("Text files", ".txt");

	private string _defaultExtension = AllFilesExtension;

	public FileFilter() { }

	public FileFilter(string name, params string[] extensions) {
		Name = name;
		Extensions.AddRange(extensions);
		DefaultExtension = Extensions.FirstOrDefault() ?? AllFilesExtension;
	}

	public override string ToString() {
		// Each extension is trimmed of '*', '.', '(' and ')' at its ends and lowercased, so ".CSV"
		// becomes "*.csv".
		var impliedExtensions = Extensions.Select(e => $"*.{e.Trim('*', '.', '(', ')').ToLower()}").ToList();
		// With no extensions the pattern is "*.*", so AllFiles renders as "All files (*.*)|*.*".
		if (!impliedExtensions.Any()) { impliedExtensions.Add(AllFilesExtension); }
		return $"{Name} ({string.Join(";", impliedExtensions)})|{string.Join(";", impliedExtensions)}";
	}

	public string Name { get; set; } = "All files";

	public string DefaultExtension {
		get => _defaultExtension;
		set {
			var deDottedValue = value;
			// Ensures a leading dot: "txt" is stored as ".txt".
			if (!deDottedValue.StartsWith(".")) { deDottedValue = $".{deDottedValue}"; }
			_defaultExtension = deDottedValue;
		}
	}

	public bool HasDefaultExtension => !string.IsNullOrWhiteSpace(DefaultExtension?.Trim('.'));
	public List<string> Extensions { get; } = [];
}
