using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.Win32;

/// <summary>
///   The mpr.dll (network provider) functions the file manager calls.
/// </summary>
public static class Mpr
{
	[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
	public static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
}
