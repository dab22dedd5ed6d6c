/*
 * Names eleven setup screens, including preparation, options, progress, failure and three kinds of
 * success.
 */
namespace OblaRo.Windows.Setup.Application
{
    public enum SetupScreen
    {
        Preparing,
        ManualUninstall,
        NewerVersionInstalled,
        NewInstall,
        ModifyExisting,
        Options,
        Progress,
        Fail,
        SuccessfulInstall,
        SuccessfulUninstall,
        SuccessfulUnknown
    }
}
