using System.Text.RegularExpressions;

namespace OblaRo.Application
{
    /// <summary>
    /// Provides access to compiled <see cref="Regex"/> objects.
    /// </summary>
    public static partial class CommonRegex
    {
        /// <summary>
        /// Represents a <see cref="Regex"/> object that will match an end reporter's certificate of a transcript.
        /// </summary>
        public static Regex ReporterCertificateRegex { get; } = ReporterCertificatePattern();

        /// <summary>
        /// Represents a regex that removes characters that are not valid names.
        /// </summary>
        public static Regex? NameRemovalRegex { get; } = NameRemovalPattern();

        /// <summary>
        /// Returns a regular expression that will remove invalid surname characters from the supplied name.
        /// </summary>
        /// <returns>A <see cref="Regex"/> object.</returns>
        public static Regex? GetFileSurnameRemoveRegex()
        {
            return NameRemovalPattern();
        }

        [GeneratedRegex(
            "(?x)\r\n" +
            "^\r\n" +
            "((A((?i)nd)\\s)?((?i)whereupon,\\s|thereupon,\\s)(.*:)?)?\r\n" +
            "[\\p{Lu}\\-\\.,\\(\\)\\s]{6,}.*\r\n" +
            "(sworn|affirmed)\r\n" +
            ".*\r\n" +
            "(testified|testifies|affirmed|affirms|deposes|deposed|deposeth)\r\n" +
            "(\\sand(\\ssaid|\\ssays|\\ssaith))?\r\n" +
            "((\\sin\\sreply.*)|(\\son\\sbehalf.*)|\\sunder\\soath)?\r\n" +
            "(,\\swas\\sexamined.*)?\r\n" +
            "(\\sas\\sfollows)?\r\n" +
            "(,\\sbeginning\\sat\\s[0-9:]+\\s((?i)[apm\\.]+))?\r\n" +
            "(:|,\\sto[\\- ]wit[\\.:])\r\n" +
            "$")]
        private static partial Regex ReporterCertificatePattern();

        [GeneratedRegex("[^a-zA-Z0-9_\\.+\\-]")]
        private static partial Regex NameRemovalPattern();
    }
}
