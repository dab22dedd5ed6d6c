using System;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Whether the engine samples GPU time with a GL timer query.
///
/// It is off unless asked for; the environment variable, when set, pins the
/// value for the whole process.
/// </summary>
public static class GpuTiming
{
   public const string EnvironmentVariable = "OBLARO_GL_GPU_TIMING";

   /// <summary>
   /// Read once when the type initializes, so changing the variable afterwards has no effect in
   /// this process.
   /// </summary>
   static readonly bool? EnvironmentOverride = ReadOverride();

   /// <summary>
   /// Volatile so that a change made on one thread is seen by the render thread without taking a
   /// lock.
   /// </summary>
   static volatile bool _setting;

   /// <summary>
   /// The owner's switch for this session, readable and writable from any
   /// thread. The environment variable, when set, pins the value instead.
   /// </summary>
   public static bool Setting
   {
      get => _setting;
      set => _setting = value;
   }

   /// <summary>
   /// A recognised environment value overrides Setting; writes to Setting are stored but do nothing
   /// while an override is in force.
   /// </summary>
   public static bool IsEnabled => EnvironmentOverride ?? _setting;

   /// <summary>
   /// The pinned switch — environment variable "1"/"true", or "0"/"false" —
   /// or null while the owner's switch is in charge.
   /// </summary>
   public static string? OverrideDescription
      => EnvironmentOverride is bool enabled
         ? $"{EnvironmentVariable}={(enabled ? "1" : "0")}"
         : null;

   static bool? ReadOverride()
   {
      var text = System.Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();

      if (string.IsNullOrEmpty(text))
      {
         return null;
      }

      // Matching is case-sensitive, so "TRUE" is not recognised; unrecognised values give null,
      // which leaves Setting in charge.
      if (text is "1" or "true" or "yes" or "on")
      {
         return true;
      }

      return text is "0" or "false" or "no" or "off" ? false : null;
   }
}
