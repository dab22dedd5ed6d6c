namespace OblaRo.Licensing.SoftwareKey;

/// <summary>
/// The custom data of a licence's product option: "name=value" pairs, one a line or separated
/// by semicolons.
/// </summary>
public class SoloCustomData
{
    public static bool TryParse(string? text, out SoloCustomData data)
    {
        data = new SoloCustomData();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (var pair in text.Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int equals = pair.IndexOf('=');
            if (equals <= 0)
                return false;
            data.Values[pair[..equals].Trim()] = pair[(equals + 1)..].Trim();
        }

        return true;
    }

    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
}
