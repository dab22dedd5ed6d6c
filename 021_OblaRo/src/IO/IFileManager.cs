/*
 * File operations and path resolution, plus file filters for a record's file or an import format,
 * and access to paths and settings.
 */
using OblaRo.Models;
using OblaRo.IO.Import;
using OblaRo.Settings;

namespace OblaRo.IO
{
	public interface IFileManager :
		IFileOperations,
		IPathResolver
	{
		IFileFilter GetFileFilter(IRecordWithFile record);
		IFileFilter GetFileFilter(ImportFormat format);

		IPaths Paths { get; }
		IAppSettings AppSettings { get; }
	}
}
