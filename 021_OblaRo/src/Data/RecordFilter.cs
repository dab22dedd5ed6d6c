/*
 * Defines record filters that each test one field of an IRecord in memory and can also render
 * themselves as a data expression through an IDataExpressionProvider. Three generic bases hold a
 * single value, a list of values, or a min and max range. In each base, IsMatch first asks the
 * subclass to pull the field out of the record with TryGetRecordValue, and only then compares the
 * value with IsValueMatch, so a record of the wrong kind never matches. Concrete filters fix the
 * field name, choose which record types carry that field, and use IsValidForSource to say which
 * sources they fit. ExcludesAllRecords lets a filter report in advance that no record can pass it.
 */
using OblaRo.Comparers;
using OblaRo.Extensions;
using OblaRo.Models;
using System.Text.RegularExpressions;

namespace OblaRo.Data
{
    /// <summary>
    /// Base for filters that compare against one Value. FieldName and Value have public setters, so
    /// a filter can be changed in place after construction, while Clone builds a new instance from
    /// the current state.
    /// </summary>
    public abstract class RecordFilterBase<TValue> : IRecordFilter<TValue>
    {
        protected RecordFilterBase(string fieldName, TValue value)
        {
            FieldName = fieldName;
            Value = value;
        }

        public bool IsMatch(IRecord record)
        {
            // The && short-circuits, so IsValueMatch runs only when the subclass could read the
            // field. A record it cannot read fails without any comparison.
            return TryGetRecordValue(record, out TValue recordValue) && IsValueMatch(recordValue);
        }

        public abstract IRecordFilter Clone();

        public abstract bool TryGetRecordValue(IRecord record, out TValue recordValue);
        public abstract bool IsValueMatch(TValue recordValue);
        public abstract string ToDataExpression(IDataExpressionProvider exp);

        /// <summary>
        /// By default any source is accepted. Subclasses narrow this to sources of the record types
        /// they can read.
        /// </summary>
        public virtual bool IsValidForSource(IRecordSource source) => true;
        public string FieldName { get; set; }
        public TValue Value { get; set; }
        /// <summary>
        /// By default a single value is not taken to rule out every record. Subclasses override
        /// this for values that can match nothing, for example PrimaryKeyFilter with a key of zero
        /// or less.
        /// </summary>
        public virtual bool ExcludesAllRecords => false;
    }

    public abstract class RecordFilterMultipleBase<TValue> : IRecordFilter<TValue>
    {
        protected RecordFilterMultipleBase(string fieldName, IEnumerable<TValue> values)
        {
            FieldName = fieldName;
            // A null sequence leaves Values empty, which makes ExcludesAllRecords true. Values is
            // created by its initializer before this body runs, so AddRange always has a list to
            // add to.
            if (values != null)
            {
                Values.AddRange(values);
            }
        }

        public bool IsMatch(IRecord record) => TryGetRecordValue(record, out TValue recordValue) && IsValueMatch(recordValue);

        public abstract IRecordFilter Clone();

        public abstract bool TryGetRecordValue(IRecord record, out TValue recordValue);

        public virtual bool IsValidForSource(IRecordSource source) => true;

        public abstract bool IsValueMatch(TValue recordValue);
        public abstract string ToDataExpression(IDataExpressionProvider exp);

        public string FieldName { get; set; }
        /// <summary>
        /// An empty list can match nothing, so such a filter reports that it excludes all records.
        /// Subclasses may add further cases on top of this rule.
        /// </summary>
        public virtual bool ExcludesAllRecords => Values.Count == 0;

        /// <summary>
        /// The property is get-only but the list can be changed, so callers may add or remove
        /// values after construction. ExcludesAllRecords always reflects the current count.
        /// </summary>
        public List<TValue> Values { get; } = new List<TValue>();
    }

    public abstract class RangeRecordFilter<TValue> : IRecordFilter<TValue>
    {
        protected RangeRecordFilter(string fieldName, TValue min, TValue max)
        {
            FieldName = fieldName;
            MinValue = min;
            MaxValue = max;
        }

