/*
 * Reads properties of macOS IOKit registry nodes through IOKit functions that are resolved at
 * runtime via Dlsym. A lookup builds a matching dictionary from a class name, asks IOKit for one
 * node or for an iterator of nodes, and wraps each node handle in a Service that owns it until
 * Dispose releases it. Property reads go through CreateProperty, which copies a property as a
 * CoreFoundation object; each Get method converts that object and then releases it. Missing IOKit
 * entry points and absent nodes become null or an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Interop;

/// <summary>
/// Bindings to the slice of IOKit OblaRo reads: registry properties of service nodes.
/// </summary>
internal static class IOKit
{
    private const string Lib = "/System/Library/Frameworks/IOKit.framework/IOKit";
    /// <summary>
    /// Zero selects IOKit's default main port.
    /// </summary>
    private const uint kIOMainPortDefault = 0;
    private const string kIOServicePlane = "IOService";

    /// <summary>
    /// Each entry point is resolved on first use rather than when the class is first touched, so a
    /// resolution failure is raised at the call site inside the methods below.
    /// </summary>
    private static readonly Lazy<ServiceMatchingFn> _serviceMatching =
        new(() => Dlsym.Function<ServiceMatchingFn>(Lib, "IOServiceMatching"));
    private static readonly Lazy<ServiceGetMatchingServiceFn> _serviceGetMatchingService =
        new(() => Dlsym.Function<ServiceGetMatchingServiceFn>(Lib, "IOServiceGetMatchingService"));
    private static readonly Lazy<ServiceGetMatchingServicesFn> _serviceGetMatchingServices =
        new(() => Dlsym.Function<ServiceGetMatchingServicesFn>(Lib, "IOServiceGetMatchingServices"));
    private static readonly Lazy<IteratorNextFn> _iteratorNext =
        new(() => Dlsym.Function<IteratorNextFn>(Lib, "IOIteratorNext"));
    private static readonly Lazy<RegistryEntryGetParentEntryFn> _registryEntryGetParentEntry =
        new(() => Dlsym.Function<RegistryEntryGetParentEntryFn>(Lib, "IORegistryEntryGetParentEntry"));
    private static readonly Lazy<RegistryEntryCreateCFPropertyFn> _registryEntryCreateCFProperty =
        new(() => Dlsym.Function<RegistryEntryCreateCFPropertyFn>(Lib, "IORegistryEntryCreateCFProperty"));
    private static readonly Lazy<ObjectReleaseFn> _objectRelease =
        new(() => Dlsym.Function<ObjectReleaseFn>(Lib, "IOObjectRelease"));

    /// <summary>
    /// The first node matching a service class, or null when there is none.
    /// </summary>
    public static Service GetService(string serviceClass)
    {
        try
        {
            // IOServiceMatching builds a matching dictionary for the class name, and zero means it
            // could not be built.
            var matching = _serviceMatching.Value(serviceClass);
            if (matching == IntPtr.Zero)
            {
                return null;
            }

            // IOServiceGetMatchingService consumes the dictionary's reference, so matching is not
            // released here. A node of zero means no match; any other handle is owned by the new
            // Service.
            var node = _serviceGetMatchingService.Value(kIOMainPortDefault, matching);
            return node == 0 ? null : new Service(node);
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Every node of a device class.</summary>
    public static List<Service> GetServices(string serviceClass)
    {
        var services = new List<Service>();

        try
        {
            var matching = _serviceMatching.Value(serviceClass);
            if (matching == IntPtr.Zero)
            {
                return services;
            }

            // A nonzero status or a zero iterator leaves the list empty. Like the single lookup,
            // this call consumes the matching dictionary.
            if (_serviceGetMatchingServices.Value(kIOMainPortDefault, matching, out var iterator) != 0 || iterator == 0)
            {
                return services;
            }

            try
            {
                uint node;
                // IOIteratorNext returns one node per call and zero when the iterator is
                // exhausted. The caller owns every Service in the list and must dispose each one.
                while ((node = _iteratorNext.Value(iterator)) != 0)
                {
                    services.Add(new Service(node));
                }
            }
            finally
            {
                _objectRelease.Value(iterator);
            }
        }
        catch (EntryPointNotFoundException)
        {
        }

        return services;
    }

    /// <summary>
    /// String properties of the first node matching a service class, in one lookup.
    /// </summary>
    public static string[] GetServiceStringProperties(string serviceClass, params string[] keys)
    {
        // There is one slot per key, in key order, and a slot stays null when the node or that
        // property is missing. For keys (a, b) and no matching node, the result is {null, null}.
        var results = new string[keys.Length];
        // The using declaration releases the node after all keys are read, and skips Dispose when
        // GetService returned null.
        using var service = GetService(serviceClass);
        if (service is null)
        {
            return results;
        }

        for (var i = 0; i < keys.Length; i++)
        {
            results[i] = service.GetString(keys[i]);
        }

        return results;
    }

    /// <summary>
    /// String properties of the `IOPlatformExpertDevice` node, in one lookup.
    /// </summary>
    public static string[] GetPlatformExpertStrings(params string[] keys) => GetServiceStringProperties("IOPlatformExpertDevice", keys);

    /// <summary>
    /// Owns one IOKit object handle; a handle of zero marks a Service that has already been
    /// released.
    /// </summary>
    public sealed class Service : IDisposable
    {
        internal Service(uint handle) => Handle = handle;

        internal uint Handle { get; private set; }

        /// <summary>A string-valued registry property of this node.</summary>
        public string GetString(string key)
        {
            // The returned CoreFoundation object is owned here and is released in the finally
            // below, whatever the conversion does.
            var property = CreateProperty(Handle, key);
            if (property == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                // A property may be stored as CFData or as CFString. The data form is tried first
                // and the string form only when that yields null; the result is trimmed of
                // surrounding whitespace.
                var value = CF.DataToManagedString(property);
                value ??= CF.StringToManaged(property);
                return value?.Trim();
            }
            finally
            {
                CF.CFRelease(property);
            }
        }

        public byte[] GetBytes(string key)
        {
            var property = CreateProperty(Handle, key);
            if (property == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return CF.DataToBytes(property);
            }
            finally
            {
                CF.CFRelease(property);
            }
        }

        public int? GetInt32(string key)
        {
            var property = CreateProperty(Handle, key);
            if (property == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return CF.NumberToInt32(property);
            }
            finally
            {
                CF.CFRelease(property);
            }
        }

        /// <summary>
        /// The node's parent within the IOService plane.
        /// </summary>
        public Service Parent()
        {
            try
            {
                // A nonzero status or a zero handle yields null. Otherwise the parent handle is
                // owned by the returned Service and must be disposed separately from this one.
                if (_registryEntryGetParentEntry.Value(Handle, kIOServicePlane, out var parent) != 0 || parent == 0)
                {
                    return null;
                }

                return new Service(parent);
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (Handle != 0)
            {
                _objectRelease.Value(Handle);
                // Zeroing the handle makes a second Dispose a no-op instead of a second release.
                Handle = 0;
            }
        }
    }

    /// <summary>
    /// Wraps the key in a temporary CFString, copies the property with the default allocator and no
    /// options, and releases the key in the finally. Returns zero when the property is absent or
    /// the entry point is not found.
    /// </summary>
    private static nint CreateProperty(uint entry, string key)
    {
        var cfKey = CF.String(key);
        try
        {
            return _registryEntryCreateCFProperty.Value(entry, cfKey, IntPtr.Zero, 0);
        }
        catch (EntryPointNotFoundException)
        {
            return IntPtr.Zero;
        }
        finally
        {
            CF.CFRelease(cfKey);
        }
    }

    /// <summary>
    /// Each delegate mirrors the C signature of one IOKit function. Object handles are uint because
    /// IOKit objects are 32-bit Mach port names, and the int results are kern_return status codes.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate nint ServiceMatchingFn(string name);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate uint ServiceGetMatchingServiceFn(uint mainPort, nint matching);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate int ServiceGetMatchingServicesFn(uint mainPort, nint matching, out uint iterator);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate uint IteratorNextFn(uint iterator);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate int RegistryEntryGetParentEntryFn(uint entry, string plane, out uint parent);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate nint RegistryEntryCreateCFPropertyFn(uint entry, nint key, nint allocator, uint options);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private delegate int ObjectReleaseFn(uint obj);
}
