using CommunityToolkit.Mvvm.ComponentModel;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Logging;
using Humanizer.Bytes;

namespace OblaRo.Settings;

/// <summary>
/// Provides settings for the diagnostic functions of the app.
/// </summary>
public class DiagnosticSettings : Settings<DiagnosticSettings>
{
	/// <summary>
	/// Only the log level starts with a non-default value; the file size, file count and flags
	/// start at zero or false until they are set.
	/// </summary>
	private LogLevel _logLevel = LogLevel.Information;
	private ByteSize _logFileMaxSizeEach;
	private int _logFileMaxCount;
	private bool _automaticallySendErrorTelemetry;
	private bool _showFeedbackOptions;
	private bool _measureGpuTime;

	/// <summary>
	/// Occurs when the property <see cref="MeasureGpuTime"/> changes.
	/// </summary>
	public event EventHandler? MeasureGpuTimeChanged;

	/// <summary>
	/// Five log files of ten megabytes each at most; the log view levels are left as they are.
	/// </summary>
	public override void SetDefaults()
	{
		LogLevel = LogLevel.Information;
		LogFileMaxSizeEach = ByteSize.FromMegabytes(10);
		LogFileMaxCount = 5;
		AutomaticallySendErrorTelemetry = false;
		ShowFeedbackOptions = false;
		MeasureGpuTime = false;
	}

	/// <summary>
	/// Copies the values of each property to the specified destination.
	/// </summary>
	/// <param name="destination">The destination to contain the cloned property values.</param>
	/// <param name="deepCopy"><c>true</c> to make a copy of properties that contain reference items; otherwise, <c>false</c> to simply copy the reference.</param>
	public override void CopyTo(DiagnosticSettings destination, bool deepCopy = false)
	{
		// Values go through the destination's setters, so the destination raises its own change
		// notification for each value that differs. The deepCopy flag has no effect here because
		// every copied value is a value type.
		destination.LogLevel = LogLevel;
		destination.LogFileMaxSizeEach = LogFileMaxSizeEach;
		destination.LogFileMaxCount = LogFileMaxCount;
		destination.AutomaticallySendErrorTelemetry = AutomaticallySendErrorTelemetry;
		destination.ShowFeedbackOptions = ShowFeedbackOptions;
		destination.MeasureGpuTime = MeasureGpuTime;
	}

	/// <summary>
	/// Determines whether the specified object is equivalent to this instance.
	/// </summary>
	/// <param name="other">The object to compare.</param>
	/// <param name="tolerance">The tolerance level used for floating point comparisons (defaults to <see cref="Tolerance.DefaultOffset"/>).</param>
	/// <returns><c>true</c> if the specified object is equal to this instance; otherwise, <c>false</c>.</returns>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		// A null or differently typed object is never equivalent.
		if (other is not DiagnosticSettings dynamicsOther)
		{
			return false;
		}

		// Every value is compared exactly with !=, so the tolerance parameter is not used by this
		// type.
		if (dynamicsOther.LogLevel != LogLevel)
		{
			return false;
		}

		if (dynamicsOther.LogFileMaxSizeEach != LogFileMaxSizeEach)
		{
			return false;
		}

		if (dynamicsOther.LogFileMaxCount != LogFileMaxCount)
		{
			return false;
		}

		if (dynamicsOther.AutomaticallySendErrorTelemetry != AutomaticallySendErrorTelemetry)
		{
			return false;
		}

		if (dynamicsOther.ShowFeedbackOptions != ShowFeedbackOptions)
		{
			return false;
		}

		if (dynamicsOther.MeasureGpuTime != MeasureGpuTime)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Gets or sets the value indicating whether should show feedback options.
	/// </summary>
	public bool ShowFeedbackOptions
	{
		get => _showFeedbackOptions;
		set => Notifier.SetProperty(ref _showFeedbackOptions, value);
	}

	/// <summary>
	/// Gets or sets the setting that indicates whether to measure GPU time.
	/// </summary>
	public bool MeasureGpuTime
	{
		get => _measureGpuTime;
		set
		{
			// The dedicated event is raised only when SetProperty returns true, so assigning the
			// current value raises nothing. It fires after SetProperty has returned.
			if (Notifier.SetProperty(ref _measureGpuTime, value))
			{
				MeasureGpuTimeChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Gets a list of log levels that are shown in the logs viewer.
	/// </summary>
	public ObservableList<LogLevel> LogViewLevels { get; } = [];

	/// <summary>
	/// Gets or sets the flag indicating whether automatically send error telemetry is allowed or not, without asking users.
	/// </summary>
	public bool AutomaticallySendErrorTelemetry
	{
		get => _automaticallySendErrorTelemetry;
		set => Notifier.SetProperty(ref _automaticallySendErrorTelemetry, value);
	}

	/// <summary>
	/// Gets or sets the current level of the logging system.
	/// </summary>
	public LogLevel LogLevel
	{
		get => _logLevel;
		set => Notifier.SetProperty(ref _logLevel, value);
	}

	/// <summary>
	/// Gets or sets the maximum size of each single log file.
	/// </summary>
	public ByteSize LogFileMaxSizeEach
	{
		get => _logFileMaxSizeEach;
		set => Notifier.SetProperty(ref _logFileMaxSizeEach, value);
	}

	/// <summary>
	/// Gets or sets the maximum number of log files that can exist.
	/// </summary>
	public int LogFileMaxCount
	{
		get => _logFileMaxCount;
		set => Notifier.SetProperty(ref _logFileMaxCount, value);
	}
}
