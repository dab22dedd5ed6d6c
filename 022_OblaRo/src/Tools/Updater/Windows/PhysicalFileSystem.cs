using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The updater's file operations on the local disk.
    /// </summary>
    internal sealed class PhysicalFileSystem : IUpdaterFileSystem
    {
        public string ReadAllText(string path) => File.ReadAllText(path);

        public bool FileExists(string path) => File.Exists(path);

        public void CopyFile(string source, string destination) => File.Copy(source, destination, false);

        public void DeleteFile(string path) => File.Delete(path);

        public void DeleteFolder(string path) => Directory.Delete(path, true);

        /// <summary>
        /// The folder is made in ProgramData, where standard users cannot rename or remove folders
        /// they don't own, and is created with an access list that allows only administrators and
        /// SYSTEM, so no unelevated process can swap the staged installer after it is verified.
        /// </summary>
        public string CreateSecureStagingFolder()
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "OblaRo Update " + Guid.NewGuid().ToString("N"));

            var security = new DirectorySecurity();

            // Inherited entries (such as the Users entries of ProgramData) are dropped.
            security.SetAccessRuleProtection(true, false);

            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            new DirectoryInfo(path).Create(security);

            return path;
        }
    }
}
