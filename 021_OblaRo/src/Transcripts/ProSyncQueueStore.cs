/*
 * Stores a per-case list of queue entries as indented JSON in a subfolder of the work root named
 * from a hash of the case id. Read returns an empty list when the file is missing, unreadable,
 * malformed, of another format version or saved for a different case id, and drops null entries
 * and those whose DepositionAutoId is not above zero. Write deletes the file for an empty list,
 * otherwise writes a temporary file and moves it over the target, turning IO and access failures
 * into false.
 */
using OblaRo.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OblaRo.Transcripts
{
	using JsonSerializer = System.Text.Json.JsonSerializer;
	public static class ProSyncQueueStore
	{
		public const int FormatVersion = 1;
		public const string QueueFilename = "queue.json";

		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

		public static string GetCaseKey(string caseId)
		{
			// A null case id hashes the same as an empty string; the key is the first 16 hex
			// characters, 64 bits, of the SHA-256 digest.
			return Convert.ToHexString(CryptoHelper.Hash_SHA256(caseId ?? "")).Substring(0, 16);
		}

		public static string GetQueueFilePath(string workRootFolderPath, string caseId)
		{
			return Path.Combine(workRootFolderPath, GetCaseKey(caseId), QueueFilename);
		}

		public static IReadOnlyList<ProSyncQueueEntry> Read(string workRootFolderPath, string caseId)
		{
			var filePath = GetQueueFilePath(workRootFolderPath, caseId);

			if (!File.Exists(filePath))
				return Array.Empty<ProSyncQueueEntry>();

			try
			{
				using var stream = File.OpenRead(filePath);
				var queue = JsonSerializer.Deserialize<QueueDto>(stream, JsonOptions);

				// Comparing the stored case id ordinally keeps two ids that share a truncated key
				// from reading each other's queue.
				if (queue == null
					|| queue.FormatVersion != FormatVersion
					|| !string.Equals(queue.CaseId, caseId, StringComparison.Ordinal))
					return Array.Empty<ProSyncQueueEntry>();

				return queue.Entries?
					.Where(e => e != null && e.DepositionAutoId > 0)
					.ToList() ?? new List<ProSyncQueueEntry>();
			}
			catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
			{
				return Array.Empty<ProSyncQueueEntry>();
			}
		}

		public static bool Write(string workRootFolderPath, string caseId, IReadOnlyList<ProSyncQueueEntry> entries)
		{
			var filePath = GetQueueFilePath(workRootFolderPath, caseId);

			try
			{
				if (entries.Count == 0)
				{
					File.Delete(filePath);
					return true;
				}

				Directory.CreateDirectory(Path.GetDirectoryName(filePath));

				var queue = new QueueDto
				{
					FormatVersion = FormatVersion,
					CaseId = caseId,
					Entries = entries.ToList()
				};

				var tempFilePath = filePath + ".tmp";

				using (var stream = File.Create(tempFilePath))
				{
					JsonSerializer.Serialize(stream, queue, JsonOptions);
				}

				// Serializing to the side file first leaves the previous queue file in place if
				// serialization or the write fails.
				File.Move(tempFilePath, filePath, overwrite: true);
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return false;
			}
		}

		private sealed class QueueDto
		{
			public int FormatVersion { get; set; }
			public string CaseId { get; set; }
			public List<ProSyncQueueEntry> Entries { get; set; }
		}
	}
}
