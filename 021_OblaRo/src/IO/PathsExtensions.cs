
/*
 * Extension methods that resolve files under the install folder: assets by plain combination, and
 * executables with a fallback to an architecture-suffixed folder before the path goes through
 * Prepare.
 */
namespace OblaRo.IO
{
    public static class PathsExtensions
    {
        public static string GetAssetPath(this IPaths p, string filename)
        {
            return System.IO.Path.Combine(p.AssetsFolder, filename);
        }

        public static string GetExecutablePath(this IPaths p, string filename, string relativeFolderPath)
        {
            var fullRelativePath = p.InstallFolder;
            if (!string.IsNullOrWhiteSpace(relativeFolderPath))
            {
                fullRelativePath = System.IO.Path.Combine(fullRelativePath, relativeFolderPath);
            }

            // If the folder is missing, a sibling named with "-" plus the runtime architecture
            // name is tried, e.g. "Tools" becomes "Tools-<arch>"; when that is absent too, the
            // original folder is kept.
            if (!System.IO.Directory.Exists(fullRelativePath))
            {
                var architectureFolder = "-" + Globals.Platform.Runtime.GetArchitectureName(true);
                var installBase = fullRelativePath.TrimEnd('\\', '/');

                if (!installBase.EndsWith(architectureFolder))
                {
                    var archInstallRel = installBase + architectureFolder;
                    if (System.IO.Directory.Exists(archInstallRel))
                    {
                        fullRelativePath = archInstallRel;
                    }
                }
            }

            var finalPath = System.IO.Path.Combine(fullRelativePath, filename);

            return p.Prepare(finalPath, PathPrepareFlags.EnsureCorrectExecutableType);
        }
    }
}
