/*
 * Lists five possible results of comparing an installed version with this setup.
 */
namespace OblaRo.Windows.Setup.Application
{
    public enum DetectedVersion
    {
        NoVersion,
        PreviousVersionRequiringUserUninstall,
        PreviousVersion,
        CurrentVersion,
        NewerVersion
    }
}
