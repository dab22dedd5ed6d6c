using System;
using System.IO;
using System.Text.RegularExpressions;

namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The descriptor checks and command lines the update engine relies on. Nothing here
    ///     touches the machine.
    /// </summary>
    internal static class UpdaterLogic
    {
        /// <summary>
        /// The only msiexec command run without a signature check: removing a product by its
        /// product code, with display options only, as the app writes it (/passive /x "{code}").
        /// </summary>
        private static readonly Regex MsiUninstallArguments = new Regex(
            @"^\s*(?:/\w+\s+)*/x\s*""?\{[0-9A-F]{8}(?:-[0-9A-F]{4}){3}-[0-9A-F]{12}\}""?(?:\s+/\w+)*\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The app writes the installer's full download path, or only its file name when it
        /// reuses an earlier download. Either must resolve inside the descriptor's folder.
        /// </summary>
        public static bool TryValidateDescriptor(AppUpdateConfig config, string descriptorFolder, string systemDirectory,
            out ValidatedUpdate update, out string error)
        {
            update = null;
            var info = config?.Update;

            if (info == null)
            {
                error = "The update descriptor does not describe an update.";
                return false;
            }

            if (!Version.TryParse(info.Version, out var newVersion) ||
                !Version.TryParse(config.OriginalVersion, out var oldVersion))
            {
                error = "The update descriptor does not hold valid versions.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(config.InstallPath) || !Path.IsPathFullyQualified(config.InstallPath))
            {
                error = "The update descriptor does not name the folder OblaRo is installed in.";
                return false;
            }

            var extension = Path.GetExtension(info.Filename ?? string.Empty).ToLowerInvariant();

            if (extension != ".exe" && extension != ".msi")
            {
                error = $"'{info.Filename}' is not an installer.";
                return false;
            }

            var folder = Path.GetFullPath(string.IsNullOrEmpty(descriptorFolder) ? "." : descriptorFolder);
            var installerPath = Path.GetFullPath(Path.Combine(folder, info.Filename));

            if (!installerPath.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                error = $"The installer '{installerPath}' is not in the update folder.";
                return false;
            }

            if (!TryParseCommand(config.PreInstallCommand, systemDirectory, out var preInstall) ||
                !TryParseCommand(config.PostInstallCommand, systemDirectory, out var postInstall))
            {
                error = "The update descriptor holds a command the updater does not run.";
                return false;
            }

            var comparison = newVersion.CompareTo(oldVersion);

            update = new ValidatedUpdate
            {
                OldVersion = config.OriginalVersion,
                NewVersion = info.Version,
                Mode = comparison > 0 ? UpdateMode.Upgrade : comparison < 0 ? UpdateMode.Downgrade : UpdateMode.Reinstall,
                Description = string.IsNullOrWhiteSpace(info.Description) ? "OblaRo v" + info.Version : info.Description,
                InstallPath = config.InstallPath,
                InstallerPath = installerPath,
                InstallerExtension = extension,
                PreInstallCommand = preInstall,
                PostInstallCommand = postInstall,
            };
            error = null;
            return true;
        }

        /// <summary>
        /// An MSI runs through the system folder's msiexec, a setup program directly; both show
        /// progress only (/passive) and install into the current install folder.
        /// </summary>
        public static CommandInvocation BuildInstallerInvocation(string installerExtension, string installerPath,
            string installPath, string systemDirectory)
        {
            var folder = Path.TrimEndingDirectorySeparator(installPath);

            if (installerExtension == ".msi")
            {
                return new CommandInvocation
                {
                    ExecutablePath = Path.Combine(systemDirectory, "msiexec.exe"),
                    Arguments = $"/i \"{installerPath}\" /passive INSTALLFOLDER=\"{folder}\"",
                };
            }

            return new CommandInvocation
            {
                ExecutablePath = installerPath,
                Arguments = $"/passive InstallFolder=\"{folder}\"",
            };
        }

        /// <summary>
        /// An empty command gives null and succeeds. The program is the first (possibly quoted)
        /// word: msiexec is taken from the system folder and only for an uninstall by product
        /// code; any other program needs a full path and a signature check.
        /// </summary>
        internal static bool TryParseCommand(string commandLine, string systemDirectory, out CommandInvocation command)
        {
            command = null;

            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return true;
            }

            var text = commandLine.Trim();
            string executable;
            string arguments;

            if (text[0] == '"')
            {
                var end = text.IndexOf('"', 1);

                if (end < 0)
                {
                    return false;
                }

                executable = text.Substring(1, end - 1);
                arguments = text.Substring(end + 1).Trim();
            }
            else
            {
                var end = text.IndexOfAny(new[] { ' ', '\t' });
                executable = end < 0 ? text : text.Substring(0, end);
                arguments = end < 0 ? string.Empty : text.Substring(end + 1).Trim();
            }

            var name = Path.GetFileName(executable);

            if (string.Equals(name, "msiexec", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                if (!MsiUninstallArguments.IsMatch(arguments))
                {
                    return false;
                }

                command = new CommandInvocation
                {
                    ExecutablePath = Path.Combine(systemDirectory, "msiexec.exe"),
                    Arguments = arguments,
                };
                return true;
            }

            if (!Path.IsPathFullyQualified(executable))
            {
                return false;
            }

            command = new CommandInvocation
            {
                ExecutablePath = executable,
                Arguments = arguments,
                RequiresSignatureCheck = true,
            };
            return true;
        }
    }
}
