using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// Provides the ability to log case activity.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ICaseActivityLogger))]
public class CaseActivityLogger : CaseScopedService, ICaseActivityLogger
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CaseActivityLogger"/> class.
	/// </summary>
	/// <param name="caseContext">The <see cref="ICaseContext"/> for the current case.</param>
	/// <param name="dataContext">The current database context.</param>
	/// <param name="oblaRoContext">The <see cref="IOblaRoContext"/> for the application.</param>
	public CaseActivityLogger(ICaseContextSource caseContext, IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : base(caseContext, oblaRoContext)
	{
		DataContext = dataContext;
	}

	/// <summary>
	/// Logs a change to the case activity log aspects.
	/// </summary>
	/// <param name="oldAspects">The previous log aspects.</param>
	/// <param name="newAspects">The new log aspects.</param>
	public async Task LogCaseActivityLogAspectsChange(IReadOnlyList<LogAspect> oldAspects, IReadOnlyList<LogAspect> newAspects)
	{
		// With no case context to hold, the change is dropped without error.
		if (!CaseContext.TryHold(out var caseContext))
		{
			return;
		}

		// Except gives set differences, so duplicate aspects appear once in Added and Removed.
		// Activities keeps the full new list as given.
		LogAspect[] added = newAspects.Except(oldAspects).ToArray();
		LogAspect[] removed = oldAspects.Except(newAspects).ToArray();
		LogAspect[] activities = newAspects.ToArray();

		var details = new LoggingActivityDetails
		{
			Activities = activities,
			Added = added,
			Removed = removed,
		};

		// Both the held case context and the repository are disposed when this block ends, with
		// the repository released first.
		using (caseContext)
		using (var repo = await caseContext.Repository.OpenReadWrite())
		{
			// Logged whatever the enabled aspects are, so switching logging off is itself
			// recorded. Produces exactly one entry.
			List<CaseActivity> activityLog = GetActivities([details], caseContext.User.AutoId);
			await repo.Save(activityLog.AsReadOnlyArray());
			await repo.CommitChanges();
		}
	}

	/// <summary>
	/// Logs a command execution activity.
	/// </summary>
	/// <param name="command">The command executed.</param>
	/// <param name="executeBeginTimeUtc">The UTC timestamp the command began
	/// executing.</param>
	public async Task LogCommandExecution(ICommandBase command, DateTime executeBeginTimeUtc)
	{
		const LogAspect aspect = LogAspect.CommandInvocations;

		if (!CaseContext.TryHold(out var caseContext))
		{
			return;
		}

		using (caseContext)
		{
			if (!caseContext.CaseProperties.Settings.ActivityLogAspects.Contains(aspect))
			{
				return;
			}

			var details = new CommandActivityDetails
			{
				Command = command.DisplayName,
				Hotkey = command.HasHotkey ? command.Hotkey.ToString() : null,
			};

			using var repo = await caseContext.Repository.OpenReadWrite();
			// Stamped with the time the command began, not the time of logging.
			List<CaseActivity> activityLog = GetActivities([details], caseContext.User.AutoId, executeBeginTimeUtc);
			await repo.Save(activityLog.AsReadOnlyArray());
			await repo.CommitChanges();
		}
	}

	/// <summary>
	/// Logs a change to a non-activity case record.
	/// </summary>
	/// <param name="records">The changed records.</param>
	/// <param name="operation">The operation that triggered the change.</param>
	public async Task LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation)
	{
		// An empty list returns before any case context is held.
		if (records.Count == 0)
		{
			return;
		}

		// Operations other than insert, update and delete fall under SystemMessages and are logged
		// only when that aspect is enabled.
		var aspect = GetRecordChangeLogAspect(operation);

		if (!CaseContext.TryHold(out var caseContext))
		{
			return;
		}

		using (caseContext)
		{
			if (!caseContext.CaseProperties.Settings.ActivityLogAspects.Contains(aspect))
			{
				return;
			}

			List<IActivityDetails> details = GetRecordChangeDetails(records, operation);
			using var repo = await caseContext.Repository.OpenReadWrite();
			List<CaseActivity> activityLog = GetActivities(details, caseContext.User.AutoId);
			await repo.Save(activityLog.AsReadOnlyArray());
			await repo.CommitChanges();
		}
	}

	/// <summary>
	/// Logs a change to a non-activity case record synchronously using the provided database and transaction.
	/// </summary>
	/// <param name="records">The changed records.</param>
	/// <param name="operation">The operation that triggered the change.</param>
	/// <param name="database">The database.</param>
	/// <param name="txn">The transaction.</param>
	public void LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation, ICaseDatabase database, ITransaction txn)
	{
		if (records.Count == 0)
		{
			return;
		}

		var aspect = GetRecordChangeLogAspect(operation);

		if (!CaseContext.TryHold(out var caseContext))
		{
			return;
		}

		using (caseContext)
		{
			if (!caseContext.CaseProperties.Settings.ActivityLogAspects.Contains(aspect))
			{
				return;
			}

			int userId = caseContext.User.AutoId;
			List<IActivityDetails> details = GetRecordChangeDetails(records, operation);
			List<CaseActivity> activityLog = GetActivities(details, userId);
			// Inserts into the caller's transaction without committing, so the entries are stored
			// or rolled back together with the caller's change.
			database.Insert(txn, DataContext.RecordSources.Activity, activityLog.AsReadOnlyArray());
		}
	}

	#region Private methods

	/// <summary>
	/// Gets the <see cref="LogAspect"/> corresponding to the specified operation.
	/// </summary>
	/// <param name="operation">The operation that triggered the change.</param>
	/// <returns>The corresponding <see cref="LogAspect"/>.</returns>
	private static LogAspect GetRecordChangeLogAspect(RecordSourceOperation operation)
	{
		var aspect = operation switch
		{
			RecordSourceOperation.Insert => LogAspect.RecordsCreated,
			RecordSourceOperation.Update => LogAspect.RecordsChanged,
			RecordSourceOperation.Delete => LogAspect.RecordsDeleted,
			_ => LogAspect.SystemMessages
		};

		return aspect;
	}

	/// <summary>
	/// Gets a list of <see cref="CaseActivity"/> instances representing the
	/// specified activity details.
	/// </summary>
	/// <param name="details">The details.</param>
	/// <param name="userId">The logging user ID.</param>
	/// <param name="timeUtc">The UTC timestamp to set.</param>
	/// <returns><see cref="CaseActivity"/> instances.</returns>
	private List<CaseActivity> GetActivities(IReadOnlyList<IActivityDetails> details, int userId, DateTime? timeUtc = null)
	{
		var activities = new List<CaseActivity>();

		foreach (IActivityDetails d in details)
		{
			var record = DataContext.CreateRecord<CaseActivity>();
			record.ActivityBy = userId;
			// Without an explicit time, UtcNow is read per entry, so entries from one call can
			// differ slightly in time.
			record.ActivityOn = timeUtc ?? DateTime.UtcNow;
			record.ActivityCode = d.GetActivityCode();
			record.Details = d;
			activities.Add(record);
		}

		return activities;
	}

	/// <summary>
	/// Gets details for a record modification request.
	/// </summary>
	/// <param name="records">The records.</param>
	/// <param name="operation">The operation that triggered the change.</param>
	/// <returns>Details for this operation.</returns>
	private static List<IActivityDetails> GetRecordChangeDetails(IReadOnlyList<IRecord> records, RecordSourceOperation operation)
	{
		var allDetails = new List<IActivityDetails>();

		// Records are grouped by runtime type and each type is described separately, so one call
		// can produce several entries or none.
		foreach (var kvp in records.GroupBy(r => r.GetType()).ToDictionary())
		{
			List<IActivityDetails> details = GetRecordChangeDetails(kvp.Value, kvp.Key, operation);
			allDetails.AddRange(details);
		}

		return allDetails;
	}

	/// <summary>
	/// Gets details for a record modification request.
	/// </summary>
	/// <param name="records">The records.</param>
	/// <param name="type">The type of the records.</param>
	/// <param name="operation">The operation that triggered the change.</param>
	/// <returns>Details for this operation.</returns>
	private static List<IActivityDetails> GetRecordChangeDetails(IReadOnlyList<IRecord> records, Type type, RecordSourceOperation operation)
	{
		if (records.Count == 0)
		{
			return new List<IActivityDetails>();
		}

		if (typeof(IL1Media).IsAssignableFrom(type))
		{
			// The first record's media type labels the whole group.
			MediaType mediaType = ((IMediaRecord)records[0]).MediaType;

			string ids = records.OfType<IL1Media>()
				.Select(r => "\"" + r.Barcode + "\"")
				.WhereNotNullOrWhiteSpace()
				.Join(", ");

			var details = new List<IActivityDetails>(1)
			{
				new RecordActivityDetails
				{
					Description = ids,
					Type = mediaType.GetLabel(),
					Operation = operation,
				},
			};

			return details;
		}
		else if (typeof(IL2Media).IsAssignableFrom(type) || typeof(Treatment).IsAssignableFrom(type) || typeof(Clip).IsAssignableFrom(type))
		{
			MediaType mediaType = ((IMediaRecord)records[0]).MediaType;

			// Ignore crops.
			if (mediaType == MediaType.Crop && operation == RecordSourceOperation.Update)
			{
				return new List<IActivityDetails>();
			}

			var idRanges = new List<string>();

			// Records are grouped by parent barcode. A record without a parent falls into the
			// null-key group, and its ids print with an empty prefix, as ".4".
			foreach (var g in records.OfType<IChildMediaRecord>().GroupBy(r => r.Parent?.Barcode))
			{
				string? parentBarcode = g.Key;

				// Compress contiguous clip ID sets within ranges.
				if (g.Select(i => i.BarcodeId).Order().ToList().TryGetRanges(out var ranges))
				{
					foreach (RangeI range in ranges)
					{
						// A one-id range prints as "P.7". A longer range prints as its begin and
						// end joined by a dash, as "P.<Begin>"-"P.<End>".
						if (range.Length == 1)
						{
							idRanges.Add($"\"{parentBarcode}.{range.Begin}\"");
						}
						else
						{
							idRanges.Add($"\"{parentBarcode}.{range.Begin}\"-\"{parentBarcode}.{range.End}\"");
						}
					}
				}
				// Otherwise, list each individually.
				else
				{
					// Ids are listed individually in group order, not sorted.
					foreach (var item in g)
					{
						idRanges.Add($"\"{parentBarcode}.{item.BarcodeId}\"");
					}
				}
			}

			string ids = idRanges
				.Join(", ");

			var details = new List<IActivityDetails>(1)
			{
				new RecordActivityDetails
				{
					Description = ids,
					Type = mediaType.GetLabel(),
					Operation = operation,
				},
			};

			return details;
		}
		else if (typeof(Highlighter).IsAssignableFrom(type))
		{
			string ids = records.OfType<Highlighter>()
				.Select(r => "\"" + r.DisplayName + "\"")
				.WhereNotNullOrWhiteSpace()
				.Join(", ");

			var details = new List<IActivityDetails>(1)
			{
				new RecordActivityDetails
				{
					Description = ids,
					Type = "Designation highlighter",
					Operation = operation,
				},
			};

			return details;
		}
		else if (typeof(Notebook).IsAssignableFrom(type))
		{
			// Notebooks are split by flag into three descriptions. A notebook with none of the
			// flags is not logged, and one with several flags appears under each.
			string customIds = records.Where(r => r is Notebook { IsContainer: true })
				.Select(r => "\"" + ((Notebook)r).Name + "\"")
				.Join(", ");

			string nativeFileIds = records.Where(r => r is Notebook { IsNative: true })
				.Select(r => "\"" + ((Notebook)r).Name + "\"")
				.Join(", ");

			string attachmentIds = records.Where(r => r is Notebook { IsMedia: true })
				.Select(r => "\"" + ((Notebook)r).Attachment?.Barcode + "\"")
				.Join(", ");

			var details = new List<IActivityDetails>();

			// Only non-empty categories add an entry, so the result may be empty.
			if (!string.IsNullOrWhiteSpace(customIds))
			{
				details.Add(new RecordActivityDetails
				{
					Description = customIds,
					Type = "Notebook",
					Operation = operation,
				});
			}

			if (!string.IsNullOrWhiteSpace(nativeFileIds))
			{
				details.Add(new RecordActivityDetails
				{
					Description = nativeFileIds,
					Type = "Native file",
					Operation = operation,
				});
			}

			if (!string.IsNullOrWhiteSpace(attachmentIds))
			{
				details.Add(new RecordActivityDetails
				{
					Description = attachmentIds,
					Type = "Notebook media",
					Operation = operation,
				});
			}

			return details;
		}
		else if (typeof(Link).IsAssignableFrom(type))
		{
			// All attachment barcodes are joined inside one pair of quotes, as "A, B".
			string attachmentId = records.OfType<Link>()
				.Select(r => r.Attachment?.Barcode)
				.WhereNotNullOrWhiteSpace()
				.Join(", ");

			var details = new List<IActivityDetails>(1)
			{
				new RecordActivityDetails
				{
					// When no link has an attachment barcode, the entry reads "(clear)".
					Description = string.IsNullOrWhiteSpace(attachmentId) ? "(clear)" : "\"" + attachmentId + "\"",
					Type = "Link",
					Operation = operation,
				},
			};

			return details;
		}

		// Record types not handled above are not logged.
		return new List<IActivityDetails>();
	}

	#endregion

	#region Private properties

	/// <summary>
	/// Gets the current database context.
	/// </summary>
	private IDataContext DataContext { get; }

	#endregion
}
