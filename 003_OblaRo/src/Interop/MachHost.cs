/*
 * Reads the Mach host's 64-bit virtual-memory statistics and returns nine page counters as one
 * immutable value. TryGetVmStatistics resolves mach_host_self and host_statistics64 from libSystem
 * on first use. It fills a zeroed unmanaged buffer, checks the result code and the returned
 * length, then reads each counter at a fixed byte offset into VmStatistics. VmStatistics adds
 * field-wise equality, hashing, deconstruction, a record-style ToString and a derived UsedPages
 * total. Nothing is cached between calls, so every call makes a fresh kernel query.
 */
namespace OblaRo.Interop;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

internal static class MachHost
{
    private const int HOST_VM_INFO64 = 4;

    // Bytes; equals sizeof(vm_statistics64_data_t).
    private const int VmStatistics64Size = 152;
    /// <summary>
    /// The kernel measures the buffer in 32-bit words, so 152 / 4 = 38.
    /// </summary>
    private const uint HOST_VM_INFO64_COUNT = VmStatistics64Size / 4;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate uint MachHostSelfFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int HostStatistics64Fn(uint host, int flavor, IntPtr hostInfo, ref uint hostInfoCount);

    /// <summary>
    /// Lazy defers the symbol lookup until the first TryGetVmStatistics call, so merely loading
    /// this type does not touch libSystem.
    /// </summary>
    private static readonly Lazy<MachHostSelfFn> _machHostSelf = new(() =>
        Dlsym.Function<MachHostSelfFn>("libSystem.dylib", "mach_host_self"));

    private static readonly Lazy<HostStatistics64Fn> _hostStatistics64 = new(() =>
        Dlsym.Function<HostStatistics64Fn>("libSystem.dylib", "host_statistics64"));

    /// <summary>
    /// Returns false and leaves stats at default when the call fails, when the kernel returns too
    /// few words, or when an EntryPointNotFoundException is thrown while resolving or calling the
    /// functions.
    /// </summary>
    public static bool TryGetVmStatistics(out VmStatistics stats)
    {
        // The out parameter must be assigned before any of the early returns below.
        stats = default;

        var buffer = Marshal.AllocHGlobal(VmStatistics64Size);

        try
        {
            // Zero the buffer so any field the kernel does not write reads as zero.
            for (var index = 0; index < VmStatistics64Size; index += 8)
            {
                // 8-byte writes at offsets 0, 8, …, 144 cover all 152 bytes in 19 steps, because
                // 152 is a multiple of 8.
                Marshal.WriteInt64(buffer, index, 0);
            }

            // count is passed by ref. It goes in as the buffer capacity of 38 words and comes back
            // as the number of words the kernel actually filled.
            var count = HOST_VM_INFO64_COUNT;

            var result = _hostStatistics64.Value(_machHostSelf.Value(), HOST_VM_INFO64, buffer, ref count);

            // count is in uint32 units; need count * 4 bytes >= 144 - bail if the kernel didn't return the full struct.
            if (result != 0 || count * 4 < 144)
            {
                // The last field read below starts at 0x8C (140) and is 4 bytes wide, so 144 bytes
                // are the minimum needed. For example, a returned count of 36 gives 144 bytes and
                // is accepted, while 35 gives 140 and is rejected.
                return false;
            }

            // Arguments follow the constructor's order: free, active, inactive, wire, purgeable,
            // speculative, compressor, external, internal. The offset gaps skip counters this type
            // does not keep.
            stats = new VmStatistics(
                (uint)Marshal.ReadInt32(buffer, 0x00),
                (uint)Marshal.ReadInt32(buffer, 0x04),
                (uint)Marshal.ReadInt32(buffer, 0x08),
                (uint)Marshal.ReadInt32(buffer, 0x0C),
                (uint)Marshal.ReadInt32(buffer, 0x58),
                (uint)Marshal.ReadInt32(buffer, 0x5C),
                (uint)Marshal.ReadInt32(buffer, 0x80),
                (uint)Marshal.ReadInt32(buffer, 0x88),
                (uint)Marshal.ReadInt32(buffer, 0x8C));

            return true;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            // Runs on every path, including the early returns and the caught exception, so the
            // unmanaged buffer is always freed.
            Marshal.FreeHGlobal(buffer);
        }
    }

    // vm_statistics64 offsets (bytes). Source: osfmk/mach/vm_statistics.h.
    // Subset - only the fields a memory monitor cares about.
    public readonly struct VmStatistics : IEquatable<VmStatistics>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _freeCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _activeCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _inactiveCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _wireCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _purgeableCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _speculativeCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _compressorPageCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _externalPageCount;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly uint _internalPageCount;

        public VmStatistics(
            uint FreeCount,
            uint ActiveCount,
            uint InactiveCount,
            uint WireCount,
            uint PurgeableCount,
            uint SpeculativeCount,
            uint CompressorPageCount,
            uint ExternalPageCount,
            uint InternalPageCount)
        {
            this._freeCount = FreeCount;
            this._activeCount = ActiveCount;
            this._inactiveCount = InactiveCount;
            this._wireCount = WireCount;
            this._purgeableCount = PurgeableCount;
            this._speculativeCount = SpeculativeCount;
            this._compressorPageCount = CompressorPageCount;
            this._externalPageCount = ExternalPageCount;
            this._internalPageCount = InternalPageCount;
        }

