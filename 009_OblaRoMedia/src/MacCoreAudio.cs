/*
 * Looks up the system default output device through CoreAudio and reads its output-scope buffer
 * frame size. If that size is below 4096 frames, it asks the device for a larger one, clamped to
 * the range the device reports. Each step returns early on a nonzero status or an unusable value.
 * Any exception is swallowed, so callers never see a failure.
 */
namespace OblaRo.Media;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Minimal CoreAudio bindings for enlarging the system default audio output buffer on macOS.
/// </summary>
internal static class MacCoreAudio
{
  private const string CoreAudioLib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

  private const uint kAudioObjectSystemObject = 1;
  private const uint kAudioHardwarePropertyDefaultOutputDevice = 0x644F7574; // 'dOut'
  private const uint kAudioDevicePropertyBufferFrameSize = 0x6673697A; // 'fsiz'
  private const uint kAudioDevicePropertyBufferFrameSizeRange = 0x66737A23; // 'fsz#'
  private const uint kAudioObjectPropertyScopeGlobal = 0x676C6F62; // 'glob'
  private const uint kAudioObjectPropertyScopeOutput = 0x6F757470; // 'outp'
  private const uint kAudioObjectPropertyElementMain = 0;
  private const uint TargetFrames = 4096;

  /// <summary>
  /// Field order must match the native property address layout: selector, scope, element, each 32
  /// bits.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct PropertyAddress
  {
    public uint Selector;
    public uint Scope;
    public uint Element;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct ValueRange
  {
    public double Minimum;
    public double Maximum;
  }

  [DllImport(CoreAudioLib)]
  private static extern int AudioObjectGetPropertyData(
    uint objectId,
    in PropertyAddress address,
    uint qualifierSize,
    nint qualifier,
    ref uint dataSize,
    ref uint data);

  /// <summary>
  /// The same native function is bound a second time so the output buffer can be a ValueRange of
  /// two doubles instead of a uint.
  /// </summary>
  [DllImport(CoreAudioLib, EntryPoint = "AudioObjectGetPropertyData")]
  private static extern int AudioObjectGetPropertyRange(
    uint objectId,
    in PropertyAddress address,
    uint qualifierSize,
    nint qualifier,
    ref uint dataSize,
    ref ValueRange data);

  [DllImport(CoreAudioLib)]
  private static extern int AudioObjectSetPropertyData(
    uint objectId,
    in PropertyAddress address,
    uint qualifierSize,
    nint qualifier,
    uint dataSize,
    in uint data);

  /// <summary>
  /// Attempts to raise the default output device buffer frame size so that libmpv can find one that fits.
  /// Fails silently if CoreAudio is unavailable or the device refuses the request.
  /// </summary>
  public static void EnsureOutputBufferSize()
  {
    try
    {
      PropertyAddress addr = new()
      {
        Selector = kAudioHardwarePropertyDefaultOutputDevice,
        Scope = kAudioObjectPropertyScopeGlobal,
        Element = kAudioObjectPropertyElementMain,
      };

      uint deviceId = 0;
      uint dataSize = sizeof(uint);
      // A nonzero status means the read failed, and a zero id means no default device was
      // returned.
      if (AudioObjectGetPropertyData(kAudioObjectSystemObject, addr, 0, 0, ref dataSize, ref deviceId) != 0 || deviceId == 0)
      {
        return;
      }

      // Reuses addr with the element left as main, so the final set targets exactly the property
      // read here.
      addr.Selector = kAudioDevicePropertyBufferFrameSize;
      addr.Scope = kAudioObjectPropertyScopeOutput;
      uint current = 0;
      dataSize = sizeof(uint);
      // The buffer is never shrunk: a current size at or above the target ends the call.
      if (AudioObjectGetPropertyData(deviceId, addr, 0, 0, ref dataSize, ref current) != 0 || current >= TargetFrames)
      {
        return;
      }

      uint desired = TargetFrames;
      {
        // A copy is used so addr keeps the frame size selector for the set call below.
        PropertyAddress rangeAddr = addr;
        rangeAddr.Selector = kAudioDevicePropertyBufferFrameSizeRange;
        ValueRange range = default;
        uint rangeSize = (uint)Marshal.SizeOf<ValueRange>();
        if (AudioObjectGetPropertyRange(deviceId, rangeAddr, 0, 0, ref rangeSize, ref range) == 0 && range.Maximum >= range.Minimum && range.Maximum > 0)
        {
          // Only a successful, ordered, positive range is used; otherwise desired stays 4096.
          // Example: a range of 15..2048 gives 2048.
          desired = (uint)Math.Clamp((double)TargetFrames, range.Minimum, range.Maximum);
        }
      }

      // With a device maximum of 512 and a current size of 512, clamping gives 512, so nothing is
      // set.
      if (desired <= current)
      {
        return;
      }

      // The status is ignored; a refused request leaves the previous size in place.
      AudioObjectSetPropertyData(deviceId, addr, 0, 0, sizeof(uint), in desired);
    }
    catch (Exception)
    {
      // best-effort: ignore any CoreAudio failure
    }
  }
}
