namespace OblaRo.Data;

using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using static OblaRo.Guard;

[ServiceRegistration(CreationPolicy.Instanced, typeof(IMdbReader))]
public class MdbReader : Disposable, IMdbReader
{
    private const string MdbExportOutputFilename = "out.csv";

    /// <summary>
    /// Serializes EnsureOpen, so only one caller creates the temp folder and runs the export; the
    /// rest of Read runs outside this lock.
    /// </summary>
    protected readonly object SyncLock = new();

    private string[] InputFieldNames { get; set; } = new string[] { };
    private IReadOnlyList<string> OutputFieldNames { get; set; } = new string[] { };

    /// <summary>
    /// For each input field, gets the index of its equivalent output field
    /// </summary>
    private int[] OutputFieldIndices { get; set; } = new int[] { };

    /// <summary>
    /// Holds the current row, one string per requested output field, and is sized in Open.
    /// </summary>
    private string[] Current { get; set; } = new string[] { };

    public string Path { get; private set; } = string.Empty;
    public string TableName { get; private set; } = string.Empty;

    public MdbReader(IFileManager fileManager)
    {
        FileManager = fileManager;
    }

    /// <summary>
    /// Opens the specified table from the Access database and reads the 
    /// specified fields.
    /// </summary>
    public void Open(string mdbPath, string tableName, IReadOnlyList<string> fieldNames)
    {
        // Nothing is exported here; the work happens on the first Read, and calling Open again
        // after an export does not re-export until Close has reset Folder.
        TableName = tableName;
        Path = mdbPath;
        OutputFieldNames = fieldNames;
        Current = new string[fieldNames.Count];
    }

    public void Close()
    {
        // Clearing the properties first makes IsClosed true and makes the next Read run the export
        // in EnsureOpen again.
        var folder = Folder;
        var parser = Parser;

        Folder = null;
        Parser = null;

        parser?.Dispose();

        folder?.Dispose();
    }

    public bool NextResult()
    {
        // Advances to the next row rather than to another result set, since the reader only ever
        // exposes one table.
        return Read();
    }

    public bool Read()
    {
        EnsureOpen();

        var parser = Parser;

        if (parser == null || parser.EndOfData)
            return false;

        // Each slot is cleared below before filling, so requested fields that the exported header
        // lacks read as empty instead of keeping the previous row's value.
        var currentRow = parser.ReadFields();

        if (currentRow == null)
            return false;

        // Reset
        for (int i = 0; i < Current.Length; i++)
            Current[i] = string.Empty;

        // Read every field
        for (int inputFieldIndex = 0; inputFieldIndex < InputFieldNames.Length; inputFieldIndex++)
        {
            var outputFieldIndex = OutputFieldIndices[inputFieldIndex];

            if (outputFieldIndex >= 0)
                Current[outputFieldIndex] = (DecodeEncodedNonAsciiCharacters(currentRow[inputFieldIndex]?.Replace(@"\u0092", "’")) ?? string.Empty);
        }

        return true;
    }

    public string GetName(int i)
    {
        return OutputFieldNames[i];
    }

    public DataTable? GetSchemaTable()
    {
        throw new NotSupportedException();
    }

    public string GetDataTypeName(int i)
    {
        throw new NotSupportedException();
    }

    public Type GetFieldType(int i)
    {
        throw new NotSupportedException();
    }

    public object GetValue(int i)
    {
        throw new NotSupportedException();
    }

    public int GetValues(object[] values)
    {
        throw new NotSupportedException();
    }

    public byte GetByte(int i)
    {
        throw new NotSupportedException();
    }

