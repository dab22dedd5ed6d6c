using System.Text;
using System.Xml;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Imports the depositions of a .cms transcript file. The file is a run of blocks, each a
/// little-endian <see cref="CmsDataType"/>, its <see cref="CmsDataAttributes"/> and its payload
/// length, then the payload. A <see cref="CmsDataType.Root"/> block's payload is more blocks; a
/// <see cref="CmsDataType.Deposition"/> block's is a deposition in the transcript XML form, or,
/// marked <see cref="CmsDataAttributes.IsExternal"/>, the path of a file holding one, relative to
/// the .cms file. Other blocks are skipped.
/// </summary>
public class TranscriptsCmsImport : FileBase, IFileImport
{
    public TranscriptsCmsImport(string path, IImportContext importContext) : base(path, importContext.FileManager)
    {
        ImportContext = importContext;
        DisplayName = Filename ?? string.Empty;
    }

    public IImportContext ImportContext { get; }

    public string DisplayName { get; }

    public async Task Import(IExecutionStatus status)
    {
        status.ThrowIfCancellationRequested();

        List<DepositionDto> depositions;
        try
        {
            using var stream = System.IO.File.OpenRead(Path);
            depositions = ReadBlocks(new BinaryReader(stream, Encoding.UTF8), stream.Length);
        }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or InvalidOperationException or XmlException)
        {
            throw new FileImportException("Invalid file format.", this, ex);
        }

        if (depositions.Count == 0)
            throw new FileImportFormatException(this);

        var mediaImport = new DepositionMediaImport(depositions.AsReadOnlyArray(), this);
        await mediaImport.Import(status);
    }

    private List<DepositionDto> ReadBlocks(BinaryReader reader, long end)
    {
        var depositions = new List<DepositionDto>();
        while (reader.BaseStream.Position < end)
        {
            var type = (CmsDataType)reader.ReadInt32();
            var attributes = (CmsDataAttributes)reader.ReadInt32();
            int length = reader.ReadInt32();
            long payloadEnd = reader.BaseStream.Position + length;
            if (length < 0 || payloadEnd > end)
                throw new InvalidDataException("A block runs past the end of the file.");

            switch (type)
            {
                case CmsDataType.Root:
                    depositions.AddRange(ReadBlocks(reader, payloadEnd));
                    break;
                case CmsDataType.Deposition:
                    var payload = reader.ReadBytes(length);
                    depositions.Add(attributes.HasFlag(CmsDataAttributes.IsExternal)
                        ? ReadDeposition(System.IO.File.ReadAllBytes(System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(Path)!, Encoding.UTF8.GetString(payload).Trim())))
                        : ReadDeposition(payload));
                    break;
            }

            reader.BaseStream.Position = payloadEnd;
        }

        return depositions;
    }

    private static DepositionDto ReadDeposition(byte[] xml)
    {
        using var stream = new MemoryStream(xml);
        using var reader = XmlReader.Create(stream);
        return new XmlSerializer(typeof(DepositionDto), new XmlRootAttribute("deposition")).Deserialize(reader) as DepositionDto
            ?? throw new InvalidDataException("A deposition block holds no deposition.");
    }
}
