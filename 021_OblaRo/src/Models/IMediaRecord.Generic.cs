/*
 * Adds typed attributes to a media record, where TAttr must be a class implementing
 * IMediaAttributes and Attributes hides the untyped base property.
 */
namespace OblaRo.Models
{
    public interface IMediaRecord<TAttr> : IMediaRecord where TAttr : class, IMediaAttributes
    {
        TAttr GetAttributes();

        new TAttr Attributes { get; }
    }
}
