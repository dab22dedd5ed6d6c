/*
 * Carries the wall-clock time measured between consecutive interval events.
 */
using System;

namespace OblaRo.Utils
{
  public class TimerEventArgs : EventArgs
  {
    public TimerEventArgs(TimeSpan actualElapsed)
    {
      ActualElapsed = actualElapsed;
    }

    public TimeSpan ActualElapsed { get; }
  }
}
