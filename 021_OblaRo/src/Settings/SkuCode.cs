namespace OblaRo.Settings;

/// <summary>
/// The codes of the SKUs the code tells apart.
/// </summary>
public static class SkuCode
{
    public const int MediaPortal = 2;
}
