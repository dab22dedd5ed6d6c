/*
 * The system's desktop and temporary folder locations.
 */
namespace OblaRo.IO
{
	public interface ISystemPaths
	{
		string DesktopFolder { get; }
		string TempFolder { get; }
	}
}
