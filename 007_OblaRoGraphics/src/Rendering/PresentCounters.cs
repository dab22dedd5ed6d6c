using System.Threading;

namespace OblaRo.Graphics.Rendering;

public sealed class PresentCounters
{
   /// <summary>
   /// Every field is touched only through Interlocked, so the render thread and readers can use it
   /// concurrently.
   /// </summary>
   long _passPresentTicks;
   long _presented;
   long _coalesced;
   long _handOffTicks;
   long _publishLatencyTicks;

   /// <summary>Adds time swapping buffers to the current frame's GPU pass time.</summary>
   public void AddPassPresentTicks(long ticks)
      => Interlocked.Add(ref _passPresentTicks, ticks);

   /// <summary>
   /// Returns and clears the swap time since the last call, to fold into the
   /// frame's GPU pass time.
   /// </summary>
   public long TakePassPresentTicks() => Interlocked.Exchange(ref _passPresentTicks, 0);

   /// <summary>
   /// Records one displayed frame, the time spent handing it off and its
   /// publish latency.
   /// </summary>
   public void Presented(long handOffTicks, long publishLatencyTicks = 0)
   {
      // The three additions are separate atomic operations, so a concurrent reader may see the
      // count updated before the tick totals.
      Interlocked.Increment(ref _presented);
      Interlocked.Add(ref _handOffTicks, handOffTicks);
      Interlocked.Add(ref _publishLatencyTicks, publishLatencyTicks);
   }

   /// <summary>
   /// Records a rendered frame that never reached the output.
   /// </summary>
   public void Coalesced() => Interlocked.Increment(ref _coalesced);

   /// <summary>
   /// Interlocked.Read keeps 64-bit reads whole even on 32-bit processes.
   /// </summary>
   public long PresentedFrames => Interlocked.Read(ref _presented);

   public long CoalescedFrames => Interlocked.Read(ref _coalesced);

   public long HandOffTicks => Interlocked.Read(ref _handOffTicks);

   public long PublishLatencyTicks => Interlocked.Read(ref _publishLatencyTicks);
}
