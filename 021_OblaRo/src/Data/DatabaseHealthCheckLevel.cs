namespace OblaRo.Data
{
    public enum DatabaseHealthCheckLevel
    {
        /// <summary>
        /// No check: health results at this level list no tables.
        /// </summary>
        None = -1,

        QuickCheck,
        IntegrityCheck,
        IntegrityCheckTables,
        RecordCounts,

        /// <summary>
        /// Default and Full alias the first and last members. A level added after RecordCounts must
        /// also move Full.
        /// </summary>
        Default = QuickCheck,
        Full = RecordCounts
    }
}
