/*
 * Holds the settings kept for each case: a list of case folder paths, the exhibit sticker settings
 * and the activity log aspects. IsEquivalent compares folder paths in order, delegates the sticker
 * settings to their own comparison, and ignores the order of aspects. For serialization, the
 * aspects are written as one comma-joined string and parsed back token by token. The SetFolderPath
 * extension chooses between a relative and an absolute form against the case folder before it adds
 * an entry for a folder or updates the existing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Settings;

/// <summary>
/// Case-specific settings.
/// </summary>
public class CaseSettings
    : Settings<CaseSettings>
{
    public override void SetDefaults()
    {
        // Both collections are get-only properties, so they are cleared in place, and the sticker
        // settings object is reset in place rather than replaced.
        FolderPaths.Clear();
        ExhibitStickerSettings.SetDefaults();
        ActivityLogAspects.Clear();
    }

    public override bool IsEquivalent(
        object other,
        Tolerance tolerance)
    {
        if (other is not CaseSettings otherCaseSettings)
            return false;

        if (!otherCaseSettings.FolderPaths
            .IsSequenceEquivalent(FolderPaths))
        {
            return false;
        }

        if (!otherCaseSettings.ExhibitStickerSettings
            .IsEquivalent(ExhibitStickerSettings))
        {
            return false;
        }

        // Sorting both sides first makes the check ignore order but not counts: [B, A] matches [A,
        // B], while [A, A] does not match [A].
        if (!otherCaseSettings.ActivityLogAspects
            .Order()
            .SequenceEqual(ActivityLogAspects.Order()))
        {
            return false;
        }

        return true;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        // The base fields are registered first; the fields added here are then chained onto the
        // same CaseSettings field set.
        fields.ForType<CaseSettings>()
            .Add(
                "ExhibitStickerSettings",
                r => r.ExhibitStickerSettings,
                (r, v) => r.ExhibitStickerSettings = v)
            .Add(
                nameof(ActivityLogAspects),
                GetActivityLogAspects,
                SetActivityLogAspects)
            .AddListField(
                nameof(FolderPaths),
                r => r.FolderPaths);
    }

    /// <summary>
    /// Activity log aspects shown on the activity log page.
    /// </summary>
    public List<LogAspect> ActivityLogAspects { get; } = [];

    /// <summary>
    /// Collection of all folders and their paths.
    /// </summary>
    public ObservableList<CaseFolderPath> FolderPaths { get; } = [];

    /// <summary>
    /// Settings for the exhibit sticker printing.
    /// </summary>
    public ExhibitStickerSettings ExhibitStickerSettings { get; set; } = new();

    #region Serialization helpers

    private static string? GetActivityLogAspects(
        CaseSettings settings)
    {
        // The null-conditional yields null rather than an empty string when there is no list;
        // otherwise the values are joined with ", ", such as "A, B".
        List<LogAspect>? aspects = settings.ActivityLogAspects;
        return aspects?
            .Select(a => a.ToString())
            .Join(", ");
    }

    private static void SetActivityLogAspects(
        CaseSettings settings,
        string? value)
    {
        // The list is cleared before any parsing, so a null or unusable value leaves the aspects
        // empty instead of keeping the old ones.
        settings.ActivityLogAspects.Clear();
        if (value == null)
            return;

        string[] tokens = value.Split(',');
        if (tokens.Length == 0)
            return;

        List<LogAspect> aspects = [];
        foreach (string token in tokens)
        {
            // Tokens that do not parse as a LogAspect are skipped silently instead of failing the
            // whole load.
            if (Enum.TryParse(token, out LogAspect aspect))
                aspects.Add(aspect);
        }

        // Aspects are gathered in a separate list and passed through Dedupe before they are added
        // to the settings.
        aspects.Dedupe();
        settings.ActivityLogAspects.AddRange(aspects);
    }

    #endregion
}

public static class CaseSettingsExtensions
{
    public static void SetFolderPath(
        this IList<CaseFolderPath> paths,
        CaseFolder folder,
        string path,
        ICaseContext caseContext,
        IFileManager fileManager)
    {
        // An absolute path outside the case folder keeps its absolute form, and IsRelative stays
        // false.
        bool isRelative = false;
        if (PathHelper.IsAbsolutePath(path))
        {
            if (fileManager.TryGetRelativePath(
                caseContext.CasePaths.CaseFolder,
                path,
                out string relativePath))
            {
                path = relativePath;
                isRelative = true;
            }
        }
        else
        {
            // For a case folder C:\Cases\X and the path "Exhibits", this checks
            // C:\Cases\X\Exhibits; if that folder does not exist, the path is kept as given with
            // IsRelative false.
            string absolutePath = Path.Combine(
                caseContext.CasePaths.CaseFolder,
                path);

            if (fileManager.IsFolder(absolutePath))
            {
                isRelative = true;
            }
        }

        // Entries are matched by Folder and only the first match is updated, so adding through
        // this method keeps at most one entry per folder.
        CaseFolderPath? caseFolderPath = paths
            .FirstOrDefault(f => f.Folder == folder);

        if (caseFolderPath == null)
        {
            caseFolderPath = new CaseFolderPath
            {
                Folder = folder,
                IsRelative = isRelative,
                Path = path
            };
            paths.Add(caseFolderPath);
        }
        else
        {
            caseFolderPath.IsRelative = isRelative;
            caseFolderPath.Path = path;
        }
    }
}
