using System;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;



using static OblaRo.Guard;

namespace OblaRo.Data;

/// <summary>
/// Provides common functionality for data context instances.
/// </summary>
public static class DataContextExtensions
{
    /// <summary>
    /// Creates fields (schema) information for the specified type.
    /// </summary>
    /// <typeparam name="TRecord">The record type.</typeparam>
    /// <param name="dataContext">The data context.</param>
    /// <param name="isParentForeignKeyRequired">Indicates whether a parent foreign key constraint is required.</param>
    /// <returns>
    /// Metadata describing the signature of the specified record type.
    /// </returns>
    public static DataFieldsInfo CreateFieldsInfo<TRecord>(this IDataContext dataContext, bool isParentForeignKeyRequired = false)
        where TRecord : class, IRecord
    {
        // A throwaway record is created only to read its field schema. The guards fail when the
        // type has no primary key field, or no parent foreign key field when one is required.
        DataFieldsInfo info = dataContext.CreateRecord<TRecord>().DataFields.ToInfo();
        IsNotNull(info.PrimaryKeyField);
        if (isParentForeignKeyRequired)
        {
            IsNotNull(info.ParentForeignKeyField);
        }
        return info;
    }
    
    /// <summary>
    /// Gets an absolute path for the record's folder.
    /// </summary>
    /// <param name="dataContext">The data context.</param>
    /// <param name="record">The container of the file.</param>
    /// <returns>
    /// The absolute path to the record's case-relative specified folder or <c>null</c> if
    /// the specified record does not contain a file.
    /// </returns>
    /// <exception cref="CaseNotAvailableException">There is no case for which to resolve the file.</exception>
    public static string GetAbsoluteFolderPath(this IDataContext dataContext, IRecordWithFile record)
    {
        // A case must be held to resolve paths. The using below releases it on every return path,
        // including the early null returns.
        if (!dataContext.Case.TryHold(out var service))
        {
            throw new CaseNotAvailableException();
        }

        using ICaseContext context = service;

        // A null record and a case folder of 0 both mean there is no file, so null is returned
        // instead of a path.
        var caseFolder = record?.GetCaseFolder() ?? 0;
        if (caseFolder == 0) return null;

        var caseFolderPath = context.CasePaths.GetAbsoluteFolderPath(caseFolder);
        var relativeFilePath = record.GetRelativeFolderPath();
        // Path.Combine rejects null parts, so a missing case folder path or relative part returns
        // null.
        if (relativeFilePath is null || caseFolderPath is null) return null;

        return Path.Combine(caseFolderPath, relativeFilePath);
    }

    /// <summary>
    /// Gets an absolute path for the record's file.
    /// </summary>
    /// <param name="dataContext">The data context.</param>
    /// <param name="record">The container of the file.</param>
    /// <returns>
    /// The absolute path to the record's case-relative specified folder or <c>null</c> if
    /// the specified record does not contain a file.
    /// </returns>
    /// <exception cref="CaseNotAvailableException">There is no case for which to resolve the file.</exception>
    public static string GetAbsoluteFilePath(this IDataContext dataContext, IRecordWithFile record)
    {
        if (!dataContext.Case.TryHold(out var service))
        {
            throw new CaseNotAvailableException();
        }

        using ICaseContext context = service;

        // Follows the same rules as GetAbsoluteFolderPath, but the relative part names the file
        // rather than its folder.
        var caseFolder = record?.GetCaseFolder() ?? 0;
        if (caseFolder == 0) return null;

        var caseFolderPath = context.CasePaths.GetAbsoluteFolderPath(caseFolder);
        var relativeFilePath = record?.GetRelativeFilePath();
        if (relativeFilePath is null || caseFolderPath is null) return null;

        return Path.Combine(caseFolderPath, relativeFilePath);
    }

    /// <summary>
    /// Each media type maps to its record class, built with this data context. Unmapped types throw
    /// ArgumentException.
    /// </summary>
    public static IMediaRecord CreateRecord(this IDataContext dataContext, MediaType mediaType)
    {
        IMediaRecord record = mediaType switch
        {
            MediaType.Document => new Document(dataContext),
            MediaType.Page => new Page(dataContext),
            MediaType.Treatment => new Treatment(dataContext),

            MediaType.Audiovisual => new Audiovisual(dataContext),
            MediaType.MediaScript => new MediaScript(dataContext),
            MediaType.AudiovisualSegment => new AudiovisualSegment(dataContext),
            MediaType.MediaScene => new MediaScene(dataContext),

            MediaType.Clip => new Clip(dataContext),

            MediaType.Deposition => new Deposition(dataContext),
            MediaType.Designation => new Designation(dataContext),
            MediaType.Link => new Link(dataContext),
            MediaType.DesignationScript => new DesignationScript(dataContext),
            MediaType.DepositionSegment => new DepositionSegment(dataContext),
            MediaType.DesignationScene => new DesignationScene(dataContext),
            MediaType.TimelineScript => new TimelineScript(dataContext),
            MediaType.TimelineScene => new TimelineScene(dataContext),
            MediaType.Model => new Model(dataContext),
            MediaType.ModelScene => new ModelScene(dataContext),
            MediaType.ModelTreatment => new ModelTreatment(dataContext),
            _ => throw new ArgumentException($"Cannot create media type: {mediaType}")
        };

        return record;
    }
}
