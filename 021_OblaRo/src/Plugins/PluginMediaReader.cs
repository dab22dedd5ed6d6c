using System.IO;
using System.Text.Json;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Plugins
{
	using JsonSerializer = System.Text.Json.JsonSerializer;
	/// <summary>
	/// The <c>media:read</c> permission: read-only access to the open case's media files — media info,
	/// raw bytes, or a bounded chunk — resolved by database id or barcode. Also offers
	/// <see cref="TranscriptJson"/> (line transcript of a deposition) and
	/// <see cref="TranscriptLinesJson"/> (the lines one designation shows).
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPluginMediaReader) })]
	public class PluginMediaReader : IPluginMediaReader
	{
		/// <summary>Largest file readable with a single whole-file call; bigger files must be read in chunks.</summary>
		public const long MaxFileBytes = 100L * 1024 * 1024;

		/// <summary>Largest single chunk one <see cref="Read"/> call returns.</summary>
		public const int MaxChunkBytes = 4 * 1024 * 1024;

		// Every public call takes a hold on the current case through Query, so nothing
		// case-specific is cached here.
		private readonly ICaseProvider _caseProvider;
		// Lazy so media services are only built when a plugin first reads media.
		private readonly Lazy<IMediaContext> _mediaContext;

		public PluginMediaReader(ICaseProvider caseProvider, Lazy<IMediaContext> mediaContext)
		{
			_caseProvider = caseProvider;
			_mediaContext = mediaContext;
		}

		/// <inheritdoc />
		public string FileJson(string idOrBarcode) => Query(async repo =>
		{
			// Throws for an unknown id or barcode, so plugins see a message rather than a null.
			IMediaRecord record = await PluginRecordResolver.Require(repo, idOrBarcode);
			IMediaRecordWithFile mediaFile = await PluginRecordResolver.ResolveMediaFile(repo, record);
			string file = PluginRecordResolver.IdOf(mediaFile);
			bool isSegment = mediaFile is ISegmentRecord;

			// A record whose file is gone still answers, with exists=false, instead of throwing.
			if (!mediaFile.TryFindExistingMediaPath(out string? path))
			{
				// Falls back to the name from the absolute path when the record stores no
				// filename.
				string filename = mediaFile.Filename ?? Path.GetFileName(mediaFile.GetAbsoluteFilePath());
				return JsonSerializer.Serialize(new { id = file, barcode = mediaFile.Barcode, filename, exists = false, kind = isSegment ? "video" : KindOf(filename, null) }, JsonOptions);
			}

			// Probes and sizes use the prepared path; the reported filename comes from the
			// original path.
			string openPath = PrepareFilePath(path);
			long length = new FileInfo(openPath).Length;
			string name = Path.GetFileName(path);

			// Segments are audiovisual, so they are probed for streams rather than classed by
			// extension.
			if (isSegment)
			{
				IAudiovisualInfo info = _mediaContext.Value.AudiovisualProbe.GetMediaInfo(openPath, CancellationToken.None);
				return JsonSerializer.Serialize(new
				{
					id = file,
					barcode = mediaFile.Barcode,
					filename = name,
					exists = true,
					bytes = length,
					kind = info.HasVideo ? "video" : "audio",
					format = info.FormatDescription,
					durationSeconds = info.Duration.TotalSeconds,
					hasVideo = info.HasVideo,
					hasAudio = info.HasAudio,
					width = info.VideoStream?.Width,
					height = info.VideoStream?.Height,
					frameRate = info.VideoStream?.AverageFramePerSecond.Quotient,
					videoCodec = info.VideoStream?.Codec.ToString(),
					audioCodec = info.AudioStream?.Codec.ToString(),
					channels = info.AudioStream?.Channels,
				}, JsonOptions);
			}

			// Kind is taken from the prepared path, which is the one the rasterizers open.
			string kind = KindOf(openPath, _mediaContext.Value.ImageToolkit.Rasterizer);
			// Left null when the document cannot be read, so the JSON still carries id, size and
			// kind.
			int? pages = null, width = null, height = null;
			try
			{
				if (kind == "pdf")
				{
					using IPdfRasterizerSession session = _mediaContext.Value.PdfToolkit.Rasterizer.BeginSession(openPath);
					pages = session.PageCount;
				}
				else if (kind == "image")
				{
					SizeI size = _mediaContext.Value.ImageToolkit.Rasterizer.GetSize(openPath);
					width = size.Width;
					height = size.Height;
				}
			}
			catch (Exception)
			{
				// Unreadable document — report what is still known.
			}

			// pages is set only for PDFs and width/height only for images; the others serialize as
			// null.
			return JsonSerializer.Serialize(new
			{
				id = file,
				barcode = mediaFile.Barcode,
				filename = name,
				exists = true,
				bytes = length,
				kind,
				pages,
				width,
				height,
			}, JsonOptions);
		});

		/// <summary>
		/// The kind of a document: "pdf" by its extension, "image" for anything the image
		/// rasterizer reports it can handle, otherwise "other".
		/// </summary>
		private static string KindOf(string path, IImageRasterizer? images)
		{
			// Checked by extension first so PDFs never reach the image rasterizer.
			if (IsPdfFilename(path)) return "pdf";
			// Any failure inside CanHandle is treated as "other" rather than failing the whole
			// call.
			try { return path is not null && images is not null && images.CanHandle(path) ? "image" : "other"; }
			catch (Exception) { return "other"; }
		}

		/// <inheritdoc />
		public byte[] Bytes(string idOrBarcode) => Query(async repo =>
		{
			// Throws when the record has no existing file.
			var (file, path) = await RequireFile(repo, idOrBarcode);
			long length = new FileInfo(path).Length;
			// Files over 100 MB (104,857,600 bytes) are refused here; the message points to
			// chunked Read.
			if (length > MaxFileBytes)
				throw new InvalidOperationException($"'{file.Barcode}' is {length / (1024 * 1024)} MB — larger than the {MaxFileBytes / (1024 * 1024)} MB whole-file limit. Read it in chunks with read(id, offset, length).");
			return File.ReadAllBytes(path);
		});

		/// <inheritdoc />
		public byte[] Read(string idOrBarcode, long offset, int length) => Query(async repo =>
		{
			// The checks run before the case lookup, so bad arguments fail without opening the
			// repository.
			if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
			if (length <= 0 || length > MaxChunkBytes) throw new ArgumentOutOfRangeException(nameof(length), $"Chunk length must be 1..{MaxChunkBytes} bytes.");
			var (_, path) = await RequireFile(repo, idOrBarcode);
			using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			// Reading at or past the end returns an empty array instead of throwing.
			if (offset >= stream.Length) return [];
			stream.Position = offset;
			// Clamped to what is left: offset 90 with length 20 on a 100-byte file returns 10
			// bytes.
			byte[] buffer = new byte[Math.Min(length, stream.Length - offset)];
			// ReadExactly throws if the file shrinks between the length check and the read.
			stream.ReadExactly(buffer);
			return buffer;
		});

		/// <summary>The record plus its resolved file path — or a message saying why it has none.</summary>
		private async Task<(IMediaRecordWithFile File, string Path)> RequireFile(IRepositoryReadContext repo, string idOrBarcode)
		{
			// Resolves the record, then the record that actually owns the file.
			IMediaRecordWithFile file = await PluginRecordResolver.ResolveMediaFile(repo, await PluginRecordResolver.Require(repo, idOrBarcode));
			if (!file.TryFindExistingMediaPath(out string? path))
				throw new InvalidOperationException($"No file exists for '{file.Barcode}'.");
			return (file, PrepareFilePath(path));
		}

		// ---- transcripts ----

		private static readonly JsonSerializerOptions JsonOptions = new();

		/// <summary>
		/// The transcript of a deposition (or of one of its segments or designations). Per line:
		/// <c>index</c>, <c>page</c>, <c>line</c>, <c>pgLn</c>, <c>prefix</c> · <c>text</c> ·
		/// <c>videoId</c> · <c>videoStartSeconds</c> · <c>videoStopSeconds</c> · <c>isSynced</c> · <c>isEdited</c> ·
		/// <c>isRedacted</c>.
		/// </summary>
		public string TranscriptJson(string idOrBarcode) => Query(async repo =>
		{
			// Segments and designations are walked up to their deposition, so the whole transcript
			// is always returned.
			IMediaRecord record = await PluginRecordResolver.Require(repo, idOrBarcode);
			Deposition deposition = record switch
			{
				Deposition d => d,
				DepositionSegment { Parent: { } parent } => parent,
				Designation { Parent: { Parent: { } grand } } => grand,
				_ => throw new InvalidOperationException($"'{record.Barcode}' is {PluginRecordResolver.Describe(record.MediaType)} — a transcript belongs to a deposition."),
			};
			// Its transcript is an associated record, read with it only on request.
			await repo.LoadAssociatedRecords(new IRecord[] { deposition });
			// A deposition without transcript lines is an error, not an empty array.
			if (!deposition.TryGetTranscriptLines(out var lines))
				throw new InvalidOperationException($"No transcript is available for '{deposition.Barcode}'.");
			// Materialised before serialising so the lines are read while the repository is still
			// open.
			return JsonSerializer.Serialize(lines.Select(ToLineDto).ToArray(), JsonOptions);
		});

		/// <summary>
		/// The lines the identified designation shows; for a designation-derived scene, those of
		/// the designation it plays. Same line shape as <see cref="TranscriptJson"/>.
		/// </summary>
		public string TranscriptLinesJson(string idOrBarcode) => Query(async repo =>
		{
			// A designation scene with an attachment is swapped for that designation.
			IMediaRecord record = await PluginRecordResolver.Require(repo, idOrBarcode);
			// Uses the loaded attachment when present, otherwise looks it up by its id.
			if (record is DesignationScene scene && !scene.AttachmentDatabaseId.IsEmpty)
				record = scene.Attachment as Designation
					?? await PluginRecordResolver.Find<Designation>(repo, PluginRecordResolver.IdOf(scene.AttachmentDatabaseId))
					?? throw new InvalidOperationException($"'{scene.Barcode}' plays a designation that is missing.");

			// Depositions are rejected here; the message sends the plugin to transcript() instead.
			if (record is not Designation designation)
				throw new InvalidOperationException($"'{record.Barcode}' is {PluginRecordResolver.Describe(record.MediaType)} — transcriptLines takes a designation; transcript(deposition) gives a whole deposition.");
			// Passes false to GetDesignationLines; the same line shape as TranscriptJson.
			return JsonSerializer.Serialize(designation.GetDesignationLines(false).Select(ToLineDto).ToArray(), JsonOptions);
		});

		// Field names here are the JSON keys plugins read; renaming one changes the plugin-facing
		// contract.
		private static object ToLineDto(TranscriptLine line) => new
		{
			index = line.Index,
			page = line.Page,
			line = line.Line,
			pgLn = line.PgLn,
			prefix = line.Prefix,
			text = line.Text,
			videoId = line.VideoId,
			videoStartSeconds = line.VideoStart,
			videoStopSeconds = line.VideoStop,
			isSynced = line.IsSynced,
			isEdited = line.IsEdited,
			isRedacted = line.IsRedacted,
		};

		/// <summary>Whether the file name has a <c>.pdf</c> extension.</summary>
		internal static bool IsPdfFilename(string filename)
			=> filename is not null && string.Equals(Path.GetExtension(filename), ".pdf", StringComparison.OrdinalIgnoreCase);

		// Every file open goes through the file manager, which prepares the path before use.
		private string PrepareFilePath(string path) => _mediaContext.Value.FileManager.PreparePath(path, PathPrepareFlags.None);

		/// <summary>Runs a query against the open case's repository on a thread-pool thread, holding the case while it runs.</summary>
		private T Query<T>(Func<IRepositoryReadContext, Task<T>> query)
		{
			// Every plugin media call fails with "No case is open." when no case can be held.
			if (!_caseProvider.TryHold(out ICaseContext? caseContext))
				throw new InvalidOperationException("No case is open.");
			// Disposing the context releases the hold after the query finishes, not before.
			using (caseContext)
			{
				// Runs on the thread pool and blocks for the result, keeping the API synchronous
				// for plugins.
				return Task.Run(async () =>
				{
					using IRepositoryReadContext repo = await caseContext.Repository.OpenRead(RepositoryOpenOptions.Speculative);
					return await query(repo);
				}).GetAwaiter().GetResult();
			}
		}

	}
}
