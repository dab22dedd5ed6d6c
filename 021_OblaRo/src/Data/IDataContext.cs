/*
 * Gives data-layer code one entry point for opening databases, creating records and field
 * providers, and reaching shared services such as the file manager, serializer, settings and case.
 */
using System;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Services;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Data
{
    public interface IDataContext
    {
        IDataFieldProvider GetFields(Type type, DataObjectType serializingType, Action<DataFieldList> fillFieldsDelegate);

        /// <summary>
        /// NotNullWhen(true) tells the compiler that caseDbPath is non-null when the method returns
        /// true.
        /// </summary>
        bool TryFindCaseDatabasePath(string caseFolderPath, [NotNullWhen(true)] out string caseDbPath);
        /// <summary>
        /// settings may be omitted here but must be passed to GetCaseDatabase.
        /// </summary>
        IFileDatabase GetDatabase(string dbPath, DatabaseSettings settings = null);
        ICaseDatabase GetCaseDatabase(string caseDbPath, DatabaseSettings settings);
        TRecord CreateRecord<TRecord>() where TRecord : class, IRecord;

        WorkOperation UpgradeOp { get; }
        WorkOperation CacheOp { get; }
        WorkOperation UtilityOp { get; }
        IFileManager FileManager { get; }
        ISerializer DataSerializer { get; }
        IRecordSources RecordSources { get; }
        IAppSettings AppSettings { get; }
        ICaseProvider Case { get; }
    }
}
