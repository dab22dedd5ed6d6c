using System;
using System.Runtime.InteropServices;
using OblaRo.Extensions;

namespace OblaRo.IO;

/// <summary>
/// Classifies filesystem exceptions that are owned by the environment,
/// such as disconnected network shares.
/// </summary>
internal static class FilesystemFailure
{
    public static bool IsEnvironmental(Exception ex)
    {
        // The exception is unwrapped first so a wrapped IO, access or COM failure is still
        // classified as environmental.
        var inner = ex.Unwrap();

        return inner is UnauthorizedAccessException
            || inner is System.IO.IOException
            || inner is COMException;
    }
}
