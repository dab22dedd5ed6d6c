using System;
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// Serializable representation of a single animation clip bundled inside a 3D model file.
/// </summary>
public class ModelAnimationClip : SerializableObject<ModelAnimationClip>
{
	/// <summary>
	/// Parameterless constructor used when a clip is restored from saved or transmitted data.
	/// </summary>
	public ModelAnimationClip()
		: base(DataObjectType.GraphicLayer)
	{
	}

	public ModelAnimationClip(ModelAnimationInfo info)
		: base(DataObjectType.GraphicLayer)
	{
		Index = info.Index;
		Name = info.Name;
		// Stored as plain seconds so the value serializes as a number; a 1.5 s clip is kept as 1.5
		// and rebuilt as a TimeSpan by Duration.
		DurationSeconds = info.Duration.TotalSeconds;
	}

	protected override void FillSerializableFields(IDataFields fields)
	{
		base.FillSerializableFields(fields);

		// Each field pairs a getter with a setter so it can be both written and restored; a
		// property not added here is not saved or sent.
		fields.ForType<ModelAnimationClip>()
			.Add(r => r.Index, (r, v) => r.Index = v)
			.Add(r => r.Name, (r, v) => r.Name = v)
			.Add(r => r.DurationSeconds, (r, v) => r.DurationSeconds = v);
	}

	/// <summary>
	/// Zero-based index of the clip in the source file.
	/// </summary>
	public int Index { get; set; }

	/// <summary>
	/// Animation name from the source file.
	/// </summary>
	public string Name { get; set; }

	/// <summary>
	/// Duration of the clip in seconds.
	/// </summary>
	public double DurationSeconds { get; set; }

	/// <summary>
	/// Duration as a <see cref="TimeSpan"/>. Computed; not serialized.
	/// </summary>
	public TimeSpan Duration => TimeSpan.FromSeconds(DurationSeconds);

	/// <summary>
	/// True when the clip has positive duration (a real, playable animation).
	/// </summary>
	public bool IsPlayable => DurationSeconds > 0d;

	/// <summary>
	/// Converts to the <see cref="ModelAnimationInfo"/> value object.
	/// </summary>
	public ModelAnimationInfo ToInfo() => new(Index, Name, Duration);
}