        public bool IsMatch(IRecord record)
        {
            return TryGetRecordValue(record, out TValue recordValue) && IsValueMatch(recordValue);
        }

        public abstract IRecordFilter Clone();

        public abstract bool TryGetRecordValue(IRecord record, out TValue recordValue);

        public virtual bool IsValidForSource(IRecordSource source) => true;

        /// <summary>
        /// Both bounds are inclusive. Compare(MinValue, v) &lt;= 0 means MinValue &lt;= v, and
        /// Compare(MaxValue, v) &gt;= 0 means MaxValue &gt;= v. With min 3 and max 7, the value 7
        /// gives a negative result and 0, so it matches. The value 8 gives Compare(7, 8) &lt; 0, so
        /// it fails. If MinValue is greater than MaxValue, no value can pass both tests.
        /// </summary>
        public virtual bool IsValueMatch(TValue recordValue)
        {
            Comparer<TValue> c = Comparer<TValue>.Default;
            int min = c.Compare(MinValue, recordValue);
            int max = c.Compare(MaxValue, recordValue);
            return min <= 0 && max >= 0;
        }

        public virtual string ToDataExpression(IDataExpressionProvider exp)
        {
            string fieldName = GetPreparedFieldName(exp);
            // Equal bounds collapse to a plain equality such as AutoId=5. Otherwise the result is
            // a parenthesised BETWEEN, such as (AutoId BETWEEN 3 AND 7) for min 3 and max 7 with
            // the default value rendering.
            if (EqualityComparer<TValue>.Default.Equals(MinValue, MaxValue))
            {
                return $"{fieldName}={GetPreparedValue(exp, MinValue)}";
            }
            else return $"({fieldName} BETWEEN {GetPreparedValue(exp, MinValue)} AND {GetPreparedValue(exp, MaxValue)})";
        }
        protected virtual string GetPreparedFieldName(IDataExpressionProvider exp) => FieldName;
        /// <summary>
        /// By default a value is written with ToString and no quoting, and a null value becomes an
        /// empty string. Subclasses can override this hook, and GetPreparedFieldName, to render
        /// differently.
        /// </summary>
        protected virtual string GetPreparedValue(IDataExpressionProvider exp, TValue value) => value?.ToString() ?? string.Empty;

        public string FieldName { get; set; }
        public TValue MinValue { get; set; }
        public TValue MaxValue { get; set; }
        public virtual bool ExcludesAllRecords => false;
    }

    /// <summary>
    /// Compares the record's PrimaryKey with Value under the given operator, using AutoId as the
    /// expression field. Every IRecord exposes PrimaryKey, so TryGetRecordValue here always
    /// succeeds.
    /// </summary>
    public sealed class PrimaryKeyInequalityFilter : IntegerInequalityRecordFilter
    {
        /// <summary>
        /// The value comes first and the operator defaults to EqualTo. Clone passes its arguments
        /// in this same order, whereas DisplayOrderFilter takes the operator first.
        /// </summary>
        public PrimaryKeyInequalityFilter(int value, ComparisonOperator op = ComparisonOperator.EqualTo) : base("AutoId", op, value) { }

