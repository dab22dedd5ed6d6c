namespace OblaRo.Settings;

public enum RegistrationDelimiter
{
    /// <summary>
    /// Insert a space between the prefix and number
    /// (ex: "KXXX 1234")
    /// </summary>
    Space,

    /// <summary>
    /// Insert a hyphen between the prefix and number
    /// (ex: "KXXX-1234")
    /// </summary>
    Hyphen,

    /// <summary>
    /// Insert your own custom delimiter between the prefix and number.
    /// </summary>
    Custom,

    /// <summary>
    /// No delimiter at all; prefix and number are joined directly.
    /// </summary>
    None,
}
