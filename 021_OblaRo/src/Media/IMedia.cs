/*
 * Base contract for loaded media. It is reference counted asynchronously, raises StatusChanged,
 * Changing and Changed plus property-change notifications, and exposes status flags, size,
 * resolution, its context and its parameters. Enhance takes a vertical resolution and returns a
 * bool.
 */
using OblaRo.Spatial;
using System.ComponentModel;

namespace OblaRo.Media;

public interface IMedia
    : IReferenceCounterAsync
    , INotify
    , INotifyPropertyChanged
{
    event EventHandler<ValueChangeEventArgs<MediaStatus>>? StatusChanged;
    event EventHandler? Changing;
    event EventHandler? Changed;

    bool Enhance(int verticalResolution, CancellationToken token = default);
    SizeI Resolution { get; }
    Size Size { get; }
    MediaStatus Status { get; }
    bool IsLoaded { get; }
    bool IsFailed { get; }
    bool IsMissing { get; }
    IMediaContext MediaContext { get; }
    IMediaParameters Parameters { get; }
}