        /// <summary>
        /// The init accessors let a with-expression replace one counter and copy the other eight
        /// unchanged.
        /// </summary>
        public uint FreeCount { get => _freeCount; init => _freeCount = value; }
        public uint ActiveCount { get => _activeCount; init => _activeCount = value; }
        public uint InactiveCount { get => _inactiveCount; init => _inactiveCount = value; }
        public uint WireCount { get => _wireCount; init => _wireCount = value; }
        public uint PurgeableCount { get => _purgeableCount; init => _purgeableCount = value; }
        public uint SpeculativeCount { get => _speculativeCount; init => _speculativeCount = value; }
        public uint CompressorPageCount { get => _compressorPageCount; init => _compressorPageCount = value; }
        public uint ExternalPageCount { get => _externalPageCount; init => _externalPageCount = value; }
        public uint InternalPageCount { get => _internalPageCount; init => _internalPageCount = value; }

        // Internal pages minus purgeable ones, plus wired and compressor pages.
        public ulong UsedPages => (ulong)InternalPageCount - PurgeableCount + WireCount + CompressorPageCount;

        /// <summary>
        /// This produces text such as "VmStatistics { FreeCount = 5, …, UsedPages = 1200 }". The
        /// space before the closing brace comes from PrintMembers returning true.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("VmStatistics");
            builder.Append(" { ");

            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');

            return builder.ToString();
        }

        /// <summary>
        /// UsedPages is printed here even though it is derived and takes no part in equality.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("FreeCount = ");
            builder.Append(FreeCount);
            builder.Append(", ActiveCount = ");
            builder.Append(ActiveCount);
            builder.Append(", InactiveCount = ");
            builder.Append(InactiveCount);
            builder.Append(", WireCount = ");
            builder.Append(WireCount);
            builder.Append(", PurgeableCount = ");
            builder.Append(PurgeableCount);
            builder.Append(", SpeculativeCount = ");
            builder.Append(SpeculativeCount);
            builder.Append(", CompressorPageCount = ");
            builder.Append(CompressorPageCount);
            builder.Append(", ExternalPageCount = ");
            builder.Append(ExternalPageCount);
            builder.Append(", InternalPageCount = ");
            builder.Append(InternalPageCount);
            builder.Append(", UsedPages = ");
            builder.Append(UsedPages);
            return true;
        }

        public static bool operator !=(VmStatistics left, VmStatistics right) => !(left == right);

        public static bool operator ==(VmStatistics left, VmStatistics right) => left.Equals(right);

        /// <summary>
        /// The hash folds in the nine fields in declaration order, multiplying by a constant at
        /// each step in unchecked int arithmetic. Reordering the fields changes the hash values,
        /// although equal values still hash equally.
        /// </summary>
        public override int GetHashCode() =>
            (((((((EqualityComparer<uint>.Default.GetHashCode(_freeCount) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_activeCount)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_inactiveCount)) * -1521134295 +
                EqualityComparer<uint>.Default.GetHashCode(_wireCount)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_purgeableCount)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_speculativeCount)) * -1521134295 +
                EqualityComparer<uint>.Default.GetHashCode(_compressorPageCount)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_externalPageCount)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(_internalPageCount);

        /// <summary>
        /// A boxed VmStatistics compares by value. Null or any other type gives false.
        /// </summary>
        public override bool Equals(object obj) => obj is VmStatistics && Equals((VmStatistics)obj);

        /// <summary>
        /// All nine stored counters must match. UsedPages is not compared separately because it is
        /// computed from four of them.
        /// </summary>
        public bool Equals(VmStatistics other) =>
            EqualityComparer<uint>.Default.Equals(_freeCount, other._freeCount) && EqualityComparer<uint>.Default.Equals(_activeCount, other._activeCount) && EqualityComparer<uint>.Default.Equals(_inactiveCount, other._inactiveCount) &&
            EqualityComparer<uint>.Default.Equals(_wireCount, other._wireCount) && EqualityComparer<uint>.Default.Equals(_purgeableCount, other._purgeableCount) && EqualityComparer<uint>.Default.Equals(_speculativeCount, other._speculativeCount) &&
            EqualityComparer<uint>.Default.Equals(_compressorPageCount, other._compressorPageCount) && EqualityComparer<uint>.Default.Equals(_externalPageCount, other._externalPageCount) && EqualityComparer<uint>.Default.Equals(_internalPageCount, other._internalPageCount);

        /// <summary>
        /// Outputs the counters in constructor order, so positional deconstruction mirrors
        /// construction.
        /// </summary>
        public void Deconstruct(
            out uint FreeCount,
            out uint ActiveCount,
            out uint InactiveCount,
            out uint WireCount,
            out uint PurgeableCount,
            out uint SpeculativeCount,
            out uint CompressorPageCount,
            out uint ExternalPageCount,
            out uint InternalPageCount)
        {
            FreeCount = this.FreeCount;
            ActiveCount = this.ActiveCount;
            InactiveCount = this.InactiveCount;
            WireCount = this.WireCount;
            PurgeableCount = this.PurgeableCount;
            SpeculativeCount = this.SpeculativeCount;
            CompressorPageCount = this.CompressorPageCount;
            ExternalPageCount = this.ExternalPageCount;
            InternalPageCount = this.InternalPageCount;
        }
    }
}
