/*
 * Manages a package's unpacked contents in a temporary folder, with fixed subfolders for
 * documents, audiovisuals, notebooks, treatments, scripts and settings. On load, the manifest is
 * read from _manifest.json if present, or else rebuilt by scanning treatments, notebooks and three
 * known settings files. Saving checks that every file entry exists, writes the manifest into the
 * folder, then zips the whole folder to the target path and returns it as a PackageFile.
 */
using System.IO.Compression;
using System.Text.Json;
using OblaRo.Collections;

namespace OblaRo.IO.Packaging;

using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>
/// Path is the root that every manifest RelativePath is resolved against.
/// </summary>
public class PackageExtract : TempFolder
{
	private readonly string DocumentsPackagePath = "_documents";
	private readonly string AudiovisualsPackagePath = "_audiovisuals";
	private readonly string NotebooksPackagePath = "_notebooks";
	private readonly string TreatmentsPackagePath = "_treatments";
	private readonly string ScriptsPackagePath = "_scripts";
	private readonly string SettingsPackagePath = "_settings";

	public PackageExtract(IFileManager fileManager) : base("_oblaro_package_", fileManager)
	{
	}

	public Manifest LoadManifest()
	{
		// Check if the manifest file exists
		var manifestPath = System.IO.Path.Combine(Path, "_manifest.json");
		if (File.Exists(manifestPath))
		{
			return LoadManifest(manifestPath);
		}
		else
		{
			// A rebuilt manifest gets fresh GUIDs on each call, so two loads of the same package
			// yield different EntryIds.
			return GenerateManifest();			
		}
	}

	private static Manifest LoadManifest(string manifestPath)
	{
		// Read the manifest file
		var json = File.ReadAllText(manifestPath);

		// Deserialize the manifest with type discriminator support
		var options = new JsonSerializerOptions
		{
			TypeInfoResolver = new ManifestEntryResolver()
		};
		// The null-forgiving operator assumes the file holds a manifest object.
		return JsonSerializer.Deserialize<Manifest>(json, options)!;
	}
	/// <summary>
	/// Only treatments, notebooks and settings are indexed here, so documents, audiovisuals and
	/// scripts get no entries. Files are sorted by path, so entries follow path order rather than
	/// directory enumeration order.
	/// </summary>
	private Manifest GenerateManifest()
	{
		// Create a new manifest
		var manifest = new Manifest();

		// Add treatments
		foreach (var filePath in Directory.GetFiles(TreatmentsPath).OrderBy(p => p).ToReadOnly())
		{
			var fileInfo = new FileInfo(filePath);
			// For example, <root>/_treatments/a becomes _treatments/a, which Save later recombines
			// with Path.
			var relativePath = System.IO.Path.GetRelativePath(Path, filePath);
			manifest.Entries.Add(new TreatmentEntry(Guid.NewGuid(), fileInfo.Length, relativePath));
		}

		// Add notebooks
		foreach (var filePath in Directory.GetFiles(NotebooksPath).OrderBy(p => p).ToReadOnly())
		{
			var fileInfo = new FileInfo(filePath);
			var relativePath = System.IO.Path.GetRelativePath(Path, filePath);
			manifest.Entries.Add(new NotebookEntry(Guid.NewGuid(), fileInfo.Length, relativePath));
		}

		// Add settings
		var settingsFiles = Directory.GetFiles(SettingsPath).OrderBy(p => p).ToReadOnly();
		// This is an exact, case-sensitive file-name match. FirstOrDefault returns null when the
		// file is absent, which the whitespace check treats as missing.
		var caseHighlighterFile = settingsFiles.FirstOrDefault(p => System.IO.Path.GetFileName(p) == "case-highlighters.json");
		if (!string.IsNullOrWhiteSpace(caseHighlighterFile))
		{
			var fileInfo = new FileInfo(caseHighlighterFile);
			var relativePath = System.IO.Path.GetRelativePath(Path, caseHighlighterFile);
			manifest.Entries.Add(new CaseHighlighterEntry(Guid.NewGuid(), fileInfo.Length, relativePath));
		}

		var caseSettingsFile = settingsFiles.FirstOrDefault(p => System.IO.Path.GetFileName(p) == "case-paths.json");
		if (!string.IsNullOrWhiteSpace(caseSettingsFile))
		{
			var fileInfo = new FileInfo(caseSettingsFile);
			var relativePath = System.IO.Path.GetRelativePath(Path, caseSettingsFile);
			manifest.Entries.Add(new CaseSettingsEntry(Guid.NewGuid(), fileInfo.Length, relativePath));
		}

		var appSettingsFile = settingsFiles.FirstOrDefault(p => System.IO.Path.GetFileName(p) == "preferences.xml");
		if (!string.IsNullOrWhiteSpace(appSettingsFile))
		{
			var fileInfo = new FileInfo(appSettingsFile);
			var relativePath = System.IO.Path.GetRelativePath(Path, appSettingsFile);
			manifest.Entries.Add(new AppSettingsEntry(Guid.NewGuid(), fileInfo.Length, relativePath));
		}

		return manifest;
	}

