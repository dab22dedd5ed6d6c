/*
 * Third-level media record that is both a child and a parent, tied to its L2 by L2Id and by a
 * Parent property narrowed to IL2Media.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;
using System;

namespace OblaRo.Models
{
    public interface IL3Media : IParentMediaRecord, IChildMediaRecord
    {
        int L2Id { get; set; }

        string? Filename { get; set; }

        L3Flags Flags { get; set; }

        new IL2Media? Parent { get; set; }
    }
}
