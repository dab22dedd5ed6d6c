using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.IO.Import;

/// <summary>
/// Contains extension methods for the <see cref="ImportFormat"/> type.
/// </summary>
public static class ImportFormatExtensions
{
    /// <summary>
    /// Determines whether the format is a media names or media Bates numbers format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.MediaNames"/> or
    /// <see cref="ImportFormat.MediaBatesNumbers"/>; otherwise False.
    /// </returns>
    public static bool IsMediaProperties(this ImportFormat i)
        => i.IsMediaBatesNumbers() || i.IsMediaNames();

    /// <summary>
    /// Determines whether the format is a media names format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.MediaNames"/>; otherwise False.
    /// </returns>
    public static bool IsMediaNames(this ImportFormat i)
        => i.HasFlag(ImportFormat.MediaNames);

    /// <summary>
    /// Determines whether the format is a media Bates numbers format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.MediaBatesNumbers"/>; otherwise False.
    /// </returns>
    public static bool IsMediaBatesNumbers(this ImportFormat i)
        => i.HasFlag(ImportFormat.MediaBatesNumbers);

    /// <summary>
    /// Determines whether the import format is a designation reading room notebook format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.Notebooks"/>; otherwise False.
    /// </returns>
    public static bool IsNotebook(this ImportFormat i) => i.HasFlag(ImportFormat.Notebooks);

    /// <summary>
    /// Determines whether the import format is a designation treatment format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.Treatments"/>; otherwise False.
    /// </returns>
    public static bool IsTreatment(this ImportFormat i) => i.HasFlag(ImportFormat.Treatments);

    /// <summary>
    /// Determines whether the import format is a media script format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.MediaScripts"/>; otherwise False.
    /// </returns>
    public static bool IsMediaScript(this ImportFormat i) => i.HasFlag(ImportFormat.MediaScripts);

    /// <summary>
    /// Determines whether the import format is a designation script format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.DesignationScripts"/>; otherwise False.
    /// </returns>
    public static bool IsDesignationScript(this ImportFormat i)
        => i.HasFlag(ImportFormat.DesignationScripts);