    public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length)
    {
        // Binary columns arrive as hex text because of the --bin=hex export option. With a null
        // buffer or nothing left, the method returns the number of bytes remaining after
        // fieldOffset; e.g. 0A1BFF with fieldOffset 1 gives 2, and a copy then writes 1B and FF
        // and returns 2.
        var hexString = Current[i];

        var actualLength = Math.Max(0, hexString.Length / 2 - fieldOffset);

        if (buffer is null || actualLength == 0)
            return actualLength;

        // The offset is doubled into a hex position, so values above int.MaxValue / 2 would
        // overflow the int cast.
        var isFieldOffsetTooLarge = fieldOffset > int.MaxValue / 2;
        IsFalse(isFieldOffsetTooLarge, priorityIfFail: LogLevel.Error);

        // Get the HEX physical offset.
        var hexOffset = (int)(fieldOffset * 2);

        // This is untrusted data, must be handled without error
        IsBetween(0, hexString.Length - 1, hexOffset, priorityIfFail: LogLevel.Error);

        // Likewise, we need to know we cannot return more bytes than
        // we got to make this library safe.
        var isBufferLongEnough = bufferoffset + length <= buffer.Length;
        IsTrue(isBufferLongEnough, priorityIfFail: LogLevel.Error);

        // Start at the offset
        var stringOffset = hexOffset;
        // The loop stops at the end of the hex text, the end of the buffer or after length bytes,
        // whichever comes first, and ignores an odd trailing character.
        var bufferPosition = bufferoffset;

        // Two hex characters make up one byte, so we count forwards by 2
        while (stringOffset <= hexString.Length - 2 && bufferPosition < buffer.Length && bufferPosition < bufferoffset + length)
        {
            // Read the hexidecimal pair of the string that represents a byte
            var fieldByte = Convert.ToByte(hexString.Substring(stringOffset, 2), 16);

            // Serialize to the buffer
            buffer[bufferPosition] = fieldByte;

            // Next string/buffer position
            stringOffset += 2;
            bufferPosition++;
        }

        return bufferPosition - bufferoffset; // Return # of bytes written
    }

    public char GetChar(int i)
    {
        throw new NotSupportedException();
    }

    public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
    {
        throw new NotSupportedException();
    }

    public Guid GetGuid(int i)
    {
        throw new NotSupportedException();
    }

    public IDataReader? GetData(int i)
    {
        throw new NotSupportedException();
    }

    public int GetOrdinal(string name)
    {
        // The lookup ignores case, matching how EnsureOpen maps header names.
        return OutputFieldNames.IndexOf(name, StringComparer.OrdinalIgnoreCase);
    }

    public bool GetBoolean(int i)
    {
        // Only the exact text 1 counts as true; any other value, including empty or the word true,
        // is false.
        return GetString(i) == "1";
    }

    public short GetInt16(int i)
    {
        // The numeric getters return zero for empty or unparsable text rather than throwing, and
        // parse using the current culture.
        if (!short.TryParse(Current[i], out short value))
            return 0;

        return value;
    }

    public int GetInt32(int i)
    {
        if (!int.TryParse(Current[i], out int value))
            return 0;

        return value;
    }

    public long GetInt64(int i)
    {
        if (!long.TryParse(Current[i], out long value))
            return 0;

        return value;
    }

    public float GetFloat(int i)
    {
        if (!float.TryParse(Current[i], out float value))
            return 0;

        return value;
    }

    public double GetDouble(int i)
    {
        if (!double.TryParse(Current[i], out double value))
            return 0;

        return value;
    }

    public string GetString(int i)
    {
        return Current[i];
    }

    public decimal GetDecimal(int i)
    {
        if (!decimal.TryParse(Current[i], out decimal value))
            return decimal.Zero;

        return value;
    }

    public DateTime GetDateTime(int i)
    {
        // Dates are parsed with the invariant culture, and unparsable text yields the default
        // DateTime.
        if (!DateTime.TryParse(Current[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
            return default;

        return value;
    }

    public bool IsDBNull(int i)
    {
        // Null and empty fields cannot be told apart, because Read stores both as empty strings.
        return string.IsNullOrEmpty(Current[i]);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            Close();
        }
    }

    private void EnsureOpen()
    {
        // The Folder check and the whole export both run while SyncLock is held.
        using var temp = TimedLocker.Lock(SyncLock);

        if (IsDisposed)
            throw new InvalidOperationException();

        // A non-null Folder means the export has already run since the last Close.
        if (Folder != null)
            return;

        // Create temp directory
        Folder = new(FileManager);

        // Export the entire mdb file into a single folder
        ExportDatabase();

        // Read the single csv
        Parser = new(ExportPath, Encoding.Default)
        {
            Delimiters = [","],
            TrimWhiteSpace = false
        };

        // Grab the list of field names;
        if (!Parser.EndOfData)
        {
            // The first CSV row is the exported header.
            InputFieldNames = Parser.ReadFields() ?? [];

            OutputFieldIndices = new int[InputFieldNames.Length];

            // Each header name is matched case-insensitively to a requested field; e.g. requested
            // Name, Id and header ID,Other,NAME give indices 1, -1, 0, so Read skips Other.
            for (var inputFieldIndex = 0; inputFieldIndex < InputFieldNames.Length; inputFieldIndex++)
                OutputFieldIndices[inputFieldIndex] = OutputFieldNames.IndexOf(InputFieldNames[inputFieldIndex], StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Exports the database to a temp folder in CSV format
    /// that we can then read.
    /// </summary>
    private void ExportDatabase()
    {
        // The exporter is taken from an architecture-named folder under the install folder.
        var exePath = System.IO.Path.Combine(FileManager.Paths.InstallFolder, "mdb-export-" + Globals.Platform.Runtime.GetArchitectureName(true), "mdb-export");

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            CreateNoWindow = true,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            StandardOutputEncoding = Encoding.UTF8,
        };

        // --bin=hex makes binary columns come out as hex text, which GetBytes converts back into
        // bytes.
        startInfo.ArgumentList.Add("--bin=hex");
        startInfo.ArgumentList.Add(Path);
        startInfo.ArgumentList.Add(TableName);

        var folder = Folder?.Path;

        if (folder != null)
            startInfo.WorkingDirectory = folder;

        startInfo.EnvironmentVariables.Add("MDBICONV", "UTF-8");
        startInfo.EnvironmentVariables.Add("MDB_JET3_CHARSET", "UTF-8");

        try
        {
            using var process = Process.Start(startInfo);

            using (var writer = new StreamWriter(ExportPath, false, Encoding.Default))
            {
                // Output is copied line by line into out.csv rather than parsed directly, and
                // standard output is drained fully before WaitForExit.
                while (process!.StandardOutput.ReadLine() is string line)
                {
                    // We must escape extended characters into \uXXXX so that 
                    // they don't get lost as data is transformed. Notes:
                    //
                    // - We use a C-sharp supported escape sequence
                    // - Not all output is directed immediately into mdb.csv, so all
                    //   this casting and encoding is necessary until that transition
                    //   happens.
                    var safeLine = EncodeNonAsciiCharacters(line);
                    writer.WriteLine(safeLine);
                }
            }

            process.WaitForExit();

            // Exit codes 0 and 1 both count as success; any other code is logged and rethrown by
            // the catch below.
            if (process.ExitCode != 0 && process.ExitCode != 1)
                throw new Exception("Export failed with code " + process.ExitCode);
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
            throw;
        }
    }

    private static string EncodeNonAsciiCharacters(string value)
    {
        var result = new StringBuilder();

        foreach (char c in value)
        {
            if (c > 127)
            {
                // This character is too big for ASCII
                var encodedValue = "\\u" + ((int)c).ToString("x4");
                result.Append(encodedValue);
            }
            else
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    private static string? DecodeEncodedNonAsciiCharacters(string? value)
    {
        if (String.IsNullOrEmpty(value))
        {
            return value;
        }
        return Regex.Replace(
            value,
            @"\\u(?<Value>[a-zA-Z0-9]{4})",
            m =>
            {
                try
                {
                    return ((char)int.Parse(m.Groups["Value"].Value, NumberStyles.HexNumber)).ToString();
                }
                catch (FormatException)
                {
                    return (m.Groups["Value"].Value);
                }
            });
    }

    private TextFieldParser? Parser { get; set; }
    /// <summary>
    /// Empty until a temp folder exists.
    /// </summary>
    private string ExportPath => Folder?.Path is string folder ? System.IO.Path.Combine(folder, MdbExportOutputFilename) : string.Empty;
    private TempFolder? Folder { get; set; }
    public IFileManager FileManager { get; }

    public int Depth => throw new NotSupportedException();
    /// <summary>
    /// True before the first Read and after Close.
    /// </summary>
    public bool IsClosed => Folder == null;
    public int RecordsAffected => throw new NotSupportedException();
    public int FieldCount => OutputFieldNames.Count;
    public object this[string name] => Current[GetOrdinal(name)];
    public object this[int i] => Current[i];
}
