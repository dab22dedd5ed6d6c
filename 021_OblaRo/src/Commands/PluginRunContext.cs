using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace OblaRo.Commands;

/// <summary>
/// Builds the selection context a plugin run receives on stdin, and lists the
/// reports applicable to a given selection.
/// </summary>
public static class PluginRunContext
{
    /// <summary>
    /// The media type a record carries.
    /// <paramref name="record"/> is the selected record: for a record with an attached
    /// <see cref="IMediaRecord"/> the attachment carries it; for a media record it is
    /// itself; for any other record there is no media type.
    /// </summary>
    public static MediaType GetMediaType(IRecord record) => Models.Record
        .GetAttachmentOrSelf(record, false) as IMediaRecord is { } media ? media.MediaType : default;

    /// <summary>
    /// Each media type appears once, in the order it is first met; records without media add the
    /// default value once.
    /// </summary>
    public static IReadOnlyList<MediaType> GetMediaTypes(IEnumerable<IRecord> selection)
        => selection.Select(GetMediaType).Distinct().ToArray();

    /// <summary>
    /// The reports the installed plugins offer for a selection: run plugins
    /// only, every report that plugin declares, and only those the selection
    /// satisfies.
    /// </summary>
    public static IReadOnlyList<PluginReportMenuItem> GetMenuItems(IEnumerable<InstalledPlugin> plugins, ExtensionKind kind, IReadOnlyList<IRecord> selection)
    {
        // The media types are computed once and shared by every plugin's Accepts check, rather
        // than recomputed per plugin.
        IReadOnlyList<MediaType> selectedMediaTypes = GetMediaTypes(selection);
        // Sorting ignores case, so names differing only by case keep their relative order from the
        // plugin sequence.
        return plugins
            .Where(p => p.CanRun
                     && p.Manifest.ExtensionKind == kind
                     && p.Manifest.Accepts(selectedMediaTypes))
            .SelectMany(p => p.Manifest.Reports
                              .Select(r => new PluginReportMenuItem(p, r, selection)))
            .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The selection the report page opens with: the current grid selection,
    /// but only if the plugin could actually be given every distinct media
    /// type in it. An empty list leaves the page's own default selection.
    /// </summary>
    public static IReadOnlyList<IRecord> GetDraftSelection(PluginManifest manifest, IReadOnlyList<IRecord> selection)
        => selection.Count > 0 && manifest.Accepts(GetMediaTypes(selection))
            ? selection
            : Array.Empty<IRecord>();

    /// <summary>A short, human-readable summary of what a run was given.</summary>
    public static string Describe(IReadOnlyList<IRecord> selection)
    {
        // Only the first three records are named; a barcode wins over a case name, and empty
        // strings fall through to the type name.
        var items = selection.Take(3).Select(r => Models.Record.GetAttachmentOrSelf(r, false))
            .Select(r => (r as IMediaRecord)?.Barcode is { Length: > 0 } barcode
                      ? barcode
                      : (r as ICaseRecord)?.Name is { Length: > 0 } name
                      ? name
                      : r.GetType().Name);
        // For five records this gives " and 2 more", while the media-type list still covers all
        // five records.
        var more = selection.Count > 3 ? $" and {selection.Count - 3} more" : "";
        // The media types in brackets come from the whole selection, not just the three named
        // records.
        return $"{string.Join(", ", items)}{more} ({string.Join(", ", GetMediaTypes(selection))})";
    }

    /// <summary>
    /// Barcode and caseName are null when the record is not of that kind; mediaType is always
    /// written, using the default for non-media records.
    /// </summary>
    public static string ToJson(ExtensionKind kind, IEnumerable<IRecord> selection) => JsonSerializer.Serialize(new
    {
        kind = kind.ToString().ToLowerInvariant(),
        items = selection.Select(r => Models.Record.GetAttachmentOrSelf(r, false))
                         .Select(r => new
                         {
                             recordId = PluginRecordResolver.IdOf(r),
                             barcode = (r as IMediaRecord)?.Barcode,
                             caseName = (r as ICaseRecord)?.Name,
                             mediaType = GetMediaType(r).ToString(),
                         })
                         .ToArray()
    });
}
