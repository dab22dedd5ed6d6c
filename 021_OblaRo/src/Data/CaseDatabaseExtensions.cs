
/*
 * Extension methods on ICaseDatabase that create, upgrade and maintain a case database. Upgrade
 * reads the single CaseVersion record and compares it with Constants.CaseDatabaseSchemaVersion. It
 * then runs the upgraders in order, 1.2 to 1.17 and then 1.17 onward. Each step stores its new
 * version through UpdateCaseVersion in its own committed transaction, so a rerun after an
 * interruption starts from the last recorded step. Index locations queued by the steps are rebuilt
 * once at the end. Initialize seeds a new database, PurgeChanges trims the change records, and the
 * two Select methods read case properties or register the current user.
 */
namespace OblaRo.Data;

public static class CaseDatabaseExtensions
{
    /// <summary>
    /// Performs all steps necessary to migrate a database to the current version.
    /// </summary>
    public static bool Upgrade
    (
      this ICaseDatabase db,
      IDataContext dataContext,
      IExecutionStatus? status)
    {
        IRecordSources sources = dataContext.RecordSources;

        //CaseVersion
        CaseVersion caseVersion; 
        using (var t = db.BeginTransaction(DatabaseAccess.ReadOnly))
        {
            // The version is read in a read-only transaction that is disposed before any upgrade
            // step opens its own write transactions.
            var cvs = db.Select(t, sources.CaseVersion, RecordRange.First, status)
                .ToReadOnly<CaseVersion>();
            // Exactly one version record is accepted; an empty table or several records both
            // throw.
            if (cvs.Count != 1)
                throw new CaseDatabaseException(Properties.Resources.Case_OpenCase_ErrorCasePropertiesNotValid);
            caseVersion = cvs[0];
            Guard.IsNotNull(caseVersion, "version");
        }

        // System.Version parses the stored string, so "1.15" gives Major 1 and Minor 15; a
        // malformed string throws here.
        var current = new Version(caseVersion.Version);
        var next = new Version(Constants.CaseDatabaseSchemaVersion);

        // A database newer than the schema constant is left untouched and still reported as
        // usable; only an exact match gets the search index check.
        if (current >= next)
        {
            if (current == next)
                db.EnsureSearchIndex(false, status);
            return true; 
        }

        //Recreate Indices
        var rebuildIndices = new List<RecordSourceLocation>();

        // Anything below 1.2 has no upgrade path and is rejected before any change is written.
        if (current.Major == 1 && current.Minor < 2)
            throw new CaseDatabaseVersionIncompatibleException();

        // This call's return value is ignored: UpdateCaseVersion changes caseVersion in place, so
        // the second upgrader re-reads caseVersion.Version and continues from wherever the first
        // one stopped.
        Upgrade_1_2_To_1_17(caseVersion, db, rebuildIndices, dataContext, status);
        current = Upgrade_1_17_To_Current(caseVersion, db, rebuildIndices, dataContext, status);

        //Rebuild stale indices
        if (rebuildIndices.Count > 0)
            db.RecreateIndices(rebuildIndices.AsReadOnlyArray(), status);

        //Done
        UpdateCaseVersion(current.ToString(), caseVersion, db, sources, status);
        // Returns false when the upgraders stop below the schema constant, for example when the
        // constant names a version that no step sets.
        return current == next;
    }

