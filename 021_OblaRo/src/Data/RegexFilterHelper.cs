using System;
using System.Linq;

namespace OblaRo.Data;

/// <summary>
/// Provides methods for converting strings into intelligent regular expresions.
/// </summary>
public static class RegexFilterHelper
{
    /// <summary>
    /// Gets a value where numbers are treated generically, always matching any leading zeroes.
    /// </summary>
    /// <param name="value">The string to process.</param>
    /// <returns>The processed string that will ignore any leading zeroes in the input.</returns>
    public static string IgnoreLeadingZeroes(string value)
    {
        // Input: 001bc02a00b1
        // Regex: ^((?i)0*1bc0*2a0*00b0*1)$
        string pattern = "";
        // Collects a run of consecutive digits until a non-digit or the end of the input flushes
        // it.
        string numberBuffer = "";
        // Escaping first makes metacharacters literal. Escape adds no digits, so digit runs
        // survive intact.
        value = System.Text.RegularExpressions.Regex.Escape(value);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // char.IsDigit also accepts non-ASCII decimal digits, but only the ASCII '0' is
            // trimmed below.
            if (char.IsDigit(c)) //we've hit 0-9
            {
                numberBuffer += c;  //append our number to the number buffer.
                // 'numberBuffer' will end up having all consequtive numbers appended to it.
            }
            else if (numberBuffer.Length > 0) //we're at the end of our number chunk, so we can format it properly.
            {
                // An all-zero run keeps its zeroes, because trimming it to nothing would leave
                // only 0*, which also matches no digit at all. So "00" becomes 0*00 and needs at
                // least two zeroes.
                if (!numberBuffer.All(c => c == '0'))
                    numberBuffer = numberBuffer.TrimStart('0'); //any leading 0's are trimmed
                // c is the non-digit that ended the run, and it follows the run unchanged.
                pattern += "0*" + numberBuffer + c;
                //now we can append pattern with "0*trimmed leading 0's" and a letter, so we have something like 0*3b
                numberBuffer = ""; //numberBuffer is then cleared.
            }
            else // normal character, so appending it to pattern is OK.
            {
                pattern += c;
            }
        }
        //append any number chunk left at the end
        if (numberBuffer.Length > 0)
        {
            if (!numberBuffer.All(c => c == '0'))
                numberBuffer = numberBuffer.TrimStart('0'); //any leading 0's are trimmed
            pattern += "0*" + numberBuffer;
        }
        // The inline (?i) makes the whole pattern case-insensitive, and the anchors force a
        // full-string match.
        return "^((?i)" + pattern + ")$";
    }

    /// <summary>
    /// Matches the escaped value anywhere in the string. It is case-sensitive, and with default
    /// options '.' does not cross a line break.
    /// </summary>
    public static string Contains(string value) => "^.*" + System.Text.RegularExpressions.Regex.Escape(value) + ".*$";
}
