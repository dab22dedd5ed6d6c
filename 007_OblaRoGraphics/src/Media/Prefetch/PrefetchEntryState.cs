/*
 * Names the states a prefetch entry can hold.
 */
namespace OblaRo.Graphics.Media.Prefetch;

public enum PrefetchEntryState
{
    Queued,
    Loading,
    Ready,
    Failed,
    Canceled,
}