    /// <summary>
    /// Writes the first user, the case properties and the default highlighters in one transaction,
    /// committed only after all three inserts succeed.
    /// </summary>
    public static void Initialize(this ICaseDatabase caseDatabase, IDataContext dataContext)
    {
        using(var t = caseDatabase.BeginTransaction())
        {
            // The case is named after the folder that holds the database file: a path ending in
            // Alpha\case.db yields "Alpha".
            string caseName = Path.GetFileName(Path.GetDirectoryName(caseDatabase.Path));
            var user = new User(dataContext)
            {
                Name = Environment.UserName,
                Machine = Environment.MachineName,
                LastTime = DateTime.UtcNow
            }; 
            // The schema version is stamped as current, so a later Upgrade on this database takes
            // the current == next path.
            var props = new CaseProperties(dataContext)
            {
                Name = caseName, 
                CreatedBy = user.AutoId,
                Version = Constants.CaseDatabaseSchemaVersion,
            };

            var activityLogAspects = dataContext.AppSettings.General.DefaultCaseActivityLogAspects;
            // Application default aspects replace the property defaults only when the setting
            // lists at least one; an empty list keeps the CaseProperties defaults.
            if (activityLogAspects.Count > 0)
            {
                props.Settings.ActivityLogAspects.Clear();
                props.Settings.ActivityLogAspects.AddRange(activityLogAspects);
            }

            // Each default highlighter from the settings is copied into a new record bound to this
            // data context rather than inserted directly.
            var highlighters = dataContext.AppSettings.Designations.DefaultHighlighters
                .SelectToReadOnly(s =>
                {
                    var h = new Highlighter(dataContext);
                    s.CopyTo(h, true);
                    return h;
                });

            caseDatabase.Insert(t, dataContext.RecordSources.Users, user.AsReadOnlyArrayOf());
            caseDatabase.Insert(t, dataContext.RecordSources.CaseProperties, props.AsReadOnlyArrayOf());
            caseDatabase.Insert(t, dataContext.RecordSources.Highlighters, highlighters);
            caseDatabase.CommitTransaction(t);
        }
    }

    /// <summary>
    /// Clears old change data.
    /// </summary>
    public static void PurgeChanges
    (
      this ICaseDatabase db,
      IDataContext dataContext,
      CancellationToken t = default)
    {
        // Uses the constant retention and keep count.
        PurgeChanges(db, dataContext,
          Constants.CaseDatabaseChangesRetention,
          Constants.CaseDatabaseChangesKeepCount, t);
    }

    /// <summary>
    /// Clears old change data, retaining <paramref name="keepCount"/> and data after <paramref name="retention"/>.
    /// </summary>
    public static void PurgeChanges
    (
      this ICaseDatabase db,
      IDataContext dataContext,
      TimeSpan retention,
      int keepCount,
      CancellationToken t = default)
    {
        // The highest primary key minus keepCount sets a key bound. Rows below that bound are
        // deleted only if they also changed before the retention cutoff. E.g. highest key 1500 and
        // keepCount 1000 give bound 500, so only old rows with keys under 500 go. An empty table,
        // or a highest key of keepCount or less, returns without deleting.
        using(var dt = db.BeginTransaction())
        {
            var source = dataContext.RecordSources.Changes;
            // Ordered by primary key with MaxCount 1; the single returned record is taken as the
            // one with the highest key.
            var filter = new RecordRange()
            {
                Order = RecordOrder.ByPrimaryKey(source, true),
                MaxCount = 1
            };
            var record = db.Select(dt, source, filter, t);
            int purgePK = record.Count > 0 ? record[0].PrimaryKey - keepCount : 0;
            if (purgePK <= 0)
                return;

            // The cutoff is computed in UTC.
            var before = DateTime.UtcNow - retention;
            // With And, a row must satisfy both filters to be deleted.
            var purgeFilter = new RecordFilterList(RecordFilterCombineMethod.And)
            {
                new ChangedBeforeFilter(before),
                new PrimaryKeyInequalityFilter(purgePK, ComparisonOperator.LessThan)
            };
            int result = db.DeleteWhere(dt, source, purgeFilter, t);
            // The transaction is committed only when rows were actually removed; otherwise it is
            // disposed without a commit.
            if (result > 0)
                db.CommitTransaction(dt);
        }
    }

