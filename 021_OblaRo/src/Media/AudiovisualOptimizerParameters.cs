/*
 * Holds the settings for one audiovisual optimization run and makes them serializable.
 * FillSerializableFields registers each flag and the line limit under its property name, with a
 * getter and setter lambda for each. Every setter goes through Notifier.SetProperty, so listeners
 * see changes made by code and by deserialization alike.
 */
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Media;

public class AudiovisualOptimizerParameters : SerializableObject<AudiovisualOptimizerParameters>, IMediaOptimizerParameters
{
	private bool _isAudioOnly;
	private int? _videoMaxLines;
	private bool _keepOriginal;
	private bool _offsetEditLists;
	/// <summary>
	/// Unlike the other flags this one starts as true, so a new instance re-encodes unless a caller
	/// or stored data turns it off.
	/// </summary>
	private bool _reencode = true;

	protected override void FillSerializableFields(IDataFields fields)
	{
		// The base registration runs first so that inherited fields come before the ones added
		// here.
		base.FillSerializableFields(fields);
		fields.ForType<AudiovisualOptimizerParameters>()
			.Add<bool>(nameof(IsAudioOnly), r => r.IsAudioOnly, (r, v) => r.IsAudioOnly = v)
			.Add<int?>(nameof(VideoMaxLines), r => r.VideoMaxLines, (r, v) => r.VideoMaxLines = v)
			.Add<bool>(nameof(KeepOriginal), r => r.KeepOriginal, (r, v) => r.KeepOriginal = v)
			.Add<bool>(nameof(Reencode), r => r.Reencode, (r, v) => r.Reencode = v)
			.Add<bool>(nameof(OffsetEditLists), r => r.OffsetEditLists, (r, v) => r.OffsetEditLists = v)
		;
	}


	#region Properties ------------------------------------------

	public bool IsAudioOnly { get => _isAudioOnly; set => Notifier.SetProperty(ref _isAudioOnly, value); }
	/// <summary>
	/// FileExtension is derived and not registered as a field, so after deserialization it follows
	/// whatever IsAudioOnly was restored to.
	/// </summary>
	public string FileExtension => IsAudioOnly ? ".m4a" : ".mp4";

	public int? VideoMaxLines { get => _videoMaxLines; set => Notifier.SetProperty(ref _videoMaxLines, value); }
	public bool KeepOriginal { get => _keepOriginal; set => Notifier.SetProperty(ref _keepOriginal, value); }
	public bool Reencode { get => _reencode; set => Notifier.SetProperty(ref _reencode, value); }
	public bool OffsetEditLists { get => _offsetEditLists; set => Notifier.SetProperty(ref _offsetEditLists, value); }

	#endregion
}
