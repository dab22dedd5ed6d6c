/*
 * Runs an FFmpeg job on a chosen set of decode and encode devices and falls back to less demanding
 * sets when the job fails. Run first swaps the default Nvidia preset for the next one if no Nvidia
 * device is present. It then calls the supplied run action in a loop, forcing software-only for
 * any set that cannot encode the requested codec. After an encoder or decoder failure, TryGetNext
 * takes one step down TryDowngrade's chain. After a process failure, it jumps straight to
 * software-only.
 */
using System;

namespace OblaRo.Media;

internal readonly record struct FFmpegFallbackResult(FFmpegDevices Devices, bool DidFallBack, bool ShouldPersist);

internal static class FFmpegFallback
{
    internal static FFmpegFallbackResult Run(
        FFmpegDevices devices,
        VideoCodec? videoCodec,
        Func<bool> hasNvidiaDevice,
        Action<FFmpegDevices> run,
        Action<Exception, FFmpegDevices, FFmpegDevices>? onFallback = null,
        Action<FFmpegDevices, VideoCodec>? onUnsupportedCodec = null)
    {
        if (devices == FFmpegDevices.DefaultNvidia && !hasNvidiaDevice())
        {
            TryDowngrade(devices, out devices);
        }

        var didFallBack = false;
        var shouldPersist = true;

        while (true)
        {
            var attempt = devices;

            // Only the attempt is replaced, so onUnsupportedCodec receives the devices that were
            // asked for, not the substitute.
            if (videoCodec.HasValue && !attempt.CanEncode(videoCodec.GetValueOrDefault()))
            {
                onUnsupportedCodec?.Invoke(devices, videoCodec.GetValueOrDefault());
                attempt = FFmpegDevices.SoftwareOnly;
            }

            try
            {
                run(attempt);
                // ShouldPersist is false whenever no fallback happened, even though a success
                // occurred.
                return new FFmpegFallbackResult(attempt, didFallBack, didFallBack && shouldPersist);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the filtered catch so it never counts as a
                // failure worth falling back from.
                throw;
            }
            catch (Exception ex) when (TryGetNext(attempt, ex, out var next, out var isDeviceFailure))
            {
                // An exception the filter rejects propagates and ends the loop, for example a
                // failure while already on SoftwareOnly.
                onFallback?.Invoke(ex, attempt, next);
                didFallBack = true;
                // A single process-level fallback clears persistence for the whole run.
                shouldPersist &= isDeviceFailure;
                devices = next;
            }
        }
    }

    internal static bool TryGetNext(
        FFmpegDevices current,
        Exception failure,
        out FFmpegDevices next,
        out bool isDeviceFailure)
    {
        if (failure is FFmpegEncoderException || failure is FFmpegDecoderException)
        {
            if (TryDowngrade(current, out next))
            {
                isDeviceFailure = true;
                return true;
            }
        }

        isDeviceFailure = false;
        if ((failure is FFmpegEncoderException || failure is FFmpegDecoderException || failure is FFmpegProcessException)
            && current != FFmpegDevices.SoftwareOnly)
        {
            // Also reached by encoder or decoder errors once TryDowngrade has nothing further to
            // offer.
            next = FFmpegDevices.SoftwareOnly;
            return true;
        }

        next = current;
        return false;
    }

    internal static bool TryDowngrade(FFmpegDevices devices, out FFmpegDevices next)
    {
        if (devices == FFmpegDevices.DefaultNvidia) { next = FFmpegDevices.DefaultIntel; return true; }
        if (devices == FFmpegDevices.DefaultIntel) { next = FFmpegDevices.MediaFoundation; return true; }
        if (devices == FFmpegDevices.MediaFoundation) { next = FFmpegDevices.SoftwareOnly; return true; }
        if (devices == FFmpegDevices.SoftwareOnly) { next = devices; return false; }

        // Custom sets step the decoder down first and the encoder only after that. Example:
        // Cuda+Nvenc, then Dxva2+Nvenc, then Software+Nvenc, then Software+IntelQsv, then
        // Software+Software.
        var decoder = devices.Decoder switch
        {
            FFmpegDecodeDevice.Auto => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.Cuda => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.OpenCl => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.Vulkan => FFmpegDecodeDevice.Dxva2,
            FFmpegDecodeDevice.D3d11va => FFmpegDecodeDevice.Software,
            FFmpegDecodeDevice.Dxva2 => FFmpegDecodeDevice.Software,
            FFmpegDecodeDevice.IntelQsv => FFmpegDecodeDevice.Software,
            _ => devices.Decoder
        };

        if (decoder != devices.Decoder)
        {
            // Changing the decoder resets the output format to Default.
            next = new FFmpegDevices(decoder, FFmpegDecodeOutputFormat.Default, devices.Encoder);
            return true;
        }

        var encoder = devices.Encoder switch
        {
            FFmpegEncodeDevice.AmdAmf => FFmpegEncodeDevice.IntelQsv,
            FFmpegEncodeDevice.MediaFoundation => FFmpegEncodeDevice.IntelQsv,
            FFmpegEncodeDevice.Nvenc => FFmpegEncodeDevice.IntelQsv,
            FFmpegEncodeDevice.IntelQsv => FFmpegEncodeDevice.Software,
            _ => devices.Encoder
        };

        if (encoder != devices.Encoder)
        {
            next = new FFmpegDevices(decoder, devices.DecoderOutputFormat, encoder);
            return true;
        }

        // Unlisted decoder and encoder values end the chain here.
        next = devices;
        return false;
    }
}
