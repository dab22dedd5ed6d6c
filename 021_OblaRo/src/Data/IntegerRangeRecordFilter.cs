/*
 * Fixes the generic range filter to int bounds, leaving subclasses to supply the field name and
 * limits.
 */
namespace OblaRo.Data;

public abstract class IntegerRangeRecordFilter : RangeRecordFilter<int> {
    protected IntegerRangeRecordFilter(string fieldName, int min, int max) : base(fieldName, min, max) { }
}
