/*
 * Ways to form an output filename; Unknown is the zero default.
 */
namespace OblaRo.IO
{
	public enum FilenameFormat
	{
		Unknown,
		Id,
		IdName,
		Name,
		Original
	}
}
