/*
 * Flag set for data attributes, where None is zero and IsExternal is the single bit 1.
 */
using System;

namespace OblaRo.Models
{
    [Flags]
    public enum CmsDataAttributes
    {
        None = 0,
        IsExternal = 0b1,
    }
}
