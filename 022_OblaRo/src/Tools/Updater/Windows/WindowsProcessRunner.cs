/*
 * Performs the updater's process work on Windows through System.Diagnostics.Process and direct
 * Win32 calls. A running copy of the app is detected by looking up OblaRo processes and testing
 * each one's executable path against the install folder. Helper programs are started with the
 * updater's own rights and waited on. The updated app is launched under a primary token duplicated
 * from the desktop shell, so it does not inherit the updater's elevation. The methods share no
 * state, and every native handle opened during a launch is released in a finally block whether the
 * launch succeeds or fails.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The updater's process operations on Windows.
    /// </summary>
    internal sealed class WindowsProcessRunner : IUpdaterProcessRunner
    {
        /// <summary>
        /// The narrowest process right that still lets OpenProcessToken read the shell's token, so
        /// OpenProcess asks for nothing more.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000u;
        /// <summary>
        /// The only right requested on the shell's own token, which is enough for DuplicateTokenEx
        /// to copy it.
        /// </summary>
        private const uint TOKEN_DUPLICATE = 0x0002u;
        /// <summary>
        /// TOKEN_ASSIGN_PRIMARY, TOKEN_DUPLICATE, TOKEN_QUERY, TOKEN_ADJUST_DEFAULT and
        /// TOKEN_ADJUST_SESSIONID, the rights CreateProcessWithTokenW needs.
        /// </summary>
        private const uint PRIMARY_TOKEN_ACCESS = 0x0001u | 0x0002u | 0x0008u | 0x0080u | 0x0100u;
        /// <summary>
        /// SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE values for DuplicateTokenEx. TokenPrimary is
        /// needed because CreateProcessWithTokenW accepts only a primary token.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// Mirrors the Win32 STARTUPINFOW layout field for field. The Unicode CharSet marshals the
        /// string fields as wide strings, matching the W function they are passed to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled in by CreateProcessWithTokenW. The caller owns both handles, and StartUnelevated
        /// closes them right after a successful launch.
        /// </summary>
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Returns the desktop shell's window, or zero when no shell is running. StartUnelevated
        /// maps that window to its owning process id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string applicationName,
            StringBuilder commandLine, uint creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Only processes named OblaRo that run from the install folder count. One whose path
        /// cannot be read (it may be exiting) counts as running, so the caller polls again.
        /// </summary>
        public bool IsAppRunning(string installPath)
        {
            // Normalises the path to a full path with exactly one trailing separator. For example,
            // both C:\App and C:\App\ become C:\App\, so a sibling such as C:\AppOld\ fails the
            // prefix test below.
            var folder = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (var process in Process.GetProcessesByName("OblaRo"))
            {
                // The using block disposes each examined process, also when the loop returns from
                // inside it.
                using (process)
                {
                    try
                    {
                        // The comparison ignores case because Windows paths compare without regard
                        // to case.
                        if (process.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The program runs with the updater's elevation. A timed-out program is left running.
        /// </summary>
        public int Run(string executablePath, string arguments, bool hideWindow, TimeSpan? timeout)
        {
            // UseShellExecute false starts the file directly, which CreateNoWindow requires in
            // order to take effect, and lets the child inherit this process's token. Null
            // arguments become an empty string.
            var info = new ProcessStartInfo(executablePath, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = hideWindow,
            };

            using (var process = Process.Start(info))
            {
                // A null timeout waits without limit. Any other value throws on overrun, and the
                // message shows minutes: a 90-second timeout reads as 1.5 minutes.
                if (timeout == null)
                {
                    process.WaitForExit();
                }
                else if (!process.WaitForExit(timeout.Value))
                {
                    throw new TimeoutException(
                        $"'{Path.GetFileName(executablePath)}' did not finish within {timeout.Value.TotalMinutes} minutes");
                }

                // ExitCode is read only after the wait has confirmed the exit, when the value is
                // available.
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The updater runs elevated, so the program is started with a copy of the desktop shell's
        /// token, which carries the signed-in user's normal rights.
        /// </summary>
        public void StartUnelevated(string executablePath, string workingDirectory)
        {
            // A zero window handle from GetShellWindow yields process id 0, and the check below
            // turns that into an exception.
            GetWindowThreadProcessId(GetShellWindow(), out uint shellProcessId);

            if (shellProcessId == 0)
            {
                throw new InvalidOperationException("The desktop shell is not running.");
            }

            // All three handles start at zero so the finally block closes only those actually
            // obtained, whichever step fails.
            IntPtr shellProcess = IntPtr.Zero;
            IntPtr shellToken = IntPtr.Zero;
            IntPtr userToken = IntPtr.Zero;

            try
            {
                shellProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, shellProcessId);

                // The order of these calls matters: each needs the handle produced by the one
                // before it. The first failure's last-error code goes into the Win32Exception.
                if (shellProcess == IntPtr.Zero ||
                    !OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken) ||
                    !DuplicateTokenEx(shellToken, PRIMARY_TOKEN_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // cb must hold the structure's size for the call to accept it. All other fields
                // stay zero, so the defaults apply.
                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };

                // The command line is only the quoted path, so a path containing spaces stays a
                // single argument. A StringBuilder is passed because CreateProcessWithTokenW may
                // write into the command-line buffer.
                if (!CreateProcessWithTokenW(userToken, 0, executablePath, new StringBuilder("\"" + executablePath + "\""),
                        0, IntPtr.Zero, workingDirectory, ref startupInfo, out PROCESS_INFORMATION processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The new process is not waited on. Closing its thread and process handles here
                // does not stop it.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                // Handles are released in the reverse order of opening, each only if it was
                // obtained.
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
                if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
                if (shellProcess != IntPtr.Zero) CloseHandle(shellProcess);
            }
        }
    }
}
