/*
 * Converts diagnostic logging settings to and from a form that XmlSerializer can write. The
 * constructor captures the log level, the levels shown in the log view and the log file count and
 * size limits. CopyTo writes back only the values that are present. The file size limit is kept as
 * a whole number of bytes.
 */
using System;
using System.Xml.Serialization;
using Humanizer;
using OblaRo.Logging;
using OblaRo.Settings;

namespace OblaRo.Dto
{
  [XmlType("DiagnosticSettings")]
  public class DiagnosticSettingsDto : DataTransferObject<DiagnosticSettings>
  {
    public DiagnosticSettingsDto() {}

    public DiagnosticSettingsDto(DiagnosticSettings s)
    {
      LogViewLevels = s.LogViewLevels.ReadOnly.SelectToArray(Dto.Create);
      LogLevel = Dto.Create(s.LogLevel);
      LogFileMaxCount = Dto.Create(s.LogFileMaxCount);
      // ByteSize.Bytes is a double, so the cast drops any fractional byte. CopyTo rebuilds the
      // size with Humanizer's Bytes() extension, so 2048 becomes a 2048-byte ByteSize.
      LogFileMaxSizeEachInBytes = Dto.Create<long>((long)s.LogFileMaxSizeEach.Bytes);
    }

    public override void CopyTo(DiagnosticSettings destination, bool deepCopy = false)
    {
      if (LogLevel.TryGetValue(out var logLevel))
        destination.LogLevel = logLevel;

      if (LogViewLevels.TryGetValues(out var levels))
        destination.LogViewLevels.SetItems(levels);

      if (LogFileMaxCount.TryGetValue(out var logFileMaxCount))
        destination.LogFileMaxCount = logFileMaxCount;

      if (LogFileMaxSizeEachInBytes.TryGetValue(out var logFileMaxSizeEachInBytes))
        destination.LogFileMaxSizeEach = logFileMaxSizeEachInBytes.Bytes();
    }

    [XmlArrayItem("LogLevel")]
    public ValueDto<LogLevel>[] LogViewLevels { get; set; }
    public ValueDto<int> LogFileMaxCount { get; set; }
    public ValueDto<long> LogFileMaxSizeEachInBytes { get; set; }
    public ValueDto<LogLevel> LogLevel { get; set; }

    [Obsolete("Use LogLevel instead. This exists only for migrating from older versions")]
    public ValueDto<LogLevel> LogFileLevel { get; set; }

    [Obsolete("Moved to presentation settings. This exists only for migrating from older versions")]
    public ValueDto<bool> ShowErrors { get; set; }
  }
}