        public override IRecordFilter Clone() => new PrimaryKeyInequalityFilter(Value, Operator);

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            recordValue = record.PrimaryKey;
            return true;
        }
    }

    public sealed class PrimaryKeyFilter : IntegerRecordFilter
    {
        public PrimaryKeyFilter(int value) : base("AutoId", value) { }

        public override IRecordFilter Clone() => new PrimaryKeyFilter(Value);

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            recordValue = record.PrimaryKey;
            return true;
        }

        /// <summary>
        /// A key of zero or less is reported as matching no record. For example, new
        /// PrimaryKeyFilter(0) excludes all records.
        /// </summary>
        public override bool ExcludesAllRecords => Value <= 0;
    }

    public sealed class PrimaryKeyInFilter : IntegerInRecordFilter
    {
        public PrimaryKeyInFilter(params int[] matchValues) : base("AutoId", matchValues) { }
        public PrimaryKeyInFilter(IEnumerable<int> matchValues) : base("AutoId", matchValues) { }

        /// <summary>
        /// Clone copies the current values into a new array, so later edits to this Values list do
        /// not reach the copy.
        /// </summary>
        public override IRecordFilter Clone() => new PrimaryKeyInFilter(Values.ToArray());

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            recordValue = record.PrimaryKey;
            return true;
        }

        public override bool ExcludesAllRecords
        {
            get
            {
                // An empty Values list already excludes everything under the base rule.
                if (base.ExcludesAllRecords) return true;

                // A list that holds only the key 0 is treated the same way. The list [0, 5] is
                // not, and neither is a list with a single negative key.
                var values = Values.ToList();
                if (values.Count == 1 && values[0] == 0) return true;

                return false;
            }
        }
    }

    public sealed class PrimaryKeyRangeFilter : IntegerRangeRecordFilter
    {
        public PrimaryKeyRangeFilter(int min, int max) : base("AutoId", min, max) { }

        public override IRecordFilter Clone() => new PrimaryKeyRangeFilter(MinValue, MaxValue);

        /// <summary>
        /// Reads PrimaryKey directly, so the lookup cannot fail for any record.
        /// </summary>
        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            recordValue = record.PrimaryKey;
            return true;
        }
    }

    /// <summary>
    /// Matches records whose flags share no bit with Value, tested as (recordValue &amp; Value) ==
    /// 0. With Value 0b0110, flags 0b1001 give 0 and match, while flags 0b0100 give 0b0100 and
    /// fail. A Value of 0 matches every record that carries flags.
    /// </summary>
    public sealed class DoesNotHaveFlagFilter : HasFlagFilterBase
    {
        /// <summary>
        /// Both NotebookFlags and L1Flags are cast to their int bits, so the same filter works with
        /// either enum or with a raw int.
        /// </summary>
        public DoesNotHaveFlagFilter(NotebookFlags flags) : base((int)flags) { }
        public DoesNotHaveFlagFilter(L1Flags flags) : base((int)flags) { }
        public DoesNotHaveFlagFilter(int flags) : base(flags) { }
        public override IRecordFilter Clone() => new DoesNotHaveFlagFilter(Value);
        
        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            // Passes false to the provider, where HasFlagFilter passes true for the same field and
            // bits.
            return exp.FilterNumericBitFlag(FieldName, Value, false);
        }
        public override bool IsValueMatch(int recordValue)
        {
            return (recordValue & Value) == 0;
        }
    }

    /// <summary>
    /// Matches records that have every bit of Value set.
    /// </summary>
    public sealed class HasFlagFilter : HasFlagFilterBase
    {
        public HasFlagFilter(NotebookFlags flags) : base((int)flags) { }
        public HasFlagFilter(L1Flags flags) : base((int)flags) { }
        public HasFlagFilter(int flags) : base(flags) { }
        public override IRecordFilter Clone() => new HasFlagFilter(Value);
         
        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            return exp.FilterNumericBitFlag(FieldName, Value, true);
        }
        public override bool IsValueMatch(int recordValue)
        {
            // With Value 0b0110, flags 0b0111 give 0b0110, which equals Value, so the record
            // matches. Flags 0b0100 give 0b0100, so it fails. A Value of 0 matches every record
            // that carries flags.
            return (recordValue & Value) == Value;
        }
    }

    /// <summary>
    /// Shared base for both flag filters. It fixes the field name Flags and reads the flags from
    /// every record kind that has them.
    /// </summary>
    public abstract class HasFlagFilterBase : RecordFilterBase<int>
    {
        public HasFlagFilterBase(int flags) : base("Flags", flags) { }

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            // Cases are tried in order, so a Notebook is read through Notebook.Flags even if it
            // also implements a media interface. Any other record yields 0 and false, so neither
            // flag filter matches it.
            switch (record)
            {
                case Notebook n:
                    recordValue = (int)n.Flags;
                    return true;
                case IL1Media l1:
                    recordValue = (int)l1.Flags;
                    return true;
                case IL2Media l2:
                    recordValue = (int)l2.Flags;
                    return true;
                case IL3Media l3:
                    recordValue = (int)l3.Flags;
                    return true;
                case IL4Media l4:
                    recordValue = (int)l4.Flags;
                    return true;
                default:
                    recordValue = 0;
                    return false;
            }
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Notebook), MediaRecord.AllTypes);
    }

    /// <summary>
    /// Only child records carry DisplayOrder. Other records fail extraction and never match.
    /// </summary>
    public sealed class DisplayOrderFilter : IntegerInequalityRecordFilter
    {
        /// <summary>
        /// This constructor takes the operator before the value, unlike PrimaryKeyInequalityFilter
        /// and ChildCountFilter, and Clone follows this order.
        /// </summary>
        public DisplayOrderFilter(ComparisonOperator op, int displayOrder) : base("DisplayOrder", op, displayOrder) { }

        public override IRecordFilter Clone() => new DisplayOrderFilter(Operator, Value);

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            if (record is IChildRecord c)
            {
                recordValue = c.DisplayOrder;
                return true;
            }
            recordValue = 0;
            return false;
        }
        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Notebook), MediaRecord.ChildTypes);
    }

    public sealed class ParentKeyFilter : IntegerRecordFilter
    {
        /// <summary>
        /// The field name comes from the source's parent foreign key field. The in-memory match,
        /// however, reads the record's ParentPrimaryKey.
        /// </summary>
        public ParentKeyFilter(IChildSource s, int parentKey) : this(s.FieldInfo.ParentForeignKeyField.Name, parentKey) { }
        /// <summary>
        /// This private overload lets Clone rebuild the filter from the stored FieldName without
        /// needing the source again.
        /// </summary>
        ParentKeyFilter(string parentForeignKeyFieldName, int parentKey) : base(parentForeignKeyFieldName, parentKey) { }

        public override IRecordFilter Clone() => new ParentKeyFilter(FieldName, Value);

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            if (record is IChildRecord c)
            {
                recordValue = c.ParentPrimaryKey;
                return true;
            }
            recordValue = 0;
            return false;
        }
        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Notebook), MediaRecord.ChildTypes);
    }

    public sealed class ParentKeyInFilter : IntegerInRecordFilter
    {
        /// <summary>
        /// Takes the field name from the source's parent foreign key field, as ParentKeyFilter
        /// does. Each record is matched on its ParentPrimaryKey.
        /// </summary>
        public ParentKeyInFilter(IChildSource s, params int[] parentKeys) : this(s.FieldInfo.ParentForeignKeyField.Name, parentKeys) { }
        /// <summary>
        /// This private overload lets Clone rebuild the filter from FieldName and a copy of Values.
        /// </summary>
        ParentKeyInFilter(string parentForeignKeyFieldName, params int[] parentKeys) : base(parentForeignKeyFieldName, parentKeys) { }

        public override IRecordFilter Clone() => new ParentKeyInFilter(FieldName, Values.ToArray());

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            if (record is IChildRecord c)
            {
                recordValue = c.ParentPrimaryKey;
                return true;
            }
            recordValue = 0;
            return false;
        }
        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Notebook), MediaRecord.ChildTypes);
    }

    /// <summary>
    /// Reads ChildCount from parent records and uses Children as the expression field. Records that
    /// are not parents fail extraction.
    /// </summary>
    public sealed class ChildCountFilter : IntegerInequalityRecordFilter
    {
        public ChildCountFilter(int value, ComparisonOperator op = ComparisonOperator.EqualTo) : base("Children", op, value) { }

        public override IRecordFilter Clone() => new ChildCountFilter(Value, Operator);

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            if (record is IParentRecord r)
            {
                recordValue = r.ChildCount;
                return true;
            }
            recordValue = 0;
            return false;
        }
        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(Notebook), MediaRecord.ParentTypes);
    }

    /// <summary>
    /// The operator is fixed to NotEqualTo, which is why Clone can rebuild the filter from Value
    /// alone. It applies only to RecordSourceChange entries and compares their ChangedBy with the
    /// given id.
    /// </summary>
    public class NotChangedByFilter : IntegerInequalityRecordFilter
    {
        public NotChangedByFilter(int userId) : base("ChangedBy", ComparisonOperator.NotEqualTo, userId) { }

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            if (record is RecordSourceChange change)
            {
                recordValue = change.ChangedBy;
                return true;
            }
            recordValue = 0;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(RecordSourceChange));

        public override IRecordFilter Clone() => new NotChangedByFilter(Value);
    }

    /// <summary>
    /// Built with LessThan on ChangedOn against the given time. Only RecordSourceChange entries
    /// supply a value.
    /// </summary>
    public class ChangedBeforeFilter : DateTimeInequalityRecordFilter
    {
        public ChangedBeforeFilter(DateTime value) : base("ChangedOn", ComparisonOperator.LessThan, value) { }

        public override bool TryGetRecordValue(IRecord record, out DateTime recordValue)
        {
            if (record is RecordSourceChange change)
            {
                recordValue = change.ChangedOn;
                return true;
            }
            recordValue = default(DateTime);
            return false;
        }

        public override IRecordFilter Clone() => new ChangedBeforeFilter(Value);

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(RecordSourceChange));

        public override bool ExcludesAllRecords => false;
    }

    /// <summary>
    /// Matches User records on Name. A null or empty Value is reported as excluding all records.
    /// </summary>
    public class UserNameFilter : StringRecordFilter
    {
        public UserNameFilter(string value) : base("Name", value) { }

        public override IRecordFilter Clone() => new UserNameFilter(Value);

        public override bool TryGetRecordValue(IRecord record, out string? recordValue)
        {
            if (record is User u)
            {
                recordValue = u.Name;
                return true;
            }
            recordValue = null;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(User));

        public override bool ExcludesAllRecords => string.IsNullOrEmpty(Value);
    }

    /// <summary>
    /// Matches User records on Machine. A null or empty Value excludes all records, as in
    /// UserNameFilter.
    /// </summary>
    public class UserMachineFilter : StringRecordFilter
    {
        public UserMachineFilter(string value) : base("Machine", value) { }

        public override IRecordFilter Clone() => new UserMachineFilter(Value);

        public override bool TryGetRecordValue(IRecord record, out string? recordValue)
        {
            if (record is User u)
            {
                recordValue = u.Machine;
                return true;
            }
            recordValue = null;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(User));

        public override bool ExcludesAllRecords => string.IsNullOrEmpty(Value);
    }
    
    /// <summary>
    /// Exact-name filter for records of type TRecord. In leading-zero mode it matches through a
    /// pattern built by RegexFilterHelper.IgnoreLeadingZeroes instead of the base string
    /// comparison.
    /// </summary>
    public abstract class NameFilter<TRecord> : StringRecordFilter where TRecord : ICaseRecord
    {
        protected NameFilter(string value, bool ignoreLeadingZeros) : base("Name", value)
        {
            IgnoreLeadingZeros = ignoreLeadingZeros;
        }

        public override bool TryGetRecordValue(IRecord record, out string? recordValue)
        {
            if (record is TRecord r)
            {
                recordValue = r.Name;
                return true;
            }
            recordValue = null;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(TRecord));

        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            // A null Value is treated as empty. The regex path is taken only when the filter's own
            // text contains a digit; otherwise the base string expression is used.
            string? value = Value ?? string.Empty;
            if (IgnoreLeadingZeros && value.ContainsDigit())
            {
                return exp.FilterTextMatchesRegex(FieldName, RegexFilterHelper.IgnoreLeadingZeroes(value));
            }
            return base.ToDataExpression(exp);
        }

        public override bool IsValueMatch(string? recordValue)
        {
            // Here the digit test is on the record's name, not on the filter text. A record name
            // without digits therefore falls back to the base comparison even in leading-zero
            // mode.
            if (IgnoreLeadingZeros && recordValue.ContainsDigit())
            {
                // Regex.IsMatch throws on a null input string, so null is replaced with empty
                // first.
                recordValue ??= string.Empty;
                return Regex.IsMatch(recordValue, RegexFilterHelper.IgnoreLeadingZeroes(Value ?? string.Empty));
            }
            return base.IsValueMatch(recordValue);
        }

        /// <summary>
        /// An empty or missing name to search for is reported as matching nothing.
        /// </summary>
        public override bool ExcludesAllRecords => string.IsNullOrEmpty(Value);

        public bool IgnoreLeadingZeros { get; }
    }

    public abstract class NameInFilter<TRecord> : StringInRecordFilter where TRecord : ICaseRecord
    {
        protected NameInFilter(params string[] matchValues) : base("Name", matchValues) { }

        public override bool TryGetRecordValue(IRecord record, out string recordValue)
        {
            if (record is TRecord c)
            {
                // A null Name becomes empty, so the list comparison never sees null. Records that
                // are not TRecord fail extraction.
                recordValue = c.Name ?? string.Empty;
                return true;
            }
            recordValue = string.Empty;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(TRecord));
    }

    /// <summary>
    /// Contains variant of the name filter. In leading-zero mode the pattern is first built by
    /// IgnoreLeadingZeroes and then wrapped by RegexFilterHelper.Contains, in that order, both in
    /// the expression and in the in-memory match.
    /// </summary>
    public abstract class NameContainsFilter<TRecord> : StringContainsRecordFilter where TRecord : ICaseRecord
    {
        protected NameContainsFilter(string value, bool ignoreLeadingZeros) : base("Name", value)
        {
            IgnoreLeadingZeros = ignoreLeadingZeros;
        }
        
        public override bool TryGetRecordValue(IRecord record, out string recordValue)
        {
            if (record is TRecord c)
            {
                // A null Name becomes empty. Records of any other type fail extraction and are not
                // matched.
                recordValue = c.Name ?? string.Empty;
                return true;
            }
            recordValue = string.Empty;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(TRecord));

        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            string? value = Value;
            if (IgnoreLeadingZeros && value.ContainsDigit())
            {
                value = RegexFilterHelper.IgnoreLeadingZeroes(value);
                value = RegexFilterHelper.Contains(value);
                return exp.FilterTextMatchesRegex(FieldName, value);
            }
            return base.ToDataExpression(exp);
        }

        public override bool IsValueMatch(string? recordValue)
        {
            if (IgnoreLeadingZeros && recordValue.ContainsDigit())
            {
                string regex = RegexFilterHelper.IgnoreLeadingZeroes(Value ?? string.Empty);
                regex = RegexFilterHelper.Contains(regex);
                return Regex.IsMatch(recordValue, regex);
            }
            return base.IsValueMatch(recordValue);
        }

        public bool IgnoreLeadingZeros { get; }
    }

    /// <summary>
    /// Compares attachment database ids as strings. DatabaseId arguments are turned into their
    /// ToString form at construction, and the record's AttachmentDatabaseId is turned into the same
    /// form at match time, so both sides compare as text.
    /// </summary>
    public abstract class AttachmentDatabaseIdInFilter<TRecord> : StringInRecordFilter where TRecord : ICaseRecord
    {
        protected AttachmentDatabaseIdInFilter(string attachmentDatabaseIdFieldName, params DatabaseId[] matchValues) : base(attachmentDatabaseIdFieldName, matchValues.SelectToArray(v => v.ToString())) { }
        protected AttachmentDatabaseIdInFilter(string attachmentDatabaseIdFieldName, params string[] matchValues) : base(attachmentDatabaseIdFieldName, matchValues) { }

        public override bool TryGetRecordValue(IRecord record, out string recordValue)
        {
            // The record must be both a TRecord and an IRecordWithAttachment; otherwise it fails
            // extraction and does not match.
            if (record is TRecord && record is IRecordWithAttachment r)
            {
                recordValue = r.AttachmentDatabaseId.ToString();
                return true;
            }
            recordValue = string.Empty;
            return false;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForAnyType(typeof(TRecord));
    }
}
