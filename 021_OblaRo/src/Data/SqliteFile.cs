using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OblaRo.Data;

/// <summary>A look at a SQLite database file on disk.</summary>
/// <remarks>
/// Used to catch a database file that is not really a database at all and to refuse a copy that did not
/// come through intact. No library is involved; the header is the file format's own
/// (https://www.sqlite.org/fileformat.html#the_database_header).
/// </remarks>
/// <seealso href="https://www.sqlite.org/fileformat.html#the_database_header">SQLite file format — the database header</seealso>
public static class SqliteFile
{
    /// <summary>The sidecar files SQLite keeps next to a database, by the suffix they end with.</summary>
    public static readonly IReadOnlyList<string> SidecarSuffixes = ["-journal", "-wal", "-shm"];

    /// <summary>
    /// Declared before Magic yet still filled correctly, because a const is compiled into the
    /// initializer rather than read from a field at run time. The 16 bytes include the trailing
    /// NUL.
    /// </summary>
    private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes(Magic);
    public const string Magic = "SQLite format 3\0";
    public const int HeaderLength = 100;

    /// <summary>Deletes the sidecar files a database file has, ignoring any that are not there.</summary>
    /// <param name="databasePath">The database file whose sidecars are to be deleted.</param>
    /// <returns>The file names that were deleted (just the names, not the full paths).</returns>
    /// <remarks>
    /// The database file itself is left alone.
    /// </remarks>
    public static IReadOnlyList<string> DeleteSidecars(string databasePath)
    {
        var deleted = new List<string>();
        foreach (string suffix in SidecarSuffixes)
        {
            string path = databasePath + suffix;
            if (!File.Exists(path)) continue;
            // Clears read-only and similar attributes first, since File.Delete fails on a
            // read-only file on Windows.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            // Only the file name is recorded, so the returned list can be shown without exposing
            // the directory.
            deleted.Add(Path.GetFileName(path));
        }
        return deleted;
    }

