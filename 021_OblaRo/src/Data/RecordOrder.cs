/*
 * Describes a sort on one field in two forms: a Comparison<IRecord> for sorting records in memory,
 * and a field name with a direction that an IDataExpressionProvider turns into an order
 * expression. The constructor is private, so instances come from the static factories, which pair
 * a field name with a getter that reads the value from a record.
 */
using OblaRo.Comparers;
using OblaRo.Models;

namespace OblaRo.Data
{
    public class RecordOrder : IRecordOrder
    {
        RecordOrder(string fieldName, Comparison<IRecord> comparison, bool isDescending = false)
        {
            FieldName = fieldName;
            Comparison = comparison;
            IsDescending = isDescending;
        }

        /// <summary>
        /// The copy shares the same Comparison delegate.
        /// </summary>
        public IRecordOrder Clone() => new RecordOrder(FieldName, Comparison, IsDescending);

        public string FieldName { get; }
        public bool IsDescending { get; }
        public bool IsAscending => !IsDescending;
        public Comparison<IRecord> Comparison { get; }

        public string ToDataExpression(IDataExpressionProvider exp, string? locationAlias = null)
        {
            string field = FieldName;
            // A non-blank alias is joined to the field with a dot, so alias t and field Name give
            // t.Name.
            if (!string.IsNullOrWhiteSpace(locationAlias)) field = locationAlias + "." + field;
            return exp.Order(field, !IsAscending);
        }
        
        public static IRecordOrder ByPrimaryKey(IRecordSource source, bool isDescending = false) => By(source.FieldInfo.PrimaryKeyField.Name, GetPrimaryKey, isDescending);
        public static IRecordOrder ByParentKey(IChildSource source, bool isDescending = false) => By(source.FieldInfo.ParentForeignKeyField.Name, GetParentKey, isDescending);
        public static IRecordOrder ByDisplayOrder(bool isDescending = false) => By(nameof(IChildRecord.DisplayOrder), GetDisplayOrder, isDescending);
        /// <summary>
        /// Orders by the IL1Media Id text through IdComparer. Records that are not IL1Media pass
        /// null to the comparer.
        /// </summary>
        public static IRecordOrder ByL1Barcode(bool isDescending = false) => new RecordOrder("ID", (x, y) => (isDescending ? -1 : 1) * IdComparer.Default.Compare(GetL1Barcode(x), GetL1Barcode(y)), isDescending);

        /// <summary>
        /// Descending order comes from negating the comparison, so sorting with Comparison alone
        /// already gives the right direction. A null value becomes int.MaxValue, so records without
        /// the field sort after all others in ascending order and before them in descending order.
        /// For example, a display order of 2 is compared with null as 2 against int.MaxValue.
        /// </summary>
        public static IRecordOrder By(string fieldName, Func<IRecord, int?> fieldValueGetter, bool isDescending = false) => new RecordOrder(fieldName, (x, y) =>
            (isDescending ? -1 : 1) *
            Comparer<int>.Default.Compare(fieldValueGetter(x) ?? int.MaxValue, fieldValueGetter(y) ?? int.MaxValue),
            isDescending);

        /// <summary>
        /// Uses the same scheme, with DateTime.MaxValue taking the place of a missing date.
        /// </summary>
        public static IRecordOrder By(string fieldName, Func<IRecord, DateTime?> fieldValueGetter, bool isDescending = false) => new RecordOrder(fieldName, (x, y) =>
    (isDescending ? -1 : 1) *
    Comparer<DateTime>.Default.Compare(fieldValueGetter(x) ?? DateTime.MaxValue, fieldValueGetter(y) ?? DateTime.MaxValue),
            isDescending);


        /// <summary>
        /// Compares strings case-insensitively by ordinal. StringComparer ranks null before any
        /// string, so records with no value come first in ascending order.
        /// </summary>
        public static IRecordOrder By(string fieldName, Func<IRecord, string?> fieldValueGetter, bool isDescending = false) => new RecordOrder(fieldName, (x, y) =>
            (isDescending ? -1 : 1) *
            StringComparer.OrdinalIgnoreCase.Compare(fieldValueGetter(x), fieldValueGetter(y)),
            isDescending);

        /// <summary>
        /// Non-child records give null here, which the int factory then maps to int.MaxValue.
        /// </summary>
        static int? GetDisplayOrder(IRecord record) => (record as IChildRecord)?.DisplayOrder;
        static int? GetPrimaryKey(IRecord record) => record.PrimaryKey;
        static int? GetParentKey(IRecord record) => (record as IChildRecord)?.ParentPrimaryKey;
        static string? GetL1Barcode(IRecord record) => (record as IL1Media)?.Id;
    }
}