    /// <summary>
    /// Selects the case property record in the specified database.
    /// </summary>
    public static CaseProperties? SelectCaseProperties(
      this ICaseDatabase db,
      IRecordSources sources)
    {
        // Like the version check in Upgrade, this requires exactly one properties record and
        // throws on zero or several.
        using (var t = db.BeginTransaction(DatabaseAccess.ReadOnly))
        {
            var props = db.Select(t, sources.CaseProperties, RecordRange.First).ToReadOnly<CaseProperties>();
            if (props.Count != 1)
                throw new CaseDatabaseException(Properties.Resources.Case_OpenCase_ErrorCasePropertiesNotValid);
            return props[0];
        }
    }

    /// <summary>
    /// Looks up users by the OS account name. It prefers a record for this machine (compared
    /// case-insensitively) or one with no machine set, and fills in the machine on the latter. If
    /// nothing matches, it creates a new record. The chosen user always gets a fresh LastTime and
    /// is written back in a committed transaction.
    /// </summary>
    public static User SelectCurrentUser(this ICaseDatabase db, IDataContext dataContext)
    {
        User result;
        using (var t = db.BeginTransaction())
        {
            var filter = new RecordRange(new UserNameFilter(Environment.UserName));
            var users = db.Select(t, dataContext.RecordSources.Users, filter)
                .ToReadOnlyWhereOfType<User>();
            var machine = Environment.MachineName;
            var user = users.Where(u => string.Equals(machine, u.Machine, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(u.Machine)).FirstOrDefault();
            if (user == null)
                user = new User(dataContext){Name = Environment.UserName, Machine = machine};
            else if (string.IsNullOrEmpty(user.Machine))
                user.Machine = machine;
            user.LastTime = DateTime.UtcNow;
            // IsPhantom selects insert for a record not yet stored and update for an existing one.
            if (user.IsPhantom)
                db.Insert(t, dataContext.RecordSources.Users, user.AsReadOnlyArrayOf());
            else
                db.Update(t, dataContext.RecordSources.Users, user.AsReadOnlyArrayOf());
            db.CommitTransaction(t);
            result = user;
        }
        return result;
    }

    //Upgraders

    private static Version Upgrade_1_17_To_Current
    (
      CaseVersion caseVersion,
      ICaseDatabase db,
      List<RecordSourceLocation> rebuildIndices,
      IDataContext dataContext,
      IExecutionStatus? status)
    {
        // The version is re-read from caseVersion, which the earlier upgrader may already have
        // advanced.
        var result = new Version(caseVersion.Version);
        var sources = dataContext.RecordSources; 

        //1.17 -> 1.18
        if (result.Major == 1 && result.Minor < 18)
        {
            // Case settings are rewritten only when the application defines default aspects; the
            // version still moves to 1.18 either way.
            var activityLogAspects = dataContext.AppSettings.General.DefaultCaseActivityLogAspects;
            if (activityLogAspects.Count > 0)
            {
                using (var t = db.BeginTransaction())
                {
                    var source = sources.GetSource<CaseProperties>();
                    // A null range is passed and the first record taken; if there is none, nothing
                    // is updated.
                    var props = db.Select(t, source, null, status.CancellationToken).FirstOrDefault() as CaseProperties;
                    if (props != null)
                    {
                        props.Settings.ActivityLogAspects.Clear();
                        props.Settings.ActivityLogAspects.AddRange(activityLogAspects);
                        db.Update(t, source, props.AsReadOnlyArrayOf(), status.CancellationToken);
                        db.CommitTransaction(t);
                    }
                }
            }
            result = UpdateCaseVersion("1.18", caseVersion, db, sources, status);
        }

        //1.19 -> 1.20
        if (result.Major == 1 && result.Minor < 20)
        {
            db.EnsureSearchIndex(false, status);
            result = UpdateCaseVersion("1.20", caseVersion, db, sources, status);
        }

        return result;
    }

    private static Version Upgrade_1_2_To_1_17
    (
      CaseVersion caseVersion,
      ICaseDatabase db,
      List<RecordSourceLocation> rebuildIndices,
      IDataContext dataContext,
      IExecutionStatus? status)
    {
        // Each block tests Major 1 and a Minor below its target, so steps the database has already
        // passed are skipped.
        var result = new Version(caseVersion.Version);
        var sources = dataContext.RecordSources; 

        //1.2 -> 1.3
        if (result.Major == 1 && result.Minor < 3)
        {
            var source = sources.GetSource<IL1Media>();
            // Columns are added only when missing, so repeating a step after an interrupted run
            // does not fail.
            if (!db.HasColumn(source, "Options", status.CancellationToken))
                db.AddTextColumn(source, "Options", null, status.CancellationToken);
            result = UpdateCaseVersion("1.3", caseVersion, db, sources, status);
        }

        //1.3 -> 1.4
        //no changes

        //1.4 -> 1.5
        //note: need to rebuild indices for having changed column names
        if (result.Major == 1 && result.Minor < 5)
        {
            // These locations are only queued here; Upgrade rebuilds them after every step has
            // run.
            rebuildIndices.AddRange(new List<RecordSourceLocation>()
            {
                RecordSourceLocation.L1Media,
                RecordSourceLocation.L2Media,
                RecordSourceLocation.L3Media,
                RecordSourceLocation.L4Media,
                RecordSourceLocation.Limits,
                RecordSourceLocation.Notebooks,
                RecordSourceLocation.Transcripts,
            }); 
            result = UpdateCaseVersion("1.5", caseVersion, db, sources, status);
        }

        //1.5 -> 1.6
        //note: need to rebuild indices for having missing column in FTS index
        if (result.Major == 1 && result.Minor < 6)
        {
            rebuildIndices.Add(RecordSourceLocation.L2Media);
            result = UpdateCaseVersion("1.6", caseVersion, db, sources, status);
        }

        //1.6 -> 1.7
        if (result.Major == 1 && result.Minor < 7)
        {
            var source = sources.GetSource<CaseProperties>();
            if (!db.HasColumn(source, nameof(CaseProperties.Settings), status.CancellationToken))
                db.AddTextColumn(source, nameof(CaseProperties.Settings), null, status.CancellationToken);
            result = UpdateCaseVersion("1.7", caseVersion, db, sources, status);
        }

        //1.7 -> 1.8
        if (result.Major == 1 && result.Minor < 8)
        {
            var source = sources.GetSource<Highlighter>();
            // Same nullable integer column with default 0 as used for Children in the 1.9 step.
            if (!db.HasColumn(source, nameof(Highlighter.DisplayOrder), status.CancellationToken))
                db.AddIntegerColumn(source, nameof(Highlighter.DisplayOrder), true, 0, status.CancellationToken);

            //add default Overlap highlighter, if one doesn't already exist
            using (var t = db.BeginTransaction())
            {
                // The default Overlap highlighter is inserted only when no highlighter has Id 9,
                // and the commit happens only in that case.
                var hs = db.SelectRecords<Highlighter>(t, source, RecordRange.Default).ToList();
                if (!hs.Where(h => h.Id == 9).Any())
                {
                    var ho = OblaRo.Settings.DesignationSettings.DefaultOverlapHighlighter;
                    var h = dataContext.CreateRecord<Highlighter>();
                    ho.CopyTo(h, true);
                    db.Insert(t, source, h.AsReadOnlyArrayOf());
                    db.CommitTransaction(t);
                }
            }

            result = UpdateCaseVersion("1.8", caseVersion, db, sources, status);
        }

        //1.8 -> 1.9
        if (result.Major == 1 && result.Minor < 9)
        {
            var l4 = sources.GetSource<IL4Media>();
            if (!db.HasColumn(l4, "Filename", status.CancellationToken))
                db.AddTextColumn(l4, "Filename", null, status.CancellationToken);
            if (!db.HasColumn(l4, "Children", status.CancellationToken))
                db.AddIntegerColumn(l4, "Children", nullable: true, 0, status.CancellationToken);

            var users = sources.GetSource<User>();
            if (!db.HasColumn(users, nameof(User.Machine), status.CancellationToken))
                db.AddTextColumn(users, nameof(User.Machine), null, status.CancellationToken);

            result = UpdateCaseVersion("1.9", caseVersion, db, sources, status);
        }

        //1.9 -> 1.10
        if (result.Major == 1 && result.Minor < 10)
        {
            // The Changes table is created here; the 1.11 step later queues its index for
            // rebuilding.
            db.AddTable(RecordSourceLocation.Changes);
            result = UpdateCaseVersion("1.10", caseVersion, db, sources, status);
        }

        //1.10 -> 1.11
        if (result.Major == 1 && result.Minor < 11)
        {
            rebuildIndices.Add(RecordSourceLocation.Changes);
            result = UpdateCaseVersion("1.11", caseVersion, db, sources, status);
        }

        //1.11 -> 1.12
        if (result.Major == 1 && result.Minor < 12)
        {
            rebuildIndices.Add(RecordSourceLocation.Notebooks);
            result = UpdateCaseVersion("1.12", caseVersion, db, sources, status);
        }

        //1.12 -> 1.13
        if (result.Major == 1 && result.Minor < 13)
        {
            var source = sources.GetSource<Highlighter>();
            // The HasColumn guard makes this a no-op when the 1.8 step already added DisplayOrder.
            if (!db.HasColumn(source, nameof(Highlighter.DisplayOrder), status.CancellationToken))
                db.AddIntegerColumn(source, nameof(Highlighter.DisplayOrder), true, 0, status.CancellationToken);

            result = UpdateCaseVersion("1.13", caseVersion, db, sources, status);
        }

        //1.13 -> 1.14
        if (result.Major == 1 && result.Minor < 14)
        {
            var source = sources.GetSource<Notebook>();
            if (!db.HasColumn(source, "Options", status.CancellationToken))
                db.AddTextColumn(source, "Options", null, status.CancellationToken);

            result = UpdateCaseVersion("1.14", caseVersion, db, sources, status);
        }

        //1.14 -> 1.15
        if (result.Major == 1 && result.Minor < 15)
        {
            var sourceL1 = sources.GetSource<IL1Media>();
            var sourceL2 = sources.GetSource<IL2Media>();

            // Both media levels get the AdmittedOn column before their indices are queued, so the
            // rebuild sees the new column.
            if (!db.HasColumn(sourceL1, nameof(IL1Media.AdmittedOn), status.CancellationToken))
                db.AddDateTimeColumn(sourceL1, nameof(IL1Media.AdmittedOn), status.CancellationToken);

            if (!db.HasColumn(sourceL2, nameof(IL2Media.AdmittedOn), status.CancellationToken))
                db.AddDateTimeColumn(sourceL2, nameof(IL2Media.AdmittedOn), status.CancellationToken);

            rebuildIndices.Add(RecordSourceLocation.L1Media);
            rebuildIndices.Add(RecordSourceLocation.L2Media);
            result = UpdateCaseVersion("1.15", caseVersion, db, sources, status);
        }

        // 1.15 -> 1.16
        // No changes

        //1.16 -> 1.17
        if (result.Major == 1 && result.Minor < 17)
        {
            db.AddTable(RecordSourceLocation.Activity);
            result = UpdateCaseVersion("1.17", caseVersion, db, sources, status);
        }

        return result;
    }

    /// <summary>
    /// Changes the passed CaseVersion in place and returns the parsed new version. When the stored
    /// value already equals newVersion it returns it without writing. Otherwise it writes and
    /// commits in a transaction of its own.
    /// </summary>
    private static Version UpdateCaseVersion
    (
      string newVersion,
      CaseVersion version,
      ICaseDatabase database,
      IRecordSources sources,
      IExecutionStatus? status)
    {
        if (version.Version == newVersion)
            return new Version(version.Version);
        version.Version = newVersion;
        using (var t = database.BeginTransaction())
        {
            var caseVersionSource = sources.GetSource<CaseVersion>();
            database.Update(t,
              caseVersionSource,
              version.AsReadOnlyArrayOf(),
              status.CancellationToken);
            database.CommitTransaction(t);
            return new Version(version.Version);
        }
    }

}
