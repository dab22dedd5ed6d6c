using System.IO.Compression;

namespace OblaRo.IO.Packaging;

public class PackageFile : FileBase
{
	public PackageFile(string path, IFileManager fileManager) : base(path, fileManager)
	{
	}

	
	protected PackageExtract CreateEmptyInTempFolder()
	{
		// Create a new temporary folder
		var tempFolder = new PackageExtract(FileManager);

		// Return a package extract object for the temp folder
		return tempFolder;
	}

	/// <summary>
	/// Extraction runs on the thread pool, so awaiting callers are not blocked. The returned
	/// extract refers to a freshly created temp folder holding the archive contents.
	/// </summary>
	public async Task<PackageExtract> ExtractToTempFolder()
	{
		// Create a new temporary folder
		var tempFolder = new PackageExtract(FileManager);

		// Extract the files in a background thread
		await Task.Run(() =>
		{
			// Extract the zip file
			ZipFile.ExtractToDirectory(Path, tempFolder.Path);
		});

		// Return a package extract object for the temp folder
		return tempFolder;
	}
}
