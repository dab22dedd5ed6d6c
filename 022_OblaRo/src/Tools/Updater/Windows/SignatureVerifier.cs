/*
 * Decides whether an executable may be run as an update. AuthenticodeVerifier first asks
 * WinVerifyTrust whether the file's embedded signature is intact. Only when that call returns 0
 * does it read the signing certificate, and then it requires the certificate's simple name to
 * equal ExpectedPublisher exactly. Every outcome comes back as a SignatureVerificationResult built
 * by Trusted or Failed, and a failure carries a reason string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     The outcome of checking whether a file is safe to run as an update.
    /// </summary>
    internal sealed class SignatureVerificationResult
    {
        /// <summary>
        ///     True when the file is signed by the expected publisher and the signature is intact.
        /// </summary>
        public bool IsTrusted;

        /// <summary>
        ///     Why verification failed, suitable for showing to the user.
        /// </summary>
        public string FailureReason;

        /// <summary>
        /// Leaves FailureReason null; only Failed sets a reason.
        /// </summary>
        public static SignatureVerificationResult Trusted() => new SignatureVerificationResult { IsTrusted = true };

        public static SignatureVerificationResult Failed(string reason) => new SignatureVerificationResult
        {
            IsTrusted = false,
            FailureReason = reason,
        };
    }

    /// <summary>
    ///     Verifies the Authenticode (digital) signature embedded in executables.
    ///
    ///     The updater must not launch a downloaded file unless it is provably an update
    ///     shipped by OblaRo, so this check is anchored to the publisher identity.
    /// </summary>
    internal sealed class AuthenticodeVerifier : ISignatureVerifier
    {
        /// <summary>
        ///     The subject name the publisher signs its releases with.
        /// </summary>
        internal const string ExpectedPublisher = "OblaRo Technology, LLC";

        /// <summary>
        /// Passed as the window handle to WinVerifyTrust; together with WTD_UI_NONE, no UI is
        /// requested during the check.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Values for WINTRUST_DATA fields; dwProvFlags combines two of them by bitwise OR, giving
        /// 0x100 | 0x1000 = 0x1100.
        /// </summary>
        private const uint WTD_UI_NONE = 2u;
        private const uint WTD_REVOKE_NONE = 0u;
        private const uint WTD_CHOICE_FILE = 1u;
        private const uint WTD_STATEACTION_VERIFY = 1u;
        private const uint WTD_STATEACTION_CLOSE = 2u;
        private const uint WTD_SAFER_FLAG = 0x100u;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000u;

        /// <summary>
        /// Unicode marshalling passes pcwszFilePath as a pointer to a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and types must follow the native layout, because the structure is passed by
        /// reference and cbStruct reports its size.
        /// </summary>
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns 0 when the file's trust is verified and a nonzero status otherwise; the GUID is
        /// marshalled as a pointer to a native GUID.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        public SignatureVerificationResult Verify(string path)
        {
            var trustResult = VerifyEmbeddedSignature(path);

            // Any nonzero status counts as a failure and is shown as eight uppercase hex digits,
            // so a status of 1 reads "0x00000001".
            if (trustResult != 0)
            {
                return SignatureVerificationResult.Failed(
                    $"the file's digital signature is missing or invalid (0x{trustResult:X8})");
            }

            try
            {
                // CreateFromSignedFile reads the signer certificate embedded in the file, and this
                // runs only after the signature itself has checked out.
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    string signer = certificate.GetNameInfo(X509NameType.SimpleName, false);

                    // The comparison is ordinal, so a signer name that differs only in letter case
                    // or spacing is rejected.
                    if (!string.Equals(signer, ExpectedPublisher, StringComparison.Ordinal))
                    {
                        return SignatureVerificationResult.Failed(
                            $"the file is signed by '{signer}' instead of '{ExpectedPublisher}'");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to read or parse the certificate is reported as untrusted instead of
                // being thrown.
                return SignatureVerificationResult.Failed("the signing certificate could not be read: " + ex.Message);
            }

            return SignatureVerificationResult.Trusted();
        }

        private static uint VerifyEmbeddedSignature(string path)
        {
            // cbStruct carries the marshalled size of each structure, so the callee can tell which
            // layout it was given.
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path,
            };

            // pFile points at unmanaged memory sized for WINTRUST_FILE_INFO; the try block fills
            // it and the finally block frees it, even when marshalling or verification throws.
            var trustData = new WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwProvFlags = WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL,
                dwUnionChoice = WTD_CHOICE_FILE,
                dwStateAction = WTD_STATEACTION_VERIFY,
                pFile = Marshal.AllocHGlobal(fileInfo.cbStruct),
            };

            var actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;

            try
            {
                Marshal.StructureToPtr(fileInfo, trustData.pFile, false);

                // The VERIFY state action leaves state in hWVTStateData, which the CLOSE call
                // below consumes.
                var result = WinVerifyTrust(INVALID_HANDLE_VALUE, actionId, ref trustData);

                // WinVerifyTrust allocates state that must be released even on failure.
                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(INVALID_HANDLE_VALUE, actionId, ref trustData);

                // The first call's result is returned, and the CLOSE call's return value is
                // ignored.
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(trustData.pFile);
            }
        }
    }
}
