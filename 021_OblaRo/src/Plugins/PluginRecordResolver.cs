using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Plugins;

/// <summary>
/// Turns an id in the <c>Document:237</c> form into a record — and, since a
/// DatabaseId numbers each table separately, tells you which table it was.
/// Anything else goes through the barcode route, so a script never has to
/// know which it holds.
/// </summary>
internal static class PluginRecordResolver {

  private const char IdSeparator = ':';

  /// <summary>
  /// The id of a record — <c>Document:237</c> for a media record — so it can be
  /// handed back without loading the record first.
  /// </summary>
  public static string IdOf(IRecord record) {
    // Only media records carry a type prefix; any other record is returned as its bare database
    // id.
    if (record is not IMediaRecord media) return record.DatabaseId.ToString();
    return IdOf(media.MediaType, record.DatabaseId);
  }

  /// <summary>
  /// The same id as <see cref="IdOf(IRecord)"/>, built from the database id
  /// alone. Returns null for an empty id.
  /// </summary>
  public static string? IdOf(DatabaseId databaseId) {
    if (databaseId.IsEmpty) return null;
    // an id without a media type is returned untagged
    if (!databaseId.TryGetMediaType(out var mediaType))
      return databaseId.ToString();
    return IdOf(mediaType, databaseId);
  }

  private static string IdOf(MediaType mediaType, DatabaseId databaseId) {
    return $"{mediaType}{IdSeparator}{databaseId}";
  }

  /// <summary>
  /// Splits an id produced by <see cref="IdOf(IRecord)"/> back apart. The type
  /// must name a real record type: without that, any text before the first
  /// separator would read as one, and a barcode like <c>dep:3</c> would
  /// come back as a Document id.
  /// </summary>
  public static bool TryParseId(string? text, out MediaType mediaType, out DatabaseId databaseId) {
    mediaType = default;
    databaseId = DatabaseId.Empty;

    // A null text becomes -1, and a separator at index 0 means an empty type, so both fail here.
    var separator = text?.IndexOf(IdSeparator) ?? -1;
    if (separator <= 0) return false;
    // A leading letter is required because Enum.TryParse also accepts numeric text, which would
    // turn "3:7" into a type.
    if (!char.IsLetter(text![0])) return false;
    if (!Enum.TryParse(text[..separator], ignoreCase: false, out mediaType)) return false;
    // The default member and undefined values are refused, so a parsed number or an empty type
    // never counts as a record type.
    if (mediaType == default || !Enum.IsDefined(mediaType)) return false;
    // The database id is parsed against the table of the type's L1 level, and an empty result is
    // treated as no match.
    return DatabaseId.TryParse(MediaRecord.ToType(mediaType.GetL1MediaType()), text[(separator + 1)..], out databaseId) && !databaseId.IsEmpty;
  }

  /// <summary>
  /// An id in the <see cref="IdOf(IRecord)"/> form gets the record it names, in
  /// its own table; anything else is a barcode and goes through
  /// FindByMediaId, where a miss is null.
  /// </summary>
  public static async Task<IMediaRecord?> Find(IRepositoryReadContext repo, string idOrBarcode) {
    if (string.IsNullOrWhiteSpace(idOrBarcode))
      return null;

    if (TryParseId(idOrBarcode, out var mediaType, out var databaseId)) {
      // the type selects the table, so a Document cannot come back as a
      // Deposition; ids duplicate across levels (one number in several
      // tables), so matching the type is what tells them apart
      var records = await repo.FindRecords(ReadOnlyArray.ToReadOnly(new[] { databaseId }));
      // A record of a different media type under the same number is treated as a miss, not
      // returned.
      return records.Count > 0 && records[0] is IMediaRecord candidate && candidate.MediaType == mediaType
        ? candidate
        : null;
    }

    // Anything that is not a well-formed typed id is looked up as a barcode, taking only the first
    // match.
    var matches = await ((IFindMedia) repo).FindByMediaId(idOrBarcode, FindMediaOptions.FirstResult);
    return matches.Count > 0 ? matches[0] : null;
  }

  public static async Task<T?> Find<T>(IRepositoryReadContext repo, string idOrBarcode) where T : class, IMediaRecord {
    return await Find(repo, idOrBarcode) as T;
  }

  /// <summary>
  /// The same lookup as <see cref="Find{T}"/>, but the miss is a THROW that
  /// names what came back — for the calls a script makes, where
  /// <c>undefined</c> against the object it meant to control reads as a
  /// dead API when it was really a bad id.
  /// </summary>
  public static async Task<T> Require<T>(IRepositoryReadContext repo, string idOrBarcode, string what) where T : class, IMediaRecord {
    var found = await Find(repo, idOrBarcode);
    if (found is T typed) return typed;

    // The message separates "nothing found" from "found, but the wrong type" so a script sees
    // which mistake it made.
    throw found == null
      ? new InvalidOperationException($"No record matches '{idOrBarcode}'.")
      : new InvalidOperationException($"'{found.Barcode}' is {Describe(found.MediaType)}, not {WithArticle(what)}.");
  }

  /// <summary>
  /// Require for a record of any type. The miss throws the same way.
  /// </summary>
  public static async Task<IMediaRecord> Require(IRepositoryReadContext repo, string idOrBarcode) {
    var found = await Find(repo, idOrBarcode);
    return found ?? throw new InvalidOperationException($"No record matches '{idOrBarcode}'.");
  }

  /// <summary>
  /// The media file a record stands for: a Document or a segment itself, or
  /// an L1 deposition or audiovisual carrying exactly one segment. Several
  /// segments name one to the user rather than guessing; an L1 with none has
  /// no file to play.
  /// </summary>
  public static async Task<IMediaRecordWithFile> ResolveMediaFile(IRepositoryReadContext repo, IMediaRecord record) {
    if (record is Document document) return document;
    if (record is IL2MediaWithFile segment) return segment;

    // Only depositions and audiovisuals are opened up to their segments; other L1 records fall
    // through to FindL2Media.
    if (record is IL1Media l1 && l1 is Deposition or Audiovisual) {
      var children = await l1.GetChildren(repo);
      // A single child that carries no file is reported as the segment-count error too.
      if (children.Count == 1
          && children[0] is IL2MediaWithFile child)
        return child;

      throw new InvalidOperationException(
        $"'{l1.Barcode}' has {children.Count} segments — pass a segment (e.g. '{l1.Barcode}.1').");
    }

    var playable = record.FindL2Media() as IL2MediaWithFile;
    return playable ?? throw new InvalidOperationException(
      $"'{record.Barcode}' ({Describe(record.MediaType)}) has no media file.");
  }

  /// <summary>
  /// Splits the enum name at capitals and lowercases it, so AudioVisualClip would read "an audio
  /// visual clip".
  /// </summary>
  public static string Describe(MediaType mediaType) => WithArticle(string.Concat(mediaType.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? $" {char.ToLowerInvariant(c)}" : char.ToLowerInvariant(c).ToString())));

  /// <summary>
  /// The article is picked from the first letter only, so a word like "unit" still gets "an".
  /// </summary>
  private static string WithArticle(string noun) => (noun.Length > 0 && "aeiou".Contains(noun[0]) ? "an " : "a ") + noun;

}
