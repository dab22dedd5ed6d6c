/*
 * Runs structured text generation on Apple's on-device model through a native shim and exposes it
 * as ILocalLanguageService. Every entry point goes through EnsureInitialized, which runs under a
 * lock on its first call: it checks the OS version, loads the shim, binds three exports and asks
 * the shim whether the model is available. The outcome and the reason are cached for all later
 * calls, whether initialization succeeded or failed. GenerateStructured runs one inference at a
 * time and makes the blocking native call on the thread pool. Input strings are marshalled into
 * UTF-8 buffers that this class frees itself, while result and error strings are released through
 * the shim's own free export.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Logging;
using OblaRo.Services.UnifiedSearch;

namespace OblaRo.Services;

/// <summary>
/// <see cref="ILocalLanguageService"/> on Apple's on-device foundation model
/// (Foundation Models, macOS 26+).
///
/// The model is called through a native shim, <c>libOblaRoFMShim.dylib</c>, loaded from
/// the app's base directory. Availability is probed once; an unavailable model
/// makes <see cref="IsAvailable"/> false.
///
/// Structured output is constrained by a JSON schema and the response is returned as is.
/// </summary>
[ServiceRegistration(CreationPolicy.SingleInstance, new[] { typeof(ILocalLanguageService) })]
public class AppleFoundationModelService : ILocalLanguageService
{
    // Guards the one-shot initialization; the availability fields and the bound delegates are
    // written only while it is held.
    private readonly object _gate = new object();
    // Set before any check runs, so a first attempt that fails or throws is never retried.
    private bool _initializeAttempted;
    private bool _available;
    // Holds the text from the OS check, the shim's availability call or an exception message. It
    // may be null when the shim reports no reason.
    private string? _unavailableReason;

    // One inference at a time.
    private readonly SemaphoreSlim _inference = new SemaphoreSlim(1, 1);

    // Resolved from the shim.
    private delegate int AvailabilityDelegate(out nint reasonOut);
    // Returns 0 on success with a shim-owned result string. Otherwise errorOut may point to a
    // shim-owned message. Both strings are released through TakeString.
    private delegate int GenerateDelegate(nint instructions, nint prompt, nint schemaJson,
                                          out nint resultOut, out nint errorOut);
    private delegate void FreeDelegate(nint p);

    // Bound only after the shim has loaded; Generate calls them only after EnsureInitialized has
    // returned true.
    private GenerateDelegate? _generate;
    private FreeDelegate? _free;

    // The first read triggers initialization.
    public bool IsAvailable => EnsureInitialized();

    public string? UnavailableReason
    {
        get
        {
            // Runs initialization first, so the reason is filled in before it is read.
            EnsureInitialized();
            return _unavailableReason;
        }
    }

    public async Task<string?> GenerateStructured(string instructions, string prompt,
                                                  string schemaJson, CancellationToken ct)
    {
        // Returns null rather than throwing when the model is unavailable, the same result as a
        // failed generation.
        if (!EnsureInitialized()) return null;

        // If cancellation happens before the slot is acquired, this throws before the try block is
        // entered, so no Release runs and the count stays correct.
        await _inference.WaitAsync(ct);
        try
        {
            // Off the caller's thread; cancellation abandons the wait, not the
            // in-flight inference.
            return await Task.Run(() => Generate(instructions, prompt, schemaJson))
                             .WaitAsync(ct);
        }
        finally
        {
            // Runs on every exit path once the slot is held, including cancellation and faults.
            _inference.Release();
        }
    }

    private string? Generate(string instructions, string prompt, string schemaJson)
    {
        // Null instructions are passed to the shim as a null pointer; the prompt and schema are
        // always marshalled.
        var instructionsPtr = instructions is null ? nint.Zero
            : Marshal.StringToCoTaskMemUTF8(instructions);
        var promptPtr = Marshal.StringToCoTaskMemUTF8(prompt);
        var schemaPtr = Marshal.StringToCoTaskMemUTF8(schemaJson);

        try
        {
            var status = _generate!(instructionsPtr, promptPtr, schemaPtr,
                                    out var resultPtr, out var errorPtr);
            // Status 0 means success. Any other value logs the shim's error text, which may be
            // null, and returns null.
            if (status == 0) return TakeString(resultPtr);

            Log.Info("UnifiedSearch: on-device generation failed: " + TakeString(errorPtr));
            return null;
        }
        finally
        {
            // These buffers were allocated here with CoTaskMem, so they are freed here whatever
            // the native outcome; a null instructions pointer is skipped.
            Marshal.FreeCoTaskMem(promptPtr);
            Marshal.FreeCoTaskMem(schemaPtr);
            if (instructionsPtr != nint.Zero) Marshal.FreeCoTaskMem(instructionsPtr);
        }
    }

    // Reads a shim-allocated UTF-8 C string and frees it with the shim's allocator.
    private string? TakeString(nint p)
    {
        // A null pointer returns null without calling the shim's free function.
        if (p == nint.Zero) return null;
        try
        {
            return Marshal.PtrToStringUTF8(p);
        }
        finally
        {
            // Called in finally, so the native string is released even if the conversion throws.
            _free!(p);
        }
    }

    private bool EnsureInitialized()
    {
        lock (_gate)
        {
            if (_initializeAttempted) return _available;
            _initializeAttempted = true;

            // The version check comes before any native load, so older systems never open the
            // dylib.
            if (!OperatingSystem.IsMacOSVersionAtLeast(26))
            {
                _unavailableReason = "Requires macOS 26 or later.";
                return false;
            }

            var shimPath = Path.Combine(AppContext.BaseDirectory, "libOblaRoFMShim.dylib");

            try
            {
                // TryLoad returns false instead of throwing when the library cannot be loaded, and
                // the result is recorded as unavailable.
                if (!NativeLibrary.TryLoad(shimPath, out var lib))
                {
                    _unavailableReason = "The Foundation Models shim is not present in this build.";
                    return false;
                }

                // GetExport throws if a symbol is missing; the catch below then records the
                // exception message as the reason.
                var availability = Bind<AvailabilityDelegate>(lib, "oblaro_fm_availability");
                _generate = Bind<GenerateDelegate>(lib, "oblaro_fm_generate");
                _free = Bind<FreeDelegate>(lib, "oblaro_fm_free");

                // Status 0 means the model is available; the reason string is taken and freed in
                // either case.
                var status = availability(out var reasonPtr);
                _unavailableReason = TakeString(reasonPtr);
                _available = status == 0;

                Log.Info(_available
                    ? "UnifiedSearch: Apple Foundation Models available."
                    : "UnifiedSearch: Apple Foundation Models unavailable: " + _unavailableReason);

                return _available;
            }
            catch (Exception ex)
            {
                _unavailableReason = ex.Message;
                Log.Warning("UnifiedSearch: could not initialize the Foundation Models shim.",
                            LogAspect.Exception, ex.ToString());
                return false;
            }
        }
    }

    // Looks up the named export and wraps its function pointer in a managed delegate of type T.
    private static T Bind<T>(nint lib, string symbol) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, symbol));
}
