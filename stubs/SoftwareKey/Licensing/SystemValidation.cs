// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
// No licence is ever loaded by this stand-in, so no check it offers can pass: each refuses.
namespace com.softwarekey.Client.Licensing;

public abstract class SystemValidation
{
    public virtual bool Validate()
    {
        LastError = new LicenseError(LicenseError.ValidationFailed);
        return false;
    }

    public LicenseError? LastError { get; protected set; }
}

/// <summary>Checks the system clock has not been set back.</summary>
public class SystemClockValidation : SystemValidation
{
}

/// <summary>Checks the licence is for this product.</summary>
public class LicenseProductValidation(License license, int productId) : SystemValidation
{
    public License License { get; } = license;

    public int ProductId { get; } = productId;
}

/// <summary>Checks today lies within the licence's effective dates.</summary>
public class LicenseEffectiveDateValidation(License license) : SystemValidation
{
    public License License { get; } = license;
}

/// <summary>Checks the system's identifiers match those the licence was authorized for.</summary>
public class SystemIdentifierValidation(
    IReadOnlyList<SystemIdentifier> authorizedIdentifiers,
    IReadOnlyList<SystemIdentifier> currentIdentifiers,
    int requiredMatches) : SystemValidation
{
    public IReadOnlyList<SystemIdentifier> AuthorizedIdentifiers { get; } = authorizedIdentifiers;

    public IReadOnlyList<SystemIdentifier> CurrentIdentifiers { get; } = currentIdentifiers;

    public int RequiredMatches { get; set; } = requiredMatches;

    public bool Validate(string identifierType) => Validate();
}
