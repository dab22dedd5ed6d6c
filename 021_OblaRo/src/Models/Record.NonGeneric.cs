/*
 * Static helpers shared by all record kinds: attachment resolution, temporary negative keys and
 * display labels. GetAttachmentOrSelf reads IRecordWithAttachment, GetNextPhantomPrimaryKey steps
 * down one shared counter, and GetLabel joins an optional type name with a detail chosen by the
 * record's kind.
 */
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models;

public static class Record
{
	static Int32 _phantomPrimaryKey = 0;

	public static ICaseRecord GetAttachmentOrSelf(this ICaseRecord r, Boolean recursive = false)
	{
		return (ICaseRecord)GetAttachmentOrSelf((IRecord)r, recursive);
	}

	public static IRecord GetAttachmentOrSelf(this IRecord r, Boolean recursive = false)
	{
		IRecord attachment = (r as IRecordWithAttachment)?.Attachment;
		// With recursive set, the attachment chain is followed until a record with no attachment;
		// otherwise only one level is taken.
		if (recursive && attachment != null)
			return GetAttachmentOrSelf(attachment, recursive: true);
		return attachment ?? r;
	}

	public static Int32 GetNextPhantomPrimaryKey()
	{
		// Interlocked makes concurrent callers get distinct keys: the first call returns -1, the
		// next -2, and so on.
		return Interlocked.Decrement(ref _phantomPrimaryKey);
	}

	public static string GetLabel(this IRecord record, IMediaLabelSettings settings = null, Boolean includeTypeName = false)
	{
		if (record == null)
			return String.Empty;

		var type = String.Empty;
		if (includeTypeName)
			type = record is IMediaRecord media ? media.MediaType.GetLabel() : record.GetType().Name;

		var detail = String.Empty;
		switch (record)
		{
			case IMediaRecord media:
				detail = media.GetLabel(settings);
				break;
			case Notebook notebook:
				detail = notebook.GetLabel(settings);
				break;
			case ICaseRecord @case:
				detail = @case.Name;
				break;
			case Highlighter highlighter:
				detail = highlighter.DisplayName;
				break;
		}

		// Trim drops the joining space when either part is empty, so two empty parts yield an
		// empty string.
		return (type + " " + detail).Trim();
	}
}
