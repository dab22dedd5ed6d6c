/*
 * Builds feedback IDs of the form prefix-chunk-chunk from cryptographic randomness. Create(kind)
 * maps the kind to a three-letter prefix, then Create(prefix) draws pronounceable chunks until
 * neither starts with a blocked entry.
 */
using System.Security.Cryptography;

namespace OblaRo.Logging;

public static class FeedbackIdGenerator
{
    static readonly string[] Blocked = [
        "cum", "dam", "dik", "dum", "dyk", "fag", "fuc", "fuk", "fuq", "fux",
        "gun", "hit", "homo", "jap", "kik", "nazi", "nig", "nut", "pig", "pis",
        "pub", "pus", "rap", "sex", "suk", "sux", "tit" ];

    const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    static readonly char[] Consonants = [ 'b', 'c', 'd', 'f', 'g', 'h', 'j', 'k', 'm', 'n', 'p', 'q', 'r', 's', 't', 'v', 'w', 'x', 'y', 'z' ];
    static readonly char[] Vowels = [ 'a', 'e', 'i', 'o', 'u' ];
    static readonly char[] Digits = [ '2', '3', '4', '5', '6', '7', '8', '9' ];

    /// <summary>
    /// Any kind outside the three mapped values throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Create(FeedbackKind kind) => Create(kind switch
    {
        FeedbackKind.General => "FBK",
        FeedbackKind.FeatureRequest => "REQ",
        FeedbackKind.BugReport => "BUG",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    });

    /// <summary>
    /// Each random byte picks a character by modulo 31, so byte 200 gives index 14, 'G'. The eight
    /// characters are split four and four after the prefix.
    /// </summary>
    public static string CreateOld(string prefix)
    {
        Span<byte> bytes = stackalloc byte[8];
        RandomNumberGenerator.Fill(bytes);

        Span<char> chars = stackalloc char[8];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[bytes[i] % Alphabet.Length];

        return $"{prefix}-{new string(chars[..4])}-{new string(chars[4..])}";
    }

    public static string Create(string prefix)
    {
        // Matching is a case-insensitive prefix test on each chunk, and a pair is rejected if
        // either chunk matches.
        for (var i = 0; i < 20; i++)
        {
            var first = CreateChunk();
            var second = CreateChunk();

            if (!Blocked.Any(x => first.StartsWith(x, StringComparison.OrdinalIgnoreCase)) && !Blocked.Any(x => second.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
                return $"{prefix}-{first}-{second}";
        }

        // After 20 rejected pairs, chunks start with a vowel. No blocked entry does, so this pair
        // is returned unchecked.
        var vowelFirst = CreateChunk(true);
        var vowelSecond = CreateChunk(true);

        return $"{prefix}-{vowelFirst}-{vowelSecond}";
    }

    // 5 chars: consonant vowel consonant vowel digit = e.g. "xoka5"
    static string CreateChunk(bool vowelsOnly = false)
    {
        Span<char> chars = stackalloc char[5];

        chars[0] = vowelsOnly ? Pick(Vowels) : Pick(Consonants);
        chars[1] = Pick(Vowels);
        chars[2] = vowelsOnly ? Pick(Vowels) : Pick(Consonants);
        chars[3] = Pick(Vowels);
        chars[4] = Pick(Digits);

        return new string(chars);
    }

    /// <summary>
    /// GetInt32 returns an index in [0, Length).
    /// </summary>
    static char Pick(ReadOnlySpan<char> values) =>
        values[RandomNumberGenerator.GetInt32(values.Length)];
}
