/*
 * Writes tables into an Access database in four steps. Each MdbTableData is serialized to a CSV
 * file in a temporary folder, and the template database is then copied over the output path. An
 * external 32-bit import tool is run with the output path plus one name/CSV argument pair per
 * table. Its standard output is read to the end before waiting for exit, exit codes 0 and 1 are
 * both accepted, and the temporary folder is disposed whether the import succeeds or throws.
 */
namespace OblaRo.Data;

using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using OblaRo.IO;

[ServiceRegistration(CreationPolicy.Instanced, typeof(IMdbWriter))]
public class JetMdbWriter : IMdbWriter
{
    private readonly IFileManager _fileManager;

    public JetMdbWriter(IFileManager fileManager)
    {
        _fileManager = fileManager;
    }

    public async Task Write(string templateMdbPath, string outputMdbPath, IReadOnlyList<MdbTableData> tables, CancellationToken token = default)
    {
        var temp = new TempFolder(_fileManager);

        try
        {
            List<string> args = new();

            // Add the mdb path
            args.Add("--mdb");
            args.Add(outputMdbPath);

            // Add each table
            foreach (MdbTableData table in tables)
            {
                var csvPath = temp.GetFirstAvailableFilePath(table.TableName.ToLowerInvariant() + ".csv");
                // All CSV files are written before the template is copied, so a cancellation or
                // write failure here leaves any existing output file untouched.
                await File.WriteAllTextAsync(csvPath, BuildCsv(table), token);
                args.Add("--" + table.TableName);
                args.Add(csvPath);
            }

            // Copy the template file
            File.Copy(templateMdbPath, outputMdbPath, overwrite: true);

            // This particular import tool requires a 32-bit application
            var exePath = Path.Combine(_fileManager.Paths.GetLibraryPath("mdb-import-x86"), "oc-mdb-import.exe");

            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                CreateNoWindow = true,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                RedirectStandardError = false,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                StandardOutputEncoding = Encoding.UTF8
            };

            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);

            // These variables are set only for the child process and tell it to treat text as
            // UTF-8.
            startInfo.EnvironmentVariables.Add("MDBICONV", "UTF-8");
            startInfo.EnvironmentVariables.Add("MDB_JET3_CHARSET", "UTF-8");

            try
            {
                using var process = Process.Start(startInfo);

                // Reading standard output to the end before WaitForExit keeps the child from
                // blocking on a full output pipe.
                await process!.StandardOutput.ReadToEndAsync();
                process.WaitForExit();

                if (process.ExitCode != 0 && process.ExitCode != 1)
                    throw new Exception("Export failed with code " + process.ExitCode);
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
                throw;
            }
        }
        finally
        {
            // Make sure the temp folder is deleted after we've either
            // succeeded or failed.
            temp.Dispose();
        }
    }

    private static string BuildCsv(MdbTableData table)
    {
        var csv = new StringBuilder();

        // Header names are joined as they are, without quoting, while every row value goes through
        // PrepareStringForCSV.
        csv.AppendJoin(',', table.ColumnNames);
        csv.AppendLine();

        foreach (var row in table.Rows)
        {
            csv.AppendJoin(',', row.Select(PrepareStringForCSV));
            csv.AppendLine();
        }

        return csv.ToString();
    }

    /// <summary>
    /// Null becomes an empty unquoted field, while any other value is wrapped in quotes with inner
    /// quotes doubled, e.g. say "hi" becomes "say ""hi""", so commas and quotes inside values stay
    /// within one field.
    /// </summary>
    private static string PrepareStringForCSV(string? input)
    {
        if (input == null)
            return string.Empty;

        if (input.Contains('\"'))
            input = input.Replace("\"", "\"\"");

        return "\"" + input + "\"";
    }
}
