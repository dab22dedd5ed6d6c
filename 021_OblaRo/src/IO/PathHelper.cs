/*
 * Static path helpers: a filename sanitizer built from two regexes, extension tests over a single
 * extension, a list or a set, a lookup that retries a missing file under other extensions, and
 * depth-first folder walks that collect or detect transcript import files. The walks end in
 * IsValidTranscriptImportSource, which uses the set overload of HasExtension, so only the last
 * extension counts. The regexes and extension sets are built once and never changed afterwards.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.IO
{
    public static class PathHelper
    {
        public static readonly char[] PathSeparators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        public static readonly string PathSeparator = Path.DirectorySeparatorChar.ToString();

        private static readonly Regex InvalidFileRegex = BuildInvalidFileRegex();
        /// <summary>
        /// Matches a run of spaces and control whitespace that holds at least one tab, newline,
        /// vertical tab, form feed or carriage return, so "a \t b" collapses to "a b" while plain
        /// double spaces stay untouched.
        /// </summary>
        private static readonly Regex ControlWhitespaceRegex = new(@"[ \t\n\v\f\r]*[\t\n\v\f\r][ \t\n\v\f\r]*");

        /// <summary>
        /// Entries carry the leading dot because HasExtension(string, HashSet) compares them
        /// against Path.GetExtension output.
        /// </summary>
        private static readonly HashSet<string> TranscriptExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".cms",
            ".mdb",
            ".xml"
        };

        private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            // Waveform / PCM
            ".wav", ".wave", ".aiff", ".aif", ".aifc", ".au", ".snd", ".caf",

            // MPEG family
            ".mp3", ".mp2", ".mp1", ".m2a", ".mpa",

            // AAC / MP4 audio
            ".aac", ".m4a", ".m4b", ".m4p",

            // Lossless
            ".flac", ".alac", ".ape", ".wv", ".tta",

            // Ogg
            ".oga", ".opus", ".spx",

            // Windows Media
            ".wma",

            // RealAudio
            ".ra",

            // Tracker formats
            ".mod", ".xm", ".s3m", ".it", ".mtm", ".umx",

            // MIDI / Embedded
            ".mid", ".midi", ".rmi", ".adx", ".brstm", ".bfstm", ".bcstm",

            // Video game streaming
            ".vgm", ".vgz",

            // AMR / Speech
            ".amr", ".awb", ".gsm", ".qcp", ".voc",

            // DTS / AC-3
            ".dts", ".dtshd", ".ac3", ".eac3", ".mlp", ".truehd", ".tak"
        };

        /// <summary>
        /// Builds one regex character class from a fixed set, the platform's invalid filename
        /// characters, the control characters 0x00 through 0x1F and 0x7F.
        /// </summary>
        private static Regex BuildInvalidFileRegex()
        {
            // “Common Control Characters” C0: https://unicode-explorer.com/articles/c0-control-codes

            // Start with a set of "easy" characters to verify.
            HashSet<char> extendedInvalidCharset = new(@"<>:""/\|?*");
            // Merge in the OS-specific invalid filename character set.
            extendedInvalidCharset.UnionWith(Path.GetInvalidFileNameChars());
            // Add C0 set for good measure.
            for (char ch = (char)0x00; ch < ' '; ch++)
            {
                extendedInvalidCharset.Add(ch);
            }
            // Add DEL as well.
            extendedInvalidCharset.Add((char)0x7F);

            StringBuilder sb = new("[");
            foreach (var ch in extendedInvalidCharset)
            {
                sb.Append("\\u").Append(((int)ch).ToString("X4"));
            }
            sb.Append(']');

            return new(sb.ToString());
        }

        /// <summary>
        /// Ensures a trailing directory separator is appended to the folder path if it is missing.
        /// </summary>
        public static string EnsureTrailingSeparator(string folderPath)
        {
            // Only appends if needed and only appends correct/OS-preferred slash sign.
            return Path.Combine(folderPath, "X").TrimEnd('X');
        }

        public static bool IsAbsolutePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)
                || path.IndexOfAny(Path.GetInvalidPathChars()) != -1
                || !Path.IsPathRooted(path))
            {
                return false;
            }

            string? pathRoot = Path.GetPathRoot(path)!;

            // A root of two characters or fewer other than "/" is drive-relative or root-relative,
            // such as "C:" from "C:foo" or "\" from "\foo", so the path is not absolute.
            if (pathRoot.Length <= 2 && pathRoot != "/")
            {
                return false;
            }

            // A root not starting with two backslashes, such as "C:\" or "/", is absolute; the
            // short-circuit keeps "/" from being indexed past its one character.
            if (pathRoot[0] != '\\' || pathRoot[1] != '\\')
            {
                return true;
            }

            // A UNC root counts only when it names a server and a share: "\\server\share" trims to
            // "server\share", which still holds a backslash.
            return pathRoot.Trim('\\').IndexOf('\\') != -1;
        }

        public static string? SanitizeFilename(string? filename, char replaceInvalidCharsWith = '_', bool allowSpacesBeforeAfter = false)
        {
            if (filename is null) return null;

            // Remove control whitespace (also tab etc).
            filename = ControlWhitespaceRegex.Replace(filename, " ");

            // Replace all invalid filename characters.
            filename = InvalidFileRegex.Replace(filename, new string(replaceInvalidCharsWith, 1));

            // Whitespace is collapsed before the invalid-character pass and trimming comes last,
            // so "\ta\tb?.txt" becomes " a b_.txt" and then "a b_.txt".
            if (!allowSpacesBeforeAfter)
            {
                filename = filename.Trim();
            }

            return filename;
        }

        /// <summary>
        /// Matches by suffix, so "song.MP3" matches "mp3" once the dot is added, and a multi-part
        /// value like ".tar.gz" can match; on a miss the other extensions go through the array
        /// overload.
        /// </summary>
        public static bool HasExtension(string path, string extension, params string[] moreExtensions)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            // Ensure extension starts with a dot.
            if (!extension.StartsWith('.')) extension = "." + extension;

            if (path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return HasExtension(path, moreExtensions.AsReadOnlyArray());
        }

        public static bool HasExtension(string path, IReadOnlyArray<string> extensions)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Each candidate gets a leading dot before the suffix test; an empty list returns
            // false.
            extensions = extensions.SelectToReadOnly(e => e.StartsWith('.') ? e : "." + e);
            return extensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
        }

        public static bool HasExtension(string path, HashSet<string> extensions)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Only the last extension is compared, and case handling comes from the set's
            // comparer; a path with no extension yields an empty string.
            var extension = Path.GetExtension(path);
            return extensions.Contains(extension);
        }

        /// <summary>
        /// A path with no folder part gives a null folder, which fails the blank check in the
        /// overload below.
        /// </summary>
        public static bool TryFindExistingPath(string originalAbsolutePath, out string foundAbsolutePath, IReadOnlyArray<string>? alternateFileExtensions)
        {
            return TryFindExistingPath(Path.GetFileName(originalAbsolutePath), Path.GetDirectoryName(originalAbsolutePath), out foundAbsolutePath, alternateFileExtensions);
        }

        public static bool TryFindExistingPath(string originalFilename, string searchFolder, out string foundAbsolutePath, IReadOnlyArray<string>? alternateFileExtensions)
        {
            if (string.IsNullOrWhiteSpace(searchFolder) || string.IsNullOrWhiteSpace(originalFilename))
            {
                foundAbsolutePath = string.Empty;
                return false;
            }

            var originalPath = Path.Combine(searchFolder, originalFilename);

            if (string.IsNullOrWhiteSpace(originalPath))
            {
                foundAbsolutePath = string.Empty;
                return false;
            }

            if (File.Exists(originalPath))
            {
                foundAbsolutePath = originalPath;
                return true;
            }

            // Each alternate replaces the extension and is checked with no further alternates, so
            // the first existing file in list order wins: "a.wav" with ["mp3", ".flac"] tries
            // a.wav, a.mp3, then a.flac.
            if (alternateFileExtensions is not null && alternateFileExtensions.Count > 0)
            {
                foreach (var ext in alternateFileExtensions)
                {
                    // First parameter of this internal call will never be empty or contain invalid path chars
                    // because it is being derived from an absolute path that has already been checked for correctness.
                    var checkFilter = TryFindExistingPath(Path.ChangeExtension(originalPath, ext), out foundAbsolutePath, null);

                    if (checkFilter)
                    {
                        return true;
                    }
                }
            }

            // On failure the out value is empty, never null.
            foundAbsolutePath = string.Empty;
            return false;
        }

        /// <summary>
        /// Results keep input and enumeration order with no duplicate removal, so a folder and a
        /// file inside it given together list that file twice.
        /// </summary>
        public static IReadOnlyArray<string> FindTranscriptImportSources(IReadOnlyArray<string> paths)
        {
            var found = new List<string>();

            // Check given paths for possible valid input sources.
            foreach (var path in paths)
            {
                FindTranscriptImportSources(path, found);
            }

            return found.AsReadOnlyArray();
        }

        /// <summary>
        /// Recurses depth-first into folders and adds any non-folder path whose extension matches,
        /// whether or not the file exists; the shared list carries results across calls.
        /// </summary>
        private static void FindTranscriptImportSources(string path, List<string> found, int maxResults = int.MaxValue)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    // Check folders for possible valid input sources.
                    foreach (var singlePath in Directory.EnumerateFileSystemEntries(path))
                    {
                        FindTranscriptImportSources(singlePath, found);

                        // Stops this folder's walk once the shared list reaches maxResults.
                        if (found.Count >= maxResults)
                        {
                            break;
                        }
                    }
                }
                catch (COMException)
                {
                    // shhh
                }
                catch (Exception ex) when (ex.Unwrap() is UnauthorizedAccessException)
                {
                    // shhh
                }

                // A folder that can't be read keeps the entries added before the exception and is
                // never itself tested as a file.
                return;
            }

            if (IsValidTranscriptImportSource(path))
            {
                found.Add(path);
            }
        }

        public static bool HasValidTranscriptImportSource(IReadOnlyArray<string> paths)
        {
            if (paths is null) return false;
            // Stops at the first path that holds a match.
            return paths.Any(HasValidTranscriptImportSource);
        }

        public static bool HasValidTranscriptImportSource(string path)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    // Check folders for possible valid input sources.
                    foreach (var singlePath in Directory.EnumerateFileSystemEntries(path))
                    {
                        // Returns at the first match found depth-first, so a tree is walked only
                        // until a hit.
                        if (HasValidTranscriptImportSource(singlePath))
                        {
                            return true;
                        }
                    }
                }
                catch (COMException)
                {
                    // shhh
                }
                catch (Exception ex) when (ex.Unwrap() is UnauthorizedAccessException)
                {
                    // shhh
                }

                // Reached when the folder holds no match or enumeration failed.
                return false;
            }

            return IsValidTranscriptImportSource(path);
        }

        public static bool IsAudioPath(string path)
        {
            return HasExtension(path, AudioExtensions);
        }

        public static bool IsValidTranscriptImportSource(string path)
        {
            return HasExtension(path, TranscriptExtensions);
        }
    }
}
