/*
 * Root document for one transcript, wrapping a single deposition element. Create builds it from a
 * deposition in one of two ways: awaiting a repository and file manager, or using segments already
 * in hand. The CopyTo overloads apply only the first deposition, ignore any others, and do nothing
 * when the array is null or empty.
 */
#region

using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;

#endregion

namespace OblaRo.Dto;

[XmlRoot("oblaRo")]
public class TranscriptDto : RootDto<Deposition>
{
    public TranscriptDto() : base(null)
    {

    }

    [XmlElement("deposition")]
    public DepositionDto[] Depositions { get; set; }

    public override void CopyTo(Deposition destination, bool deepCopy = false)
    {
        Depositions?.FirstOrDefault()?.CopyTo(destination, deepCopy);
    }

    /// <summary>
    /// sortByPageLine passes straight to the deposition's CopyTo.
    /// </summary>
    public void CopyTo(Transcript destination, bool sortByPageLine)
    {
        Depositions?.FirstOrDefault()?.CopyTo(destination, sortByPageLine);
    }

    public static async Task<TranscriptDto> Create(Deposition source, IRepositoryReadContext repo, IFileManager fileManager)
    {
        var container = new TranscriptDto();
        container.Depositions = new[] { await DepositionDto.Create(source, repo, fileManager) };
        return container;
    }

    public static TranscriptDto Create(Deposition source, IReadOnlyArray<DepositionSegment> segments, IFileManager fileManager)
    {
        var container = new TranscriptDto();
        container.Depositions = new[] { DepositionDto.Create(source, segments, fileManager) };
        return container;
    }
}
