namespace OblaRo.Data
{
    public enum DatabaseHealthCheckLevel
    {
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