    /// <summary>Asks whether a file on disk is a SQLite database with a usable header.</summary>
    /// <param name="path">The file to check.</param>
    /// <returns>
    /// <see langword="null"/> if the file is a database, otherwise a short phrase describing what is wrong
    /// with it.
    /// </returns>
    /// <remarks>
    /// Reads the first 100 bytes and nothing else. Opens the file for reading only and never locks or
    /// otherwise touches it. Does not check anything inside the file beyond its header.
    /// </remarks>
    public static string? CheckHeader(string path)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(path);
            if (!info.Exists) return "the file does not exist";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers an empty path or one with invalid characters, which
            // FileInfo rejects on construction.
            return "the file could not be read (" + ex.Message + ")";
        }

        // Checked before opening so a short file gets a message giving its real length rather than
        // a partial-read count.
        if (info.Length < HeaderLength)
        {
            return "the file is " + info.Length + " bytes long; a database starts with a "
                + HeaderLength + "-byte header";
        }

        var header = new byte[HeaderLength];
        try
        {
            // Sharing read, write and delete lets the header be read while SQLite or another
            // process still holds the file open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var read = 0;
            // Read may return fewer bytes than asked for, so it loops until all 100 arrive or the
            // stream ends.
            while (read < HeaderLength)
            {
                int n = stream.Read(header, read, HeaderLength - read);
                if (n <= 0)
                {
                    return "only " + read + " of the " + HeaderLength + " header bytes could be read";
                }
                read += n;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "the file could not be read (" + ex.Message + ")";
        }

        return CheckHeader(header, info.Length);
    }

    /// <summary>Checks a header the caller has already read.</summary>
    /// <remarks>
    /// <paramref name="header"/> must contain at least the first 100 bytes of the file.
    /// <paramref name="fileLength"/> is used to check that the page size recorded in the header is one
    /// that could actually have been written given how long the file is.
    /// </remarks>
    public static string? CheckHeader(ReadOnlySpan<byte> header, long fileLength)
    {
        if (header.Length < HeaderLength)
        {
            return "only " + header.Length + " of the " + HeaderLength + " header bytes are present";
        }

        // On a mismatch an all-zero header is reported separately, because a file of zeros and a
        // file of other content call for different messages.
        if (!header[..MagicBytes.Length].SequenceEqual(MagicBytes))
        {
            return IsAllZero(header)
                ? "the file starts with zeros instead of the SQLite header"
                : "the file does not start with the SQLite header";
        }

        // Bytes 16-17: page size as a big-endian integer, or 1 for 65536.
        int pageSize = (header[16] << 8) | header[17];
        // The stored value 1 stands for 65536, which does not fit in two bytes; 0x10 0x00 reads as
        // 4096.
        if (pageSize == 1) pageSize = 65536;
        // A power of two has a single bit set, so pageSize & (pageSize - 1) is zero only for
        // values such as 512, 1024 or 4096.
        if (pageSize < 512 || pageSize > 65536 || (pageSize & (pageSize - 1)) != 0)
        {
            return "the header has an invalid page size (" + pageSize + ")";
        }

        // Bytes 18-19: file format read/write version, 1 or 2.
        if (header[18] > 2 || header[19] > 2)
        {
            return "the header has an unknown file format version ("
                + header[18] + "/" + header[19] + ")";
        }

        // Bytes 21-23: maximum and minimum embedded payload fractions and leaf payload fraction,
        // which must be 64, 32 and 32.
        if (header[21] != 64 || header[22] != 32 || header[23] != 32)
        {
            return "the header has invalid payload fractions";
        }

        // A file holding at least one page is required, so a 100-byte header on a 4096-byte page
        // size is refused.
        if (fileLength < pageSize)
        {
            return "the file is " + fileLength + " bytes long, less than one " + pageSize + "-byte page";
        }

        return null;
    }

    /// <summary>Byte-compares a file against the file it was copied from.</summary>
    /// <param name="sourcePath">The file the copy was made from.</param>
    /// <param name="copyPath">The copy.</param>
    /// <returns>
    /// <see langword="null"/> if the two are the same length and byte for byte identical, otherwise a
    /// short phrase saying what was found.
    /// </returns>
    public static string? CheckCopy(string sourcePath, string copyPath)
    {
        try
        {
            using FileStream source = new(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using FileStream copy = new(copyPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // Lengths are compared first so a truncated copy is reported by size before any bytes
            // are read.
            if (source.Length != copy.Length)
            {
                return "the copy is " + copy.Length.ToString("N0") + " bytes long and the file it was copied from is "
                    + source.Length.ToString("N0");
            }

            var sourceBuffer = new byte[64 * 1024];
            var copyBuffer = new byte[sourceBuffer.Length];
            long pos = 0;
            while (true)
            {
                // With throwOnEndOfStream false, ReadAtLeast fills the whole buffer unless the end
                // is reached, so both streams advance in step and equal counts mean equal
                // positions.
                int na = source.ReadAtLeast(sourceBuffer, sourceBuffer.Length, false);
                int nb = copy.ReadAtLeast(copyBuffer, copyBuffer.Length, false);
                // A shorter read from the copy means it ended early, for example because it shrank
                // after its length was checked.
                if (na != nb)
                {
                    return "only " + (pos + nb).ToString("N0") + " of the copy's " + source.Length.ToString("N0")
                        + " bytes could be read";
                }
                // Both streams reached their end together with every earlier block matching.
                if (na == 0) return null;
                // CommonPrefixLength gives the first differing offset within the block; adding pos
                // turns it into a file offset.
                int same = sourceBuffer.AsSpan(0, na).CommonPrefixLength(copyBuffer.AsSpan(0, na));
                if (same != na)
                {
                    return "the copy differs from the file it was copied from at byte "
                        + (pos + same).ToString("N0");
                }
                pos += na;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "the copy could not be read back (" + ex.Message + ")";
        }
    }

    static bool IsAllZero(ReadOnlySpan<byte> bytes)
    {
        foreach (byte b in bytes)
        {
            if (b != 0) return false;
        }
        return true;
    }
}
