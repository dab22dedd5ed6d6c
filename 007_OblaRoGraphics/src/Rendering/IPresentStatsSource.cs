namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Implementers report cumulative counts; PublishLatencyTicks has a default that reports zero.
/// </summary>
public interface IPresentStatsSource
{
   /// <summary>Swap GPU time recorded since the last call, in ticks.</summary>
   long TakePassPresentTicks();

   long PresentedFrames { get; }

   long CoalescedFrames { get; }

   /// <summary>
   /// Total ticks between frame publication and pass start, across presented
   /// frames; zero unless a source records it.
   /// </summary>
   long PublishLatencyTicks => 0;

   /// <summary>
   /// Total ticks spent handing frames off, across presented frames.
   /// </summary>
   long HandOffTicks { get; }
}
