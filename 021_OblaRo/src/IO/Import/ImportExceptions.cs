using System;
using OblaRo.Threading;

namespace OblaRo.IO.Import
{
	/// <summary>
	/// The exception that is thrown when a file import fails because the file
	/// is in an invalid format.
	/// </summary>
	public class FileImportFormatException : FileImportException
	{
		// ----------------------------------------------------------------------
		public FileImportFormatException(IFileImport file) :
			base("Invalid file format.", file) {}
	}

	/// <summary>
	/// The exception that is thrown when a text file import fails because a
	/// line in the file is in an invalid format.
	/// </summary>
	public class TextImportException : FileImportException
	{
		// ----------------------------------------------------------------------
		public TextImportException(int lineNumber, IFileImport file) :
			this($"Error importing line {lineNumber}.", lineNumber, file) {}

		// ----------------------------------------------------------------------
		public TextImportException(string message, int lineNumber, IFileImport file) :
			base(message, file)
			=> LineNumber = lineNumber;

		// ----------------------------------------------------------------------
		public TextImportException(int lineNumber, IFileImport file, Exception innerException) :
			base(file, innerException)
			=> LineNumber = lineNumber;

		// ----------------------------------------------------------------------
		public override string Summary =>
			$"{Import.Filename}\t{LineNumber}\t{Message}";

		// ----------------------------------------------------------------------
		public int LineNumber { get; }
	}

	/// <summary>
	/// The exception that is thrown when a file import fails.
	/// </summary>
	public class FileImportException : ImportException
	{
		// ----------------------------------------------------------------------
		public FileImportException(string message, IFileImport file) : base(message, file) {}

		// ----------------------------------------------------------------------
		public FileImportException(string message, IFileImport file, Exception innerException) :
			base(message, file, innerException)
			{}

		// ----------------------------------------------------------------------
		public FileImportException(IFileImport file, Exception innerException) :
			base(file, innerException) {}

		// ----------------------------------------------------------------------
		public new IFileImport Import => (IFileImport)base.Import;
	}

	/// <summary>
	/// The exception that is thrown when an import fails.
	/// </summary>
	public class ImportException : Exception, IFileStatus
	{
		// ----------------------------------------------------------------------
		public ImportException(string message, IImport import) : base(message)
			=> Import = import;

		// ----------------------------------------------------------------------
		public ImportException(string message, IImport import, Exception innerException) :
			base(message, innerException)
			=> Import = import;

		// ----------------------------------------------------------------------
		public ImportException(IImport import, Exception innerException) :
			base(innerException.Message, innerException)
			=> Import = import;

		// ----------------------------------------------------------------------
		public virtual string Summary => ImportName + "\t\t" + Message;

		// ----------------------------------------------------------------------
		public IImport Import { get; }
		// ----------------------------------------------------------------------
		public string Path => (Import as IFileImport)?.Path ?? String.Empty;

		// ----------------------------------------------------------------------
		public string Filename => (Import as IFileImport)?.Filename ?? String.Empty;

		// ----------------------------------------------------------------------
		public string ImportName => (Import as IFileImport)?.Filename ?? Import.DisplayName;
	}
}
