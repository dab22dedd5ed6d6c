// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
using com.softwarekey.Client.Licensing;

namespace com.softwarekey.Client.Compatibility.ProtectionPLUS4;

/// <summary>
/// Offline activation by request and response codes. The request codes are made here; a
/// response code comes from the licence issuer, who cannot be reached, so none is accepted.
/// </summary>
public static class PLUS4Methods
{
    public static int GenerateUserCode1Value() => Random.Shared.Next(100000000, 999999999);

    /// <summary>A code naming this system, from its identifiers.</summary>
    public static int GenerateUserCode2Value(IEnumerable<SystemIdentifier> identifiers)
    {
        uint hash = 2166136261;
        foreach (var c in string.Join("|", identifiers.Select(i => i.Type + "=" + i.Value)))
            hash = (hash ^ c) * 16777619;
        return (int)(hash % 900000000) + 100000000;
    }

    public static bool ValidateTriggerCode(int activationCode1, int activationCode2, int userCode1, int userCode2,
        int triggerCodeSeed, int regKey2Seed, out int triggerCodeNumber, out int triggerCodeEventData)
    {
        triggerCodeNumber = 0;
        triggerCodeEventData = 0;
        return false;
    }
}
