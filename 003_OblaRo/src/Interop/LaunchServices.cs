using System;
using System.IO;

namespace OblaRo.Interop;

/// <summary>
/// Bindings to the slice of LaunchServices OblaRo uses — the default application handling a URL.
/// </summary>
internal static class LaunchServices
{
    private const string Lib = "/System/Library/Frameworks/CoreServices.framework/CoreServices";
    /// <summary>
    /// All bits set accepts a handler in any role (viewer, editor, shell and so on).
    /// </summary>
    private const uint kLSRolesAll = 0xFFFFFFFF;

    private static readonly Lazy<CopyDefaultApplicationURLForURLFn> _copyDefaultApplicationUrlForUrl =
        new(() => Dlsym.Function<CopyDefaultApplicationURLForURLFn>(Lib, "LSCopyDefaultApplicationURLForURL"));

    /// <summary>
    /// The path of the application that LaunchServices resolves for the URL, in any role.
    /// </summary>
    public static string GetDefaultApplicationPath(string url)
    {
        try
        {
            // An unparseable URL string yields zero and is reported as no default application.
            var cfUrl = CF.Url(url);
            if (cfUrl == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // The error out-parameter is passed as zero, so failure shows up only as a null
                // result.
                var app = _copyDefaultApplicationUrlForUrl.Value(cfUrl, kLSRolesAll, IntPtr.Zero);
                if (app == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    // The copied app URL is converted to a path before release, since the string
                    // must not depend on it.
                    return CF.UrlToPath(app);
                }
                finally
                {
                    CF.CFRelease(app);
                }
            }
            finally
            {
                CF.CFRelease(cfUrl);
            }
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The user-facing name of an application bundle: the display name, falling back to the bundle
    /// name and then to the bundle's file name.
    /// </summary>
    public static string GetApplicationDisplayName(string bundlePath)
    {
        if (string.IsNullOrWhiteSpace(bundlePath))
        {
            return null;
        }

        var values = CF.BundleInfoStrings(bundlePath, "CFBundleDisplayName", "CFBundleName");
        // The display name wins over the bundle name; either can be null when the key is absent.
        var name = values[0] ?? values[1];
        if (string.IsNullOrWhiteSpace(name))
        {
            // A trailing slash is trimmed first, otherwise GetFileName would return an empty
            // string for a path like "/Applications/Foo.app/".
            name = Path.GetFileName(bundlePath.TrimEnd('/'));
            if (name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "Foo.app" becomes "Foo", while "Foo" is left unchanged.
                name = name[..^".app".Length];
            }
        }

        // Returns null rather than an empty or blank name, for example when the bundle path is
        // only ".app".
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate nint CopyDefaultApplicationURLForURLFn(nint url, uint roleMask, nint outError);
}
