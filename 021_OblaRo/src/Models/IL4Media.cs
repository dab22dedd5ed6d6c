/*
 * Media record under an L3 that, unlike L1 to L3, is not a parent, and exposes its start as both
 * double and TimeSpan and its position as both int and PageLine.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;
using System;

namespace OblaRo.Models
{
    public interface IL4Media : IChildMediaRecord
    {
        int L3Id { get; set; }

        double Start { get; set; }

        TimeSpan StartTime { get; set; }

        int PgLn { get; set; }

        PageLine PageLine { get; set; }

        L4Flags Flags { get; set; }

        new IL3Media? Parent { get; set; }
    }
}
