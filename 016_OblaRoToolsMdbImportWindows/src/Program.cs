/*
 * Copies rows from up to three CSV files into the Access tables Info, MPEGS and Main through one
 * Jet OLE DB connection. Main parses the arguments, opens the MDB, and passes each given, existing
 * CSV to ImportCsvIntoTable. That method reads the table's columns, matches the CSV header names
 * to them ignoring case, and builds one parameterized INSERT. It runs that INSERT for each data
 * line inside a single transaction per table. Exit codes are 0 for success or help, 2 for a
 * missing MDB file and 3 for any exception that reaches Main.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;

namespace OblaRo.Tools.MdbImport.Windows
{
    internal class Program
    {
        /// <summary>
        /// Returns the process exit code; nothing is written to the MDB unless the file exists and
        /// at least one table option points to an existing CSV.
        /// </summary>
        private static int Main(string[] args)
        {
            // Help is checked before ParseArgs, so running with no arguments shows usage instead
            // of throwing for a missing --mdb; a value spelled "-h" anywhere also triggers help.
            if (args.Length == 0 || ArgsHasFlag(args, "--help") || ArgsHasFlag(args, "-h"))
            {
                ShowUsage();
                return 0;
            }

            try
            {
                // A missing --mdb makes ParseArgs throw ArgumentException, which the catch below
                // turns into exit code 3.
                var parsed = ParseArgs(args);

                if (!File.Exists(parsed.MdbPath))
                {
                    Console.Error.WriteLine($"ERROR: MDB file not found: {parsed.MdbPath}");
                    return 2;
                }

                // The usage text asks for an x86 build so this Jet 4.0 provider can be used.
                string connStr = $"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={parsed.MdbPath};Persist Security Info=False;";
                using (var conn = new OleDbConnection(connStr))
                {
                    conn.Open();
                    Console.WriteLine($"Opened MDB: {parsed.MdbPath}");

                    // Tables are always processed in this fixed order, whatever order the options
                    // were given in.
                    var tasks = new List<TableTask>
                    {
                        new TableTask("Info", parsed.InfoCsv),
                        new TableTask("MPEGS", parsed.MpegsCsv),
                        new TableTask("Main", parsed.MainCsv)
                    };

                    foreach (var task in tasks)
                    {
                        // An absent option leaves the path null and the table is skipped silently;
                        // a missing file only logs SKIP and does not change the exit code.
                        if (string.IsNullOrEmpty(task.CsvPath))
                            continue;

                        if (!File.Exists(task.CsvPath))
                        {
                            Console.Error.WriteLine($"SKIP: CSV not found for table {task.TableName}: {task.CsvPath}");
                            continue;
                        }

                        Console.WriteLine($"Processing table '{task.TableName}' from CSV '{task.CsvPath}'...");
                        // Each table commits its own transaction, so if a later table throws,
                        // earlier tables keep their rows even though the exit code is 3.
                        int inserted = ImportCsvIntoTable(conn, task.TableName, task.CsvPath);
                        Console.WriteLine($"Finished table '{task.TableName}': {inserted} rows inserted.\n");
                    }

                    conn.Close();
                }

                Console.WriteLine("All done.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Fatal error: " + ex);
                return 3;
            }
        }

        private static void ShowUsage()
        {
            Console.WriteLine(
@"galvedex-import — import CSVs into MDB (Access) tables (one row at a time).

Usage:
 galvedex-import.exe --mdb <path-to-db.mdb> [--Info <info.csv>] [--MPEGS <mpegs.csv>] [--Main <main.csv>]

Important:
  - Build/Run as x86 so Jet OLEDB can be used.
  - CSV expected with header row containing column names that match table columns.
  - Extra CSV columns not in table will be skipped.

Examples:
  Run:
    galvedex-import.exe --mdb C:\data\mydb.mdb --Info C:\csv\info.csv --MPEGS C:\csv\mpegs.csv --Main C:\csv\main.csv
");
        }

        // --- Arg parsing ---
        private class ParsedArgs
        {
            /// <summary>
            /// Required; the three CSV paths stay null when their option is absent.
            /// </summary>
            public string MdbPath;
            public string InfoCsv;
            public string MpegsCsv;
            public string MainCsv;
        }

        /// <summary>
        /// Pairs a target table name with the CSV path to load into it; a null path means skip.
        /// </summary>
        private class TableTask
        {
            public string TableName;
            public string CsvPath;

            public TableTask(string tableName, string csvPath)
            {
                TableName = tableName;
                CsvPath = csvPath;
            }
        }

        /// <summary>
        /// Option names match ignoring case and take the next argument as their value. For example,
        /// "db.mdb --info a.csv" gives MdbPath "db.mdb" and InfoCsv "a.csv". A later repeat of an
        /// option overrides an earlier one, and an option given as the last argument with no value
        /// is ignored.
        /// </summary>
        private static ParsedArgs ParseArgs(string[] args)
        {
            string mdb = null, infoCsv = null, mpegsCsv = null, mainCsv = null;
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (a.Equals("--mdb", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) mdb = args[++i];
                else if (a.Equals("--Info", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) infoCsv = args[++i];
                else if (a.Equals("--MPEGS", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) mpegsCsv = args[++i];
                else if (a.Equals("--Main", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) mainCsv = args[++i];
                else if (mdb == null && !a.StartsWith("--"))
                {
                    // allow a single plain mdb arg
                    mdb = a;
                }
                else
                {
                    // ignore unknown
                }
            }

            // An empty string counts as missing as well.
            if (string.IsNullOrEmpty(mdb)) throw new ArgumentException("Missing --mdb <path>");

            return new ParsedArgs { MdbPath = mdb, InfoCsv = infoCsv, MpegsCsv = mpegsCsv, MainCsv = mainCsv };
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case, so "--helpme" is not a help flag.
        /// </summary>
        private static bool ArgsHasFlag(string[] args, string flag)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // --- Helpers ---
        private static List<string> GetTableColumns(OleDbConnection conn, string tableName)
        {
            // Column discovery tries the reader's schema table first and falls back to the
            // connection's Columns collection; an empty result means the caller imports nothing.
            var cols = new List<string>();

            // Use schema column metadata via a quick command to get columns for the table.
            // Use SELECT * FROM [table] WHERE 1=0 and read Fields from OleDbDataReader.GetSchemaTable()
            using (var cmd = conn.CreateCommand())
            {
                // WHERE 1=0 with SchemaOnly returns column metadata without reading any rows; a
                // nonexistent table makes ExecuteReader throw rather than return an empty list.
                cmd.CommandText = $"SELECT * FROM [{tableName}] WHERE 1=0";
                using (var rdr = cmd.ExecuteReader(CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo))
                {
                    DataTable schemaTable = rdr.GetSchemaTable();
                    if (schemaTable != null)
                    {
                        foreach (DataRow row in schemaTable.Rows)
                        {
                            var colName = row["ColumnName"]?.ToString();
                            if (!string.IsNullOrEmpty(colName))
                                cols.Add(colName);
                        }
                    }
                }
            }

            // Fallback: if schema didn't return, try the Columns schema collection
            if (cols.Count == 0)
            {
                // The Columns restrictions are catalog, schema, table and column, so only slot 2
                // is set to filter by table name.
                var restrictions = new string[4];
                restrictions[2] = tableName;
                var schema = conn.GetSchema("Columns", restrictions);
                foreach (DataRow row in schema.Rows)
                {
                    var colName = row["COLUMN_NAME"]?.ToString();
                    if (!string.IsNullOrEmpty(colName))
                        cols.Add(colName);
                }
            }

            return cols;
        }

        private static int ImportCsvIntoTable(OleDbConnection conn, string tableName, string csvPath)
        {
            // Returns the number of rows for which the INSERT reported exactly one affected row;
            // it returns 0 when no columns are found, the CSV is empty or no header name matches.
            var tableCols = GetTableColumns(conn, tableName);
            if (tableCols.Count == 0)
            {
                Console.Error.WriteLine($"ERROR: Could not discover columns for table '{tableName}'. Make sure the table exists.");
                return 0;
            }

            int inserted = 0;
            // A UTF-8 byte order mark at the start is consumed by the reader, so it does not end
            // up in the first header name.
            using (var sr = new StreamReader(csvPath, Encoding.UTF8))
            {
                // read header
                string headerLine = sr.ReadLine();
                if (headerLine == null)
                {
                    Console.WriteLine($"CSV '{csvPath}' is empty.");
                    return 0;
                }

                // Header names are trimmed before matching, but data values later are not trimmed.
                var csvCols = ParseCsvLine(headerLine);
                // Map csv col index -> table col name if present (case-insensitive)
                var mapping = new List<KeyValuePair<int, string>>();
                // Example: header "ID, name,Extra" against table columns ID and Name gives the
                // mapping (0,ID) and (1,Name), and Extra gets a warning. Mapping keys are CSV
                // field indexes and values are table column names.
                for (int i = 0; i < csvCols.Count; i++)
                {
                    string csvColName = csvCols[i].Trim();
                    if (string.IsNullOrEmpty(csvColName)) continue;

                    // find matching table column (case-insensitive)
                    string match = null;
                    for (int t = 0; t < tableCols.Count; t++)
                    {
                        if (string.Equals(tableCols[t], csvColName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Uses the table's own spelling of the column name in the generated
                            // SQL.
                            match = tableCols[t];
                            break;
                        }
                    }

                    if (match != null)
                    {
                        mapping.Add(new KeyValuePair<int, string>(i, match));
                    }
                    else
                    {
                        Console.WriteLine($"Warning: CSV column '{csvColName}' not found in table '{tableName}', skipping that CSV column.");
                        // we will still map it to nothing (so it's not inserted)
                    }
                }

                if (mapping.Count == 0)
                {
                    Console.WriteLine($"No matching columns between CSV header and table '{tableName}'. Nothing to insert.");
                    return 0;
                }

                // Prepare insert SQL: INSERT INTO [table] ([col1],[col2],...) VALUES (?,?,...)
                string colList = "";
                string paramList = "";
                // With two mapped columns this builds "[ID],[Name]" and "?,?". OLE DB binds ?
                // placeholders by position, so the parameter order must follow the mapping order.
                for (int k = 0; k < mapping.Count; k++)
                {
                    if (k > 0)
                    {
                        colList += ",";
                        paramList += ",";
                    }
                    colList += $"[{mapping[k].Value}]";
                    paramList += "?";
                }
                string insertSql = $"INSERT INTO [{tableName}] ({colList}) VALUES ({paramList})";

                // All rows of one table share this transaction. A row that fails is logged and
                // skipped, and the rows that succeed are committed together at the end.
                using (var tx = conn.BeginTransaction())
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = insertSql;
                        cmd.Parameters.Clear();

                        // pre-create parameters
                        for (int p = 0; p < mapping.Count; p++)
                        {
                            // Every value is bound as wide text; a value the column cannot accept
                            // surfaces as a per-row exception below. The "@p" names are only
                            // labels because binding is positional.
                            var par = new OleDbParameter("@p" + p, OleDbType.VarWChar);
                            par.Value = DBNull.Value;
                            cmd.Parameters.Add(par);
                        }

                        string line;
                        int lineNumber = 1;
                        while ((line = sr.ReadLine()) != null)
                        {
                            lineNumber++;
                            var fields = ParseCsvLine(line);

                            // Set parameters
                            for (int i = 0; i < mapping.Count; i++)
                            {
                                int csvIndex = mapping[i].Key;
                                // Short rows leave missing fields null, and those fields, like
                                // empty strings, are stored as NULL rather than empty text.
                                string val = (csvIndex < fields.Count) ? fields[csvIndex] : null;
                                if (string.IsNullOrEmpty(val))
                                    cmd.Parameters[i].Value = DBNull.Value;
                                else
                                    cmd.Parameters[i].Value = val;
                            }

                            try
                            {
                                // Anything other than one affected row is warned about and not
                                // counted.
                                int r = cmd.ExecuteNonQuery();
                                if (r == 1) inserted++;
                                else Console.WriteLine($"Warning: Insert returned {r} for row {lineNumber}");
                            }
                            catch (Exception ex)
                            {
                                // Print error and continue with next row
                                Console.Error.WriteLine($"ERROR inserting row {lineNumber} into '{tableName}': {ex.Message}");
                            }
                        }

                        // Reached only after every line has been read; if an exception escapes the
                        // loop, disposing the uncommitted transaction rolls back this table's
                        // rows.
                        tx.Commit();
                    }
                }
            }

            return inserted;
        }

        // Simple CSV parser that handles quoted fields and simple embedded quotes ("")
        private static List<string> ParseCsvLine(string line)
        {
            // A null line gives an empty list; any other line, including an empty one, gives at
            // least one field. Example: a,"b,""c""", parses to a, then b,"c", then an empty
            // string.
            var result = new List<string>();
            if (line == null) return result;

            var sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // lookahead for double quote
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i++; // skip escaped
                        }
                        else
                        {
                            // Closing a quote does not end the field; characters after it up to
                            // the next comma are appended to the same value.
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    if (c == ',')
                    {
                        result.Add(sb.ToString());
                        sb.Clear();
                    }
                    else if (c == '"')
                    {
                        // A quote opens quoted mode even in the middle of a field, so ab"c,d"e
                        // becomes the single field abc,de.
                        inQuotes = true;
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            // last field
            result.Add(sb.ToString());
            // The final field is always added, so a trailing comma yields an empty last field.
            return result;
        }
    }
}
