/*
 * Accepts one or more files only when each carries a valid Authenticode signature and at least one
 * of its signatures was made by a certificate whose subject names the application's common name.
 * Validate checks the paths in order and stops at the first failure, and ValidateInternal does the
 * per-file work.
 */
using AuthenticodeExaminer;
using OblaRo.Properties;

namespace OblaRo.Services;

[ServiceRegistration]
public class AuthenticodeSignatureValidator : ISignatureValidator
{
    /// <summary>
    /// Returns false at the first file that fails, so later paths are not inspected; an empty array
    /// returns true.
    /// </summary>
    public bool Validate(params string[] paths)
    {
        foreach (var path in paths)
        {
            if (!ValidateInternal(path))
                return false;
        }

        return true;
    }

    private bool ValidateInternal(string path)
    {
        var inspector = new FileInspector(path);

        // Revocation is checked in offline mode.
        var result = inspector.Validate(RevocationChecking.Offline);

        if (result == SignatureCheckResult.BadDigest ||
            result == SignatureCheckResult.NoSignature)
        {
            // The file's digest does not match its signature
            // The file carries no signature
            return false;
        }

        if (result is not SignatureCheckResult.Valid)
            return false;

        var signatures = inspector.GetSignatures();

        var hasExpectedSubject = false;

        // One matching signature is enough, even if the file carries several.
        foreach (var signature in signatures)
        {
            var subject = signature.SigningCertificate?.Subject;

            // Locale neutral, neat.
            if (subject is not null && subject.Contains($@"CN=""{Resources.App_CN}"""))
            {
                hasExpectedSubject = true;
                break;
            }
        }

        return hasExpectedSubject;
    }
}
