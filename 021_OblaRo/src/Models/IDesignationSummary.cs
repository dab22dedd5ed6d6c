/*
 * Per-highlighter totals of designation count and duration, comparable to other summaries for
 * ordering.
 */
using System;

namespace OblaRo.Models;

public interface IDesignationSummary : IComparable<IDesignationSummary>
{
    int HighlighterId { get; }
    int DesignationCount { get; }
    TimeSpan Duration { get; }
}
