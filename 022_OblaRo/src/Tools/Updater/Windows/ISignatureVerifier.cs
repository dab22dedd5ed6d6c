namespace OblaRo.Tools.Updater.Windows
{
    /// <summary>
    ///     Decides whether a file is signed by the expected publisher.
    /// </summary>
    internal interface ISignatureVerifier
    {
        SignatureVerificationResult Verify(string path);
    }
}
