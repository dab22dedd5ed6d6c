using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.Tools.Mcp;

/// <summary>
/// Outside Windows a named pipe is a socket in the temp folder. On macOS that folder is the user's own
/// (TMPDIR, set for every app the user starts); a process started without TMPDIR would look in /tmp.
/// </summary>
public static class PipeFolder
{
    const int DarwinUserTempDir = 65537; // _CS_DARWIN_USER_TEMP_DIR

    [DllImport("libc")]
    static extern nuint confstr(int name, byte[]? buffer, nuint length);

    /// <summary>Sets TMPDIR to the user's temp folder when it is unset on macOS; returns that folder, else null.</summary>
    public static string? EnsureTempFolderIsTheUsers()
    {
        if (!OperatingSystem.IsMacOS() || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TMPDIR")))
            return null;
        var buffer = new byte[1024];
        var length = (int)confstr(DarwinUserTempDir, buffer, (nuint)buffer.Length);
        if (length <= 1 || length > buffer.Length)
            return null;
        var folder = Encoding.UTF8.GetString(buffer, 0, length - 1);
        Environment.SetEnvironmentVariable("TMPDIR", folder);
        return folder;
    }
}
