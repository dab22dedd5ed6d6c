/*
 * Reports every call as valid, for any paths or none, without reading any file.
 */
namespace OblaRo.Services;

/// <summary>
/// Signature validation stub for macOS that always reports valid.
/// </summary>
[ServiceRegistration(CreationPolicy.SingleInstance, new[] { typeof(ISignatureValidator) })]
public class FakeSignatureValidator : ISignatureValidator
{
	public bool Validate(params string[] paths)
	{
		return true;
	}
}
