/*
 * Typed media: adds Info and Parameters typed to the given parameter and info types.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IMedia<TMediaParams, TInfo>
    : IMedia
    where TMediaParams : IMediaParameters
    where TInfo : IMediaInfo
{
    TInfo Info { get; }
    TMediaParams Parameters { get; }
}
