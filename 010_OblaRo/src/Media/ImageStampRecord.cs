using System.IO;
using System.Text;

using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// A record of a region on an image that has been stamped for the purposes of indexing duplicate
/// content.
/// </summary>
public sealed class ImageStampRecord
{
    /// <summary>
    /// Identifies chunks used to store stamps in image files.
    /// </summary>
    public const    string              ChunkType              = "ocST";

    /// <summary>
    /// Wildcard subject name that matches any stamp record.
    /// </summary>
    public const    string              AnyName                = "*";

    const           int                 CurrentVersion         = 1;

    /// <summary>
    /// Gets the name of the subject being stamped on the image.
    /// </summary>
    public required string              Name { get; init; }
    /// <summary>
    /// Gets the size of the containing image.
    /// </summary>
    public required SizeI               ImageSize { get; init; }
    /// <summary>
    /// Gets the position and extent of the image patch the subject was stamped in.
    /// </summary>
    public required ExtentI             Patch { get; init; }
    /// <summary>
    /// Gets the CRC of the subject's region within the patch.
    /// </summary>
    public required uint                RegionCrc { get; init; }
    /// <summary>
    /// Gets the stamping settings as JSON.
    /// </summary>
    public required string              SettingsJson { get; init; }
    /// <summary>
    /// Gets the patch image encoded as PNG bytes.
    /// </summary>
    public required byte[]              PatchPng { get; init; }

    /// <summary>
    /// Returns <see langword="true"/> if this record stamps the subject <paramref name="name"/> (or
    /// <paramref name="name"/> is the <see cref="AnyName"/> wildcard).
    /// </summary>
    public bool                         MatchesName(string name)
        => name == AnyName || string.Equals(Name, name, StringComparison.Ordinal);

    /// <summary>
    /// Serializes this record to a byte payload suitable for a PNG chunk.
    /// </summary>
    public byte[]                       ToBytes()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

        // The field order written here must match TryParse exactly; a layout change needs a new
        // CurrentVersion, since older payloads are then rejected.
        writer.Write(CurrentVersion);
        // BinaryWriter prefixes strings with a 7-bit encoded length, which ReadString expects.
        writer.Write(Name);
        writer.Write(ImageSize.Width);
        writer.Write(ImageSize.Height);
        writer.Write(Patch.X);
        writer.Write(Patch.Y);
        writer.Write(Patch.Width);
        writer.Write(Patch.Height);
        writer.Write(RegionCrc);
        writer.Write(SettingsJson);
        // The length comes before the PNG bytes so the reader knows how many bytes to take.
        writer.Write(PatchPng.Length);
        writer.Write(PatchPng);

        return stream.ToArray();
    }

    /// <summary>
    /// Attempts to parse a record from a PNG chunk payload.
    /// </summary>
    public static bool                  TryParse(byte[] bytes, out ImageStampRecord? record)
    {
        record = null;
        
        try
        {
            using var stream = new MemoryStream(bytes);
            using var reader = new BinaryReader(stream, Encoding.UTF8);

            // Any other version is rejected outright rather than partially read.
            if(reader.ReadInt32() != CurrentVersion) return false;

            string          name            = reader.ReadString();
            SizeI           imageSize       = new(reader.ReadInt32(), reader.ReadInt32());
            ExtentI         patch           = new(reader.ReadInt32(), reader.ReadInt32(),
                                                  reader.ReadInt32(), reader.ReadInt32());
            uint            crc             = reader.ReadUInt32();
            string          settingsJson    = reader.ReadString();
            int             patchLen        = reader.ReadInt32();
            // A negative length can only come from corrupt data.
            if(patchLen < 0) return false;

            byte[]          patchPng        = reader.ReadBytes(patchLen);
            // A shorter read means the payload was cut off, so the record is rejected rather than
            // returned with a partial PNG.
            if(patchPng.Length != patchLen) return false;

            record = new()
            {
                Name = name,
                ImageSize = imageSize,
                Patch = patch,
                RegionCrc = crc,
                SettingsJson = settingsJson,
                PatchPng = patchPng,
            };

            return true;
        }
        catch(Exception)
        {
            // Malformed input, such as a truncated payload or invalid UTF-8 length, is reported as
            // false, never as an exception; record stays null.
            return false;
        }
    }
}
