/*
 * Extends IDataReader with an Open step that takes an MDB file path, a table name and the field
 * names to read.
 */
using System.Data;
using System.Collections.Generic;
using OblaRo.IO;

namespace OblaRo.Data
{
    public interface IMdbReader : IDataReader
    {
        void Open(string mdbPath, string tableName, IReadOnlyList<string> fieldNames);
        string Path { get; }
        string TableName { get; }
        IFileManager FileManager { get; }
    }
}
