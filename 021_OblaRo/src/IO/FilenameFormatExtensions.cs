/*
 * Builds file names for one media record or for a begin and end pair, following the chosen
 * FilenameFormat. The Original format reuses the names of media files found on disk. The other
 * formats use a readable name taken from attachments or record names, and fall back to the barcode
 * when there is none. Every public method passes its result through GetSanitizedFilename, which
 * adds the prefix and extension and sanitizes the name.
 */
namespace OblaRo.IO;

using OblaRo.Models;

public static class FilenameFormatExtensions
{
  public static string GetFilenameWithoutExtension(this FilenameFormat f, IMediaRecord media, string prefix = null)
  {
    return GetSanitizedFilename(f.GetFilenameWithoutExtensionInternal(media), null, prefix);
  }

  public static string GetFilename(this FilenameFormat f, IMediaRecord media, string extension, string prefix = null)
  {
    return GetSanitizedFilename(f.GetFilenameWithoutExtensionInternal(media), extension, prefix);
  }

  public static string GetFilename(this FilenameFormat f, IMediaRecord beginMedia, IMediaRecord endMedia, string extension, string prefix = null)
  {
    return GetSanitizedFilename(f.GetFilenameWithoutExtensionInternal(beginMedia, endMedia), extension, prefix);
  }

  /// <summary>
  /// Original applies only when the begin record has a media file that can be found; otherwise it
  /// falls through to the switch below. If the end record also has a file, the names are joined, so
  /// files "A" and "B" give "A to B".
  /// </summary>
  private static string GetFilenameWithoutExtensionInternal(this FilenameFormat format, IMediaRecord record, IMediaRecord endRecord = null)
  {
    if (format == FilenameFormat.Original && record is IMediaRecordWithFile recordWithFile && recordWithFile.TryFindExistingMediaPath(out string path))
    {
      string originalName = System.IO.Path.GetFileNameWithoutExtension(path);

      if (endRecord is IMediaRecordWithFile endRecordWithFile && endRecordWithFile.TryFindExistingMediaPath(out string endPath))
        originalName += " to " + System.IO.Path.GetFileNameWithoutExtension(endPath);

      return originalName;
    }

    bool hasName = TryGetName(record, endRecord, out string name);
    string id = record.Barcode;

    // IdName and Name need a usable name; without one, both yield the bare barcode. With barcode
    // "X1" and name "Smith", IdName gives "X1 - Smith".
    return format switch {
      FilenameFormat.IdName when hasName => $"{id} - {name}",
      FilenameFormat.Name when hasName => name,
      _ => id
    };
  }

  /// <summary>
  /// Sets name to empty first, so callers never read null, and returns true only when the assembled
  /// name is not blank.
  /// </summary>
  private static bool TryGetName(IMediaRecord beginRecord, IMediaRecord endRecord, out string name)
  {
    name = string.Empty;

    // NOTE - Depositions can have duplicate names...
    if (beginRecord is Deposition)
      return false;

    // When both records are scenes whose Designations share the same grandparent key, the name is
    // the begin's first page line, a dash, the end's last page line, and the grandparent's name.
    if (beginRecord is ISceneRecord beginDesignation
      && endRecord is ISceneRecord endDesignation
      && beginDesignation.Attachment is Designation beginTreatment
      && endDesignation.Attachment is Designation endTreatment
      && beginTreatment.Parent.ParentPrimaryKey == endTreatment.Parent.ParentPrimaryKey)
    {
      string displayName = beginTreatment.Parent.Parent.Name;
      name = $"{beginTreatment.Limit.FirstPageLine} - {endTreatment.Limit.LastPageLine} {displayName}";
      return true;
    }

    // For the begin part, the attachment name wins over the record's own Name.
    if (beginRecord is IRecordWithAttachment attachmentRecord)
    {
      string beginCaseName = attachmentRecord.Attachment?.Name;

      if (beginCaseName is not null && !string.IsNullOrWhiteSpace(beginCaseName))
      {
        name = beginCaseName;
      }
    }

    if (string.IsNullOrWhiteSpace(name))
    {
      string beginParentName = beginRecord.Name;

      if (beginParentName is not null && !string.IsNullOrWhiteSpace(beginParentName))
      {
        name = beginParentName;
      }
    }

    bool hasEndCaseName = false;

    // End names are appended only when they differ from the name built so far, with " to " between
    // them if that name isn't blank. The end record's own Name is tried only if no end attachment
    // name was used, including when that attachment name matched.
    if (endRecord is IRecordWithAttachment endRecordWithAttachment)
    {
      string endCaseName = endRecordWithAttachment.Attachment?.Name;

      if (endCaseName is not null && !string.IsNullOrWhiteSpace(endCaseName)
        && endCaseName != name)
      {
        if (!string.IsNullOrWhiteSpace(name))
          name += " to ";

        name += endCaseName;
        hasEndCaseName = true;
      }
    }

    if (!hasEndCaseName)
    {
      string endParentName = endRecord?.Name;

      if (endParentName is not null && !string.IsNullOrWhiteSpace(endParentName)
        && endParentName != name)
      {
        if (!string.IsNullOrWhiteSpace(name))
          name += " to ";

        name += endParentName;
      }
    }

    return !string.IsNullOrWhiteSpace(name);
  }

  /// <summary>
  /// The prefix is added before trimming, so spaces or hyphens at its start are trimmed too. The
  /// extension is appended after the trim, so its dot is kept. Null from
  /// GetFilenameWithoutExtension yields an empty name, leaving only the extension.
  /// </summary>
  private static string GetSanitizedFilename(string filename, string extension, string prefix = null)
  {
    if (prefix != null)
      filename = prefix + filename;

    return PathHelper.SanitizeFilename(filename?.Trim([' ', '-']) + (extension ?? string.Empty))?.Trim();
  }
}
