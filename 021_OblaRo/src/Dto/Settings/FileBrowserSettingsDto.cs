/*
 * Carries the file browser's four column-visibility flags for XML storage: the constructor wraps
 * each current flag, and CopyTo writes back only the flags whose wrapper holds a value, leaving
 * the rest as they were.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("FileBrowserSettings")]
public class FileBrowserSettingsDto : DataTransferObject<FileBrowserSettings>
{
	/// <summary>
	/// XmlSerializer needs this parameterless constructor to create the object while reading XML.
	/// </summary>
	public FileBrowserSettingsDto ()
	{
	}

	public FileBrowserSettingsDto (FileBrowserSettings s)
	{
		IsSizeColumnVisible = Dto.Create (s.IsSizeColumnVisible);
		IsTypeColumnVisible = Dto.Create (s.IsTypeColumnVisible);
		IsCreatedDateColumnVisible = Dto.Create (s.IsCreatedDateColumnVisible);
		IsModifiedDateColumnVisible = Dto.Create (s.IsModifiedDateColumnVisible);
	}

	/// <summary>
	/// The four guarded assignments are independent of one another, so their order does not matter.
	/// </summary>
	public override void CopyTo (FileBrowserSettings destination, bool deepCopy = false)
	{
		if (IsSizeColumnVisible.TryGetValue (out var isSizeColumnVisible))
			destination.IsSizeColumnVisible = isSizeColumnVisible;
		if (IsTypeColumnVisible.TryGetValue (out var isTypeColumnVisible))
			destination.IsTypeColumnVisible = isTypeColumnVisible;
		if (IsCreatedDateColumnVisible.TryGetValue (out var isCreatedDateColumnVisible))
			destination.IsCreatedDateColumnVisible = isCreatedDateColumnVisible;
		if (IsModifiedDateColumnVisible.TryGetValue (out var isModifiedDateColumnVisible))
			destination.IsModifiedDateColumnVisible = isModifiedDateColumnVisible;
	}

	public ValueDto<bool> IsTypeColumnVisible { get; set; }

	public ValueDto<bool> IsSizeColumnVisible { get; set; }

	public ValueDto<bool> IsCreatedDateColumnVisible { get; set; }

	public ValueDto<bool> IsModifiedDateColumnVisible { get; set; }
}
