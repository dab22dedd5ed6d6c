using System;
using System.IO;
using System.Threading.Tasks;

namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The outcome of an update run.
    /// </summary>
    internal sealed class UpdateResult
    {
        /// <summary>
        ///     True when OblaRo was installed (and possibly relaunched) successfully.
        /// </summary>
        public bool Succeeded;

        /// <summary>
        ///     A message suitable for showing to the user when Succeeded is false.
        /// </summary>
        public string Error;

        /// <summary>
        ///     A non-fatal note about the result, for example when OblaRo could not be
        ///     relaunched after an otherwise-successful install.
        /// </summary>
        public string Warning;

        public static UpdateResult Failed(string error) => new UpdateResult
        {
            Succeeded = false,
            Error = error,
        };
    }

    /// <summary>
    ///     Runs a single OblaRo update: read the descriptor, verify the installer, install
    ///     it and relaunch OblaRo. It knows nothing about the UI beyond being told
    ///     when the descriptor has been validated and to report progress as plain text.
    ///
    ///     Everything that touches the machine is behind an interface so the behaviour can
    ///     be exercised in tests without downloading or running anything.
    /// </summary>
    internal sealed class UpdateEngine
    {
        /// <summary>
        /// These limit the polling waits. Only CommandTimeout is passed to the process runner, for
        /// the pre- and post-install commands.
        /// </summary>
        private static readonly TimeSpan AppShutdownTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan CleanupTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan RelaunchTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        private readonly IUpdaterFileSystem _fileSystem;
        private readonly IUpdaterProcessRunner _processes;
        private readonly ISignatureVerifier _signatures;
        /// <summary>
        /// The delay is injectable so tests can make polling instant. Null falls back to
        /// Task.Delay.
        /// </summary>
        private readonly Func<TimeSpan, Task> _delay;

        /// <summary>
        ///     Called on the updater's background task as it progresses. Callers updating
        ///     a UI must marshal onto their own dispatcher.
        /// </summary>
        public Action<string> StatusChanged;

        /// <summary>
        ///     Called once the descriptor has been validated, with the versions the UI
        ///     should display.
        /// </summary>
        public Action<ValidatedUpdate> DescriptorValidated;

        public UpdateEngine() : this(new PhysicalFileSystem(), new WindowsProcessRunner(), new AuthenticodeVerifier(), null)
        {
        }

        /// <summary>
        ///     True when the installer must carry a valid signature from the expected
        ///     publisher. Disabled only for unsigned local builds.
        /// </summary>
        public bool RequireSignedInstaller = true;

        public UpdateEngine(
            IUpdaterFileSystem fileSystem,
            IUpdaterProcessRunner processes,
            ISignatureVerifier signatures,
            Func<TimeSpan, Task> delay)
        {
            _fileSystem = fileSystem;
            _processes = processes;
            _signatures = signatures;
            _delay = delay ?? (interval => Task.Delay(interval));
        }

        /// <summary>
        /// The steps run in order: read and validate, report the versions, wait for the app to
        /// exit, pre-command, stage/verify/install, post-command, delete downloads, relaunch. Only
        /// read, validation, missing-installer and install failures return Failed. Everything later
        /// becomes a warning.
        /// </summary>
        public async Task<UpdateResult> Run(string descriptorPath)
        {
            ValidatedUpdate update;
            AppUpdateConfig config;
            string descriptorFolder;

            try
            {
                var descriptorJson = _fileSystem.ReadAllText(descriptorPath);
                config = DescriptorJson.Deserialize(descriptorJson);
                descriptorFolder = Path.GetDirectoryName(descriptorPath);
            }
            catch (Exception ex)
            {
                return UpdateResult.Failed("The update descriptor could not be read: " + ex.Message);
            }

            if (!UpdaterLogic.TryValidateDescriptor(config, descriptorFolder, Environment.SystemDirectory, out update, out string error))
            {
                return UpdateResult.Failed(error);
            }

            // This runs on the caller's thread, before anything on the machine is changed.
            DescriptorValidated?.Invoke(update);

            if (!_fileSystem.FileExists(update.InstallerPath))
            {
                return UpdateResult.Failed(
                    $"Unable to locate '{update.InstallerPath}' to install OblaRo.");
            }

            Report("Waiting for OblaRo to close...");

            // The wait's result is not checked. After 30 seconds the update continues whether or
            // not the app has exited.
            await WaitUntil(() => !_processes.IsAppRunning(update.InstallPath), AppShutdownTimeout);

            string warning = null;

            if (update.PreInstallCommand != null)
            {
                Report("Uninstalling prior version...");

                // RunCommand blocks until the process ends, so it runs on the thread pool.
                var failure = await Task.Run(() => RunCommand(update.PreInstallCommand));

                if (failure != null)
                {
                    // A failed pre-install command is only a warning, and the install still runs.
                    warning = Append(warning, "The previous version may not have been fully removed (" + failure + ").");
                }
            }

            var description = "OblaRo v" + update.NewVersion;

            var installed = await StageVerifyAndInstall(update, description);

            if (installed.Error != null)
            {
                return UpdateResult.Failed(installed.Error);
            }

            warning = Append(warning, installed.Warning);

            if (update.PostInstallCommand != null)
            {
                Report("Cleaning up...");

                var failure = await Task.Run(() => RunCommand(update.PostInstallCommand));

                if (failure != null)
                {
                    warning = Append(warning, "Cleanup of the previous version failed (" + failure + "). You may see an extra OblaRo entry in Apps & Features.");
                }
            }

            Report("Performing cleanup ...");

            // This runs only after a successful install. A failed install returns earlier and
            // leaves the downloads in place.
            await CleanupDownloads(update.InstallerPath, descriptorPath);

            Report($"Installed {update.Description}");

            var launchError = await LaunchApp(update.InstallPath);

            if (launchError != null)
            {
                warning = Append(warning, launchError);
            }

            // Several warnings are joined with spaces into one string.
            return new UpdateResult { Succeeded = true, Warning = warning };
        }

        /// <summary>
        ///     Copies the installer out of the download folder into a secure staging folder
        ///     and verifies and runs that copy rather than the original, so the file that is
        ///     executed is exactly the one that was verified.
        /// </summary>
        private async Task<UpdateResult> StageVerifyAndInstall(ValidatedUpdate update, string description)
        {
            // Stays null until the folder is created, so the finally only deletes a folder that
            // exists.
            string stagingFolder = null;

            try
            {
                string stagedPath;

                try
                {
                    stagingFolder = _fileSystem.CreateSecureStagingFolder();
                    // The staged copy keeps the download's file name.
                    stagedPath = Path.Combine(stagingFolder, Path.GetFileName(update.InstallerPath));
                    _fileSystem.CopyFile(update.InstallerPath, stagedPath);
                }
                catch (Exception ex)
                {
                    return UpdateResult.Failed("The installer could not be staged for verification: " + ex.Message);
                }

                string warning = null;

                var verification = _signatures.Verify(stagedPath);

                if (!verification.IsTrusted)
                {
                    // With RequireSignedInstaller off, the unverified installer still runs and the
                    // reason becomes a warning.
                    if (RequireSignedInstaller)
                    {
                        return UpdateResult.Failed(
                            "The downloaded installer failed verification and was not run: " +
                            verification.FailureReason + ".");
                    }

                    warning = "The installer's signature was not verified (" +
                              verification.FailureReason + ").";
                }

                Report($"Installing {description}...");

                // The installer type comes from the validated InstallerExtension, not from the
                // staged file name.
                var invocation = UpdaterLogic.BuildInstallerInvocation(update.InstallerExtension, stagedPath,
                    update.InstallPath, Environment.SystemDirectory);

                try
                {
                    // No timeout is passed here, unlike the pre- and post-install commands.
                    var exitCode = await Task.Run(() =>
                        _processes.Run(invocation.ExecutablePath, invocation.Arguments, false, null));

                    if (!IsSuccessExitCode(exitCode))
                    {
                        return UpdateResult.Failed($"The installer encountered an error ({exitCode}).");
                    }
                }
                catch (Exception ex)
                {
                    // The message names the original download path rather than the staged copy.
                    return UpdateResult.Failed("Unable to run '" + update.InstallerPath + "' to install " +
                                               description + ": " + ex.Message);
                }

                return new UpdateResult { Succeeded = true, Warning = warning };
            }
            finally
            {
                // The staging folder is removed on every exit path. A delete failure is swallowed
                // so it never replaces the install result.
                if (stagingFolder != null)
                {
                    try { _fileSystem.DeleteFolder(stagingFolder); }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        ///     Runs a pre- or post-install command, first verifying its signature when the
        ///     command requires it and RequireSignedInstaller is set.
        ///     Returns a failure description, or null on success.
        /// </summary>
        private string RunCommand(CommandInvocation command)
        {
            // Commands are checked only when both flags are set, so turning off
            // RequireSignedInstaller skips these checks too.
            if (command.RequiresSignatureCheck && RequireSignedInstaller)
            {
                var verification = _signatures.Verify(command.ExecutablePath);

                if (!verification.IsTrusted)
                {
                    return
                        $"refused to run unverified '{Path.GetFileName(command.ExecutablePath)}': " +
                        verification.FailureReason;
                }
            }

            try
            {
                var exitCode = _processes.Run(command.ExecutablePath, command.Arguments, true, CommandTimeout);

                return IsSuccessExitCode(exitCode) ? null : "exit code " + exitCode;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private async Task CleanupDownloads(string installerPath, string descriptorPath)
        {
            // Keep retrying until the installer is gone or the timeout elapses.
            await WaitUntil(() => TryDelete(installerPath), CleanupTimeout);

            // The descriptor is deleted once, after the installer wait, whatever that wait
            // returned.
            TryDelete(descriptorPath);
        }

        /// <summary>
        ///     Relaunches OblaRo, returning a message to surface as a warning when it can't.
        ///     The install has already succeeded at this point, so the user needs to know
        ///     what's left to do rather than have the updater exit as if nothing happened.
        /// </summary>
        private async Task<string> LaunchApp(string installPath)
        {
            Report("Restarting OblaRo...");

            var exePath = Path.Combine(installPath, "OblaRo.exe");

            // The directory name at install time varies between 32-bit (x86) and 64-bit
            // (x64, arm64) Windows.
            var alternatePath = exePath.Replace("Program Files (x86)", "Program Files");

            string found = null;

            // Polls because the executable may not exist yet right after the installer exits.
            // exePath is tried first on every check.
            await WaitUntil(() =>
            {
                if (_fileSystem.FileExists(exePath))
                {
                    found = exePath;
                }
                else if (_fileSystem.FileExists(alternatePath))
                {
                    found = alternatePath;
                }

                return found != null;
            }, RelaunchTimeout);

            if (found == null)
            {
                return "Unable to relaunch OblaRo. Path not found.";
            }

            try
            {
                // The app is started unelevated, with its own folder as the working directory.
                _processes.StartUnelevated(found, Path.GetDirectoryName(found));
            }
            catch (Exception)
            {
                return "Unable to relaunch OblaRo. Failed to start: " + found;
            }

            return null;
        }

        /// <summary>
        /// 3010 is the Windows Installer code for success with a restart required, so it counts as
        /// success.
        /// </summary>
        private static bool IsSuccessExitCode(int exitCode) => exitCode == 0 || exitCode == 3010;

        /// <summary>
        ///     Polls until the condition holds or the timeout elapses. Returns false when
        ///     the timeout was reached without the condition ever holding.
        /// </summary>
        private async Task<bool> WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            // The condition is tested before each deadline check, so a true condition returns at
            // once, and one last test runs after the deadline. With 15 s and 500 ms, that is about
            // 31 tests.
            var deadline = DateTime.UtcNow + timeout;

            while (!condition())
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                await _delay(PollInterval);
            }

            return true;
        }

        private bool TryDelete(string path)
        {
            try
            {
                // A missing file counts as deleted, so repeated cleanup and already-removed files
                // both succeed.
                if (!_fileSystem.FileExists(path))
                {
                    return true;
                }

                _fileSystem.DeleteFile(path);

                // Success is reported only when the file is actually gone afterwards.
                return !_fileSystem.FileExists(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Report(string message)
        {
            StatusChanged?.Invoke(message);
        }

        /// <summary>
        /// Example: Append("A.", "B.") gives "A. B.". A null or empty addition returns existing
        /// unchanged.
        /// </summary>
        private static string Append(string existing, string addition)
        {
            if (string.IsNullOrEmpty(addition))
            {
                return existing;
            }

            return string.IsNullOrEmpty(existing)
                ? addition
                : existing + " " + addition;
        }
    }
}
