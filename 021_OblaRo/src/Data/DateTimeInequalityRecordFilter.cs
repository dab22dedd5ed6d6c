/*
 * Filters records on a DateTime field by one comparison operator against a fixed value. The same
 * operator drives both outputs: a data-layer expression built by the provider and an in-memory
 * match against a record's value, so both paths select the same records.
 */
namespace OblaRo.Data
{
    public abstract class DateTimeInequalityRecordFilter : RecordFilterBase<System.DateTime>
    {
        protected DateTimeInequalityRecordFilter(
            string fieldName,
            ComparisonOperator op,
            System.DateTime value)
            : base(fieldName, value)
        {
            Operator = op;
        }

        public override string ToDataExpression(
            IDataExpressionProvider exp)
        {
            // The field name, value and operator are handed to the provider unchanged, and the
            // provider decides the expression text.
            return exp.FilterDateTime(FieldName, Value, Operator);
        }

        /// <summary>
        /// DateTime comparisons use ticks only, so two values with equal ticks but different Kind
        /// count as equal. Any operator outside the six handled here throws NotSupportedException.
        /// </summary>
        public override bool IsValueMatch(System.DateTime recordValue)
        {
            switch (Operator)
            {
                case ComparisonOperator.NotEqualTo:
                    return recordValue != Value;

                case ComparisonOperator.EqualTo:
                    return recordValue == Value;

                case ComparisonOperator.GreaterThan:
                    return recordValue > Value;

                case ComparisonOperator.GreaterThanOrEqualTo:
                    return recordValue >= Value;

                case ComparisonOperator.LessThan:
                    return recordValue < Value;

                case ComparisonOperator.LessThanOrEqualTo:
                    return recordValue <= Value;

                default:
                    throw new System.NotSupportedException();
            }
        }

        public ComparisonOperator Operator { get; }
    }
}
