/*
 * L4 link record carrying an attachment, whose Attributes property is narrowed to LinkAttributes.
 */
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models
{
    public interface ILinkRecord : IL4Media, IRecordWithAttachment, IMediaRecord<LinkAttributes>
    {
        new LinkAttributes Attributes { get; }
    }
}