	public bool TryGetScriptPaths(out IReadOnlyArray<string> scriptPaths)
	{
		// Set before any return, so callers get an empty array rather than an unassigned value
		// when the result is false.
		scriptPaths = ReadOnlyArray<string>.Empty;

		// First look for a [Scripts] folder
		var scriptPath = ScriptsPath;
		if (!Directory.Exists(scriptPath))
		{
			return false;
		}

		// Pull out the file paths
		scriptPaths = Directory.GetFileSystemEntries(scriptPath).AsReadOnlyArray();
		// Uses GetFileSystemEntries, so subdirectories count as well as files; an existing but
		// empty folder returns false.
		return scriptPaths.Count > 0;
	}

	/// <summary>
	/// The existence check runs before anything is written, so a missing file throws without
	/// producing a new manifest or archive.
	/// </summary>
	public PackageFile Save(string packagePath, Manifest manifest)
	{
		// Look the manifest file paths exists
		foreach (var entry in manifest.Entries)
		{
			var relativePath = string.Empty;
			var absolutePath = string.Empty;
			if (entry is ManifestFileEntry fileEntry)
			{
				relativePath = fileEntry.RelativePath;
				absolutePath = System.IO.Path.Combine(Path, relativePath);
				// Entries that are not ManifestFileEntry skip this check, since only file entries
				// carry a path.
				if (!FileManager.IsFile(absolutePath))
				{
					throw new InvalidOperationException();
				}
			}
		}

		// Persist the manifest
		var jsonPath = System.IO.Path.Combine(Path, "_manifest.json");
		var options = new JsonSerializerOptions
		{
			TypeInfoResolver = new ManifestEntryResolver()
		};
		var manifestJson = JsonSerializer.Serialize(manifest, options);
		// Written inside the folder before compressing, so the manifest lands at the zip root and
		// LoadManifest finds it after extraction.
		File.WriteAllText(jsonPath, manifestJson);

		// Ensure folder
		var packageFolder = System.IO.Path.GetDirectoryName(packagePath);
		FileManager.EnsureFolder(packageFolder!);

		// Compress the folder
		Compress(Path, packagePath);

		// Return it
		return new PackageFile(packagePath, FileManager);
	}

	private void Compress(string sourceFolder, string packagePath)
	{
		var source = System.IO.Path.GetFullPath(sourceFolder);
		// The trailing separator means _audiovisuals/clip is stored uncompressed while a sibling
		// folder named _audiovisualsX would not match and gets compressed.
		string root = AudiovisualsPackagePath + System.IO.Path.DirectorySeparatorChar;

		// FileMode.Create overwrites any existing package at the target path.
		using var fs = new FileStream(packagePath, FileMode.Create, FileAccess.Write, FileShare.None);
		using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

		foreach (var filePath in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
		{
			var rel = System.IO.Path.GetRelativePath(source, filePath);
			var level = rel.StartsWith(root, StringComparison.OrdinalIgnoreCase)
				? CompressionLevel.NoCompression   // store
				: CompressionLevel.Optimal;            // compress

			// Zip entry names need forward slashes, so backslash separators on Windows are
			// converted.
			var entryName = rel.Replace(System.IO.Path.DirectorySeparatorChar, '/');
			zip.CreateEntryFromFile(filePath, entryName, level);
		}
	}

	/// <summary>
	/// Each access goes through EnsureSubfolder rather than a cached value.
	/// </summary>
	public string NotebooksPath => EnsureSubfolder(NotebooksPackagePath);
	public string ScriptsPath => EnsureSubfolder(ScriptsPackagePath);
	public string TreatmentsPath => EnsureSubfolder(TreatmentsPackagePath);
	public string DocumentsPath => EnsureSubfolder(DocumentsPackagePath);
	public string AudiovisualsPath => EnsureSubfolder(AudiovisualsPackagePath);
	public string SettingsPath => EnsureSubfolder(SettingsPackagePath);
	
}
