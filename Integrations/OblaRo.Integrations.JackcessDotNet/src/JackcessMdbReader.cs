namespace OblaRo.Data;

using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;
using OblaRo.IO;

/// <summary>
/// Reads one Access table row by row through mdbtools' mdb-export, found on the PATH (Debian's
/// mdbtools package). The table's CSV is parsed as the tool writes it, with binary fields as hex
/// and dates in ISO form. Fields are read by the names given to Open, ignoring case; a field the
/// table lacks, like an empty one, reads as DBNull.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMdbReader))]
public class JackcessMdbReader : Disposable, IMdbReader
{
    private const string ExportTool = "mdb-export";

    private IReadOnlyList<string> _fieldNames = [];

    /// <summary>
    /// For each requested field, its column in the export, or -1 when the table lacks it.
    /// </summary>
    private int[] _columns = [];

    private string[] _current = [];
    private Process? _process;
    private TextFieldParser? _parser;

    public JackcessMdbReader(IFileManager fileManager)
    {
        FileManager = fileManager;
    }

    public IFileManager FileManager { get; }
    public string Path { get; private set; } = string.Empty;
    public string TableName { get; private set; } = string.Empty;

    /// <summary>
    /// Names the table and fields; the export starts on the first Read.
    /// </summary>
    public void Open(string mdbPath, string tableName, IReadOnlyList<string> fieldNames)
    {
        Close();
        Path = mdbPath;
        TableName = tableName;
        _fieldNames = fieldNames;
        _current = new string[fieldNames.Count];
    }

    public bool Read()
    {
        ThrowIfDisposed();

        var parser = _parser ?? StartExport();

        if (parser.EndOfData)
        {
            _process!.WaitForExit();

            // mdb-export exits with 1 when it can't open the file or the table.
            if (_process.ExitCode != 0)
                throw new IOException($"{Path} could not be read: {ExportTool} failed with code {_process.ExitCode} on table {TableName}.");

            return false;
        }

        var row = parser.ReadFields() ?? [];
        for (var i = 0; i < _columns.Length; i++)
            _current[i] = _columns[i] >= 0 && _columns[i] < row.Length ? row[_columns[i]] : string.Empty;

        return true;
    }

    public bool NextResult() => false;

    public void Close()
    {
        var parser = _parser;
        var process = _process;
        _parser = null;
        _process = null;

        parser?.Close();

        if (process != null)
        {
            // A table closed before its last row leaves the tool writing; it is stopped.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }

    private TextFieldParser StartExport()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = ExportTool,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };

        startInfo.ArgumentList.Add("--bin=hex");
        startInfo.ArgumentList.Add("--date-format=%Y-%m-%d");
        startInfo.ArgumentList.Add("--datetime-format=%Y-%m-%d %H:%M:%S");
        startInfo.ArgumentList.Add(Path);
        startInfo.ArgumentList.Add(TableName);
        startInfo.Environment["MDBICONV"] = "UTF-8";
        startInfo.Environment["MDB_JET3_CHARSET"] = "UTF-8";

        _process = Process.Start(startInfo) ?? throw new IOException($"{ExportTool} could not be started.");
        _parser = new TextFieldParser(_process.StandardOutput)
        {
            Delimiters = [","],
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };

        // The first row names the table's columns.
        var header = _parser.EndOfData ? [] : _parser.ReadFields() ?? [];
        _columns = _fieldNames
            .Select(name => Array.FindIndex(header, column => string.Equals(column, name, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

        return _parser;
    }

    public string GetName(int i) => _fieldNames[i];

    public int GetOrdinal(string name)
    {
        for (var i = 0; i < _fieldNames.Count; i++)
        {
            if (string.Equals(_fieldNames[i], name, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    public bool IsDBNull(int i) => string.IsNullOrEmpty(_current[i]);

    public string GetString(int i) => _current[i];

    public object GetValue(int i) => IsDBNull(i) ? DBNull.Value : _current[i];

    public int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
            values[i] = GetValue(i);
        return count;
    }

    public Type GetFieldType(int i) => typeof(string);

    /// <summary>
    /// Booleans are exported as 1 and 0.
    /// </summary>
    public bool GetBoolean(int i) => _current[i] == "1";

    /// <summary>
    /// Numbers are exported in the invariant format; empty or unparsable text reads as 0.
    /// </summary>
    public byte GetByte(int i) => byte.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public short GetInt16(int i) => short.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public int GetInt32(int i) => int.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public long GetInt64(int i) => long.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public float GetFloat(int i) => float.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public double GetDouble(int i) => double.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public decimal GetDecimal(int i) => decimal.TryParse(_current[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : default;

    public DateTime GetDateTime(int i) => DateTime.TryParse(_current[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : default;

    /// <summary>
    /// The field holds hex text, two characters a byte. With no buffer, the result is the number
    /// of bytes after <paramref name="fieldOffset"/>.
    /// </summary>
    public long GetBytes(int i, long fieldOffset, byte[]? buffer, int bufferoffset, int length)
    {
        var bytes = Convert.FromHexString(_current[i]);
        var available = Math.Max(0, bytes.Length - fieldOffset);

        if (buffer is null || available == 0)
            return available;

        var count = (int)Math.Min(available, Math.Min(length, buffer.Length - bufferoffset));
        Array.Copy(bytes, fieldOffset, buffer, bufferoffset, count);
        return count;
    }

    public char GetChar(int i) => throw new NotSupportedException();

    public long GetChars(int i, long fieldoffset, char[]? buffer, int bufferoffset, int length) => throw new NotSupportedException();

    public Guid GetGuid(int i) => throw new NotSupportedException();

    public IDataReader GetData(int i) => throw new NotSupportedException();

    public string GetDataTypeName(int i) => throw new NotSupportedException();

    public DataTable? GetSchemaTable() => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
            Close();
    }

    public int Depth => 0;
    public bool IsClosed => _parser == null;
    public int RecordsAffected => -1;
    public int FieldCount => _fieldNames.Count;
    public object this[string name] => GetValue(GetOrdinal(name));
    public object this[int i] => GetValue(i);
}