    /// <summary>
    /// Determines whether the import format is an XML format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.AsXml"/>; otherwise False.
    /// </returns>
    public static bool IsXmlFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsXml);

    /// <summary>
    /// Determines whether the import format is a package format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.AsPackage"/>; otherwise False.
    /// </returns>
    public static bool IsPackageFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsPackage);

    /// <summary>
    /// Determines whether the import format is a plain text format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.AsText"/>; otherwise False.
    /// </returns>
    public static bool IsPlainTextFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsText);

    /// <summary>
    /// Determines whether the import format is a text map format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.AsTextMap"/>; otherwise False.
    /// </returns>
    public static bool IsTextMapFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsTextMap);

    /// <summary>
    /// Determines whether the import format is a subtitle (SubRip) format.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// True if the flag is <see cref="ImportFormat.AsSubRip"/>; otherwise False.
    /// </returns>
    public static bool IsSubRipFormat(this ImportFormat i) => i.HasFlag(ImportFormat.AsSubRip);

    /// <summary>
    /// Gets the import type field of a flags value.
    /// </summary>
    /// <param name="i">The import type flag to evaluate.</param>
    /// <returns>
    /// The type of import from the supplied <paramref name="i"/>.
    /// </returns>
    public static ImportFormat GetTypeFlag(this ImportFormat i)
    {
        // Only the bits inside Mask_Type are returned. The guard is given the case where every one
        // of those bits is set at once.
        Guard.AreNotEqual(i & ImportFormat.Mask_Type, ImportFormat.Mask_Type, "flag");
        return (i & ImportFormat.Mask_Type);
    }

    /// <summary>
    /// Determines whether the parent record is permitted for the specified import format.
    /// </summary>
    /// <param name="format">The import format type.</param>
    /// <param name="parent">The record into which the data will be imported.</param>
    /// <returns>
    /// True if the <paramref name="parent"/> record is permitted for the specified
    /// <paramref name="format"/>; otherwise false.
    /// </returns>
    public static bool IsValidParent(this ImportFormat format, ICaseRecord? parent)
    {
        // Only the type field is switched on, so the other bits of format play no part in the
        // parent rules.
        switch (format.GetTypeFlag())
        {
            // It is permissible for the parent to be null in certain cases.
            case ImportFormat.MediaNames:
            // Media names and Bates numbers accept any parent, including null, because the records
            // they change already exist.
            case ImportFormat.MediaBatesNumbers:
            // Can create as many scripts as one might need to, no need for a parent.
            case ImportFormat.DesignationScripts when parent is DesignationScript:
            // Script and notebook formats accept a parent only of the matching record type. A
            // parent of another type, such as a Notebook for MediaScripts, fails the case guard
            // and falls through to the null check below.
            case ImportFormat.MediaScripts when parent is MediaScript:
            case ImportFormat.Notebooks when parent is Notebook:
            case ImportFormat.TimelineScripts when parent is TimelineScript:
                return true;
        }

        // Every other type, such as Treatments, and every failed case guard, is valid only without
        // a parent.
        return parent is null;
    }

    /// <summary>
    /// Determines whether the specified <paramref name="format"/> can be used to import a
    /// the specified <paramref name="file"/>.
    /// </summary>
    /// <param name="format">The import format.</param>
    /// <param name="file">The file to evaluate.</param>
    /// <returns>
    /// True if the <paramref name="format"/> can be used to import the
    /// <paramref name="file"/>; otherwise false.
    /// </returns>
    public static bool IsCompatible(this ImportFormat format, IFile? file)
        => file != null && format.IsCompatible(file.Path, file.FileManager);

    /// <summary>
    /// Determines whether the specified <paramref name="format"/> can be used to import a
    /// file at the specified <paramref name="filePath"/>.
    /// </summary>
    /// <param name="format">An import format.</param>
    /// <param name="filePath">The file path to evaluate.</param>
    /// <param name="fileManager">
    /// The file manager used for evaluating the file path and type.
    /// </param>
    /// <returns>
    /// True if the <paramref name="format"/> can be used to import the file at
    /// <paramref name="filePath"/>; otherwise false.
    /// </returns>
    public static bool IsCompatible(
        this ImportFormat format, string? filePath, IFileManager fileManager)
    {
        // A null, empty or whitespace path is never compatible with any format.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }
        else if (fileManager.IsTextPath(filePath))
        {
            // The format must be one of the listed values, not merely share bits with one. Text is
            // tested first, so a path that IsTextPath accepts never reaches the SubRip, text map,
            // XML or package rules. Bare TimelineScripts and Treatments are absent, so only the
            // explicit AsText value allows timelines from text.
            return format.EqualsAny(ImportFormat.DesignationScripts,
                                    ImportFormat.DesignationScriptsAsText,
                                    ImportFormat.DesignationScriptsTextMap,
                                    ImportFormat.MediaBatesNumbers,
                                    ImportFormat.MediaBatesNumbersAsText,
                                    ImportFormat.MediaNames,
                                    ImportFormat.MediaNamesAsText,
                                    ImportFormat.MediaScripts,
                                    ImportFormat.MediaScriptsAsText,
                                    ImportFormat.TimelineScriptsAsText,
                                    ImportFormat.Transcripts,
                                    ImportFormat.TranscriptsAsText,
                                    ImportFormat.Notebooks,
                                    ImportFormat.NotebooksAsText);
        }
        else if (fileManager.IsSubRipPath(filePath))
        {
            // SubRip files suit only transcripts, and only in their SubRip form. Bare Transcripts
            // is not accepted here.
            return format.EqualsAny(ImportFormat.TranscriptsAsSubRip);
        }
        else if (fileManager.IsTextMapPath(filePath))
        {
            // Text map files suit only designation scripts. Other script types cannot be read from
            // a text map.
            return format.EqualsAny(ImportFormat.DesignationScripts,
                                    ImportFormat.DesignationScriptsTextMap);
        }
        else if (fileManager.IsXmlPath(filePath))
        {
            // Transcripts are absent, so an XML file is never compatible with any transcript
            // format.
            return format.EqualsAny(ImportFormat.DesignationScripts,
                                    ImportFormat.DesignationScriptsAsXml,
                                    ImportFormat.MediaScripts,
                                    ImportFormat.MediaScriptsAsXml,
                                    ImportFormat.TimelineScripts,
                                    ImportFormat.TimelineScriptsAsXml,
                                    ImportFormat.Notebooks,
                                    ImportFormat.NotebooksAsXml,
                                    ImportFormat.Treatments,
                                    ImportFormat.TreatmentsAsXml);
        }
        else if (fileManager.IsPackagePath(filePath))
        {
            // A package is accepted only when the format equals AnyAsPackage itself.
            return format.EqualsAny(ImportFormat.AnyAsPackage);
        }

        // A path of no known kind is incompatible with every format.
        return false;
    }
}
