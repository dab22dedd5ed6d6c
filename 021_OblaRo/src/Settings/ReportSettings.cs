/*
 * Groups the transcript, designation and objection report settings under one object and forwards
 * defaults and copying to each. A generic base gives every report type typed cloning and copying.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Settings;

public class ReportSettings : Settings<ReportSettings>
{
	public TranscriptReportSettings TranscriptReportSettings { get; } = new();
	public DesignationReportSettings DesignationReportSettings { get; } = new();
	public ObjectionReportSettings ObjectionReportSettings { get; } = new();

	public override void SetDefaults()
	{
		TranscriptReportSettings.SetDefaults();
		DesignationReportSettings.SetDefaults();
		ObjectionReportSettings.SetDefaults();
	}

	/// <summary>
	/// The nested objects are get-only, so values are copied into the destination's existing
	/// instances.
	/// </summary>
	public override void CopyTo(ReportSettings destination, bool deepCopy = false)
	{
		TranscriptReportSettings.CopyTo(destination.TranscriptReportSettings, deepCopy);
		DesignationReportSettings.CopyTo(destination.DesignationReportSettings, deepCopy);
		ObjectionReportSettings.CopyTo(destination.ObjectionReportSettings, deepCopy);
	}
}

/// <summary>
/// TSelf is the deriving type itself, which lets CloneEmpty create a new TSelf.
/// </summary>
public abstract class ReportTypeSettings<TSelf> : ReportTypeSettings
	where TSelf: ReportTypeSettings<TSelf>, new()
{
	public override ReportTypeSettings CloneEmpty() => new TSelf();
	
	public virtual void CopyTo(TSelf destination, bool deepCopy = false)
		=> base.CopyTo(destination, deepCopy);
	public sealed override void CopyTo(ReportTypeSettings destination, bool deepCopy = false)
	{
		// When the destination is the same concrete type, the typed overload copies everything.
		// Otherwise only the shared ReportTypeSettings part is copied.
		if (destination is TSelf typedDestination)
		{
			CopyTo(typedDestination, deepCopy);
			return;
		}

		base.CopyTo(destination, deepCopy);
	}
}
