using System;
using System.Xml.Serialization;
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

/// <summary>
/// This type is the XML form of DiagnosticSettings. The obsolete members remain declared so that
/// older files still deserialize without errors.
/// </summary>
[XmlType("DiagnosticSettings")]
public class DiagnosticSettingsDto : DataTransferObject<DiagnosticSettings>
{
	/// <summary>
	///     Creates a new instance of the <see cref="DiagnosticSettingsDto" /> class.
	/// </summary>
	public DiagnosticSettingsDto()
	{
	}

	/// <summary>
	///     Creates a new instance of the <see cref="DiagnosticSettingsDto" /> class.
	/// </summary>
	/// <param name="s"> The original instance to copy from. </param>
	public DiagnosticSettingsDto(DiagnosticSettings s)
	{
		// Each log view level is wrapped in its own ValueDto, so the XML holds one LogLevel
		// element per entry.
		LogViewLevels = s.LogViewLevels.ReadOnly.SelectToArray(Dto.Create);
		LogLevel = s.LogLevel;
		LogFileMaxCount = s.LogFileMaxCount;
		// The size is stored as a whole number of bytes. The Bytes value is truncated by the cast,
		// so a fractional byte count is lost. For example, 10.5 becomes 10.
		LogFileMaxSizeEachInBytes = (long)s.LogFileMaxSizeEach.Bytes;
		AutomaticallySendErrorTelemetry = s.AutomaticallySendErrorTelemetry;
		MeasureGpuTime = s.MeasureGpuTime;
	}

	/// <inheritdoc />
	public override void CopyTo(DiagnosticSettings destination, bool deepCopy = false)
	{
		// As in the other settings, an absent value leaves the destination setting as it is.
		if (AutomaticallySendErrorTelemetry.TryGetValue(out var sendTelemetry))
			destination.AutomaticallySendErrorTelemetry = sendTelemetry;

		if (LogLevel.TryGetValue(out var level))
			destination.LogLevel = level;
		// The level list is replaced only when TryGetValues succeeds. Otherwise the current list
		// stays.
		if (LogViewLevels.TryGetValues(out var logLevels))
			destination.LogViewLevels.SetItems(logLevels);
		if (LogFileMaxCount.TryGetValue(out var count))
			destination.LogFileMaxCount = count;
		// The byte count is turned back into a size with Humanizer. For example, 1048576 becomes 1
		// MB.
		if (LogFileMaxSizeEachInBytes.TryGetValue(out var size))
			destination.LogFileMaxSizeEach = size.Bytes();
		if (MeasureGpuTime.TryGetValue(out var measure))
			destination.MeasureGpuTime = measure;
	}

	/// <summary>
	///     Gets or sets the log levels to view in the log viewer.
	/// </summary>
	[XmlArrayItem("LogLevel")]
	public ValueDto<LogLevel>[] LogViewLevels { get; set; }

	/// <summary>
	///     Gets or sets the maximum number of log files to keep.
	/// </summary>
	public ValueDto<int> LogFileMaxCount { get; set; }

	/// <summary>
	///     Gets or sets the maximum size of the log files.
	/// </summary>
	public ValueDto<long> LogFileMaxSizeEachInBytes { get; set; }

	/// <summary>
	///     Gets or sets the minimum level required for logging.
	/// </summary>
	public ValueDto<LogLevel> LogLevel { get; set; }

	/// <summary>
	///     Gets or sets whether to enable submitting error telemetry.
	/// </summary>
	public ValueDto<bool> AutomaticallySendErrorTelemetry { get; set; }

	/// <summary>
	///     Gets or sets whether to measure GPU time.
	/// </summary>
	public ValueDto<bool> MeasureGpuTime { get; set; }

	/// <summary>
	///     Gets or sets the minimum level required for logging.
	/// </summary>
	[Obsolete("Use LogLevel instead. This exists only for migrating from older versions")]
	public ValueDto<LogLevel> LogFileLevel { get; set; }

	/// <summary>
	///     Gets or sets whether to show error messages. This is deprecated and moved to
	///     the presentation settings. This only exists to migrate from old version.
	/// </summary>
	[Obsolete("Moved to presentation settings. This exists only for migrating from older versions")]
	public ValueDto<bool> ShowErrors { get; set; }
}
