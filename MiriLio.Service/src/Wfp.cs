/*
 * Installs and removes a set of Windows Filtering Platform filters under one fixed provider and
 * sublayer, turning WfpFilter plans into native FWPM structures through P/Invoke into
 * fwpuclnt.dll. Apply opens an engine session and finds every filter already in the sublayer.
 * Inside one transaction it deletes them and adds the new plan, so the old and new sets swap in a
 * single commit; an empty plan also removes the sublayer and provider afterwards. AddFilter and
 * Condition marshal each plan entry into buffers owned by a NativeMemory instance, while app-ID
 * blobs come from the API and are freed with FwpmFreeMemory0.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace MiriLio.Service;

/// <summary>
/// Which ALE authorization layer a filter lands in; LayerKey maps each value to its layer GUID and
/// throws for anything else.
/// </summary>
internal enum WfpLayer
{
    ConnectV4,
    AcceptV4,
    ConnectV6,
    AcceptV6
}

/// <summary>
/// Filter verdict; AddFilter turns Permit into the permit action type and every other value into
/// block.
/// </summary>
internal enum WfpAction
{
    Permit,
    Block
}

/// <summary>
/// Thrown by the Check helpers; the message carries the failing call name and the code in decimal
/// and as eight hex digits.
/// </summary>
internal sealed class WfpException(string call, uint code)
    : Exception($"{call} failed: error {code} (0x{code:X8})")
{
    /// <summary>
    /// Raw return code of the failed call, so callers can compare it against specific error values.
    /// </summary>
    public uint Code { get; } = code;
}

internal static class Wfp
{
    /// <summary>
    /// Fixed keys that mark every object this class owns; FindOurFilters recognises filters only by
    /// SubLayerKey, so changing it would orphan filters installed earlier.
    /// </summary>
    public static readonly Guid ProviderKey = new("77869903-a76f-4214-ba35-b7f7b688aada");
    public static readonly Guid SubLayerKey = new("147b0172-4411-48c3-aee2-9810e27e3cc6");

    /// <summary>
    /// Layer keys handed to FwpmFilterAdd0 through LayerKey.
    /// </summary>
    private static readonly Guid LayerAleAuthConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid LayerAleAuthConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    private static readonly Guid LayerAleAuthRecvAcceptV4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    private static readonly Guid LayerAleAuthRecvAcceptV6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");

    /// <summary>
    /// Condition field keys; Condition pairs each supported WfpCondition type with one of these.
    /// </summary>
    private static readonly Guid ConditionAleAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    private static readonly Guid ConditionIpLocalInterface = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    private static readonly Guid ConditionIpRemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    private static readonly Guid ConditionIpRemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    private static readonly Guid ConditionIpLocalPort = new("0c1ba1af-5765-453f-af22-a8f791ac775b");
    private static readonly Guid ConditionIpProtocol = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    private static readonly Guid ConditionFlags = new("632ce23b-5167-435c-86d7-e903684aa80c");

    /// <summary>
    /// Highest value a ushort can hold, the largest weight the sublayer can be given.
    /// </summary>
    private const ushort SubLayerWeight = 0xFFFF;
    /// <summary>
    /// The two codes that the CheckUnlessMissing and CheckUnlessExists helpers accept as success.
    /// </summary>
    private const uint FwpErrorFilterNotFound = 0x80320003;
    private const uint FwpErrorAlreadyExists = 0x80320009;
    /// <summary>
    /// Authentication service passed to FwpmEngineOpen0.
    /// </summary>
    private const uint RpcCAuthnWinNt = 10;
    /// <summary>
    /// Type tags written into the Type field of FwpValue0 and FwpConditionValue0 so the API knows
    /// how to read the paired Value.
    /// </summary>
    private const uint FwpUint8 = 1;
    private const uint FwpUint16 = 2;
    private const uint FwpUint32 = 3;
    private const uint FwpUint64 = 4;
    private const uint FwpByteBlobType = 12;
    private const uint FwpV4AddrMask = 256;
    private const uint FwpV6AddrMask = 257;
    private const uint FwpMatchEqual = 0;
    private const uint FwpMatchFlagsAllSet = 6;
    private const uint FwpActionBlock = 0x00001001;
    private const uint FwpActionPermit = 0x00001002;
    private const uint FwpConditionFlagIsLoopback = 0x00000001;
    private const string Fwpuclnt = "fwpuclnt.dll";

    // --- Public interface ---

    public static void Apply(IReadOnlyList<WfpFilter> plan)
    {
        // One engine session per call; the using closes it only after the post-commit cleanup
        // below has run.
        using var engine = Engine.Open();
        // Gathered before the transaction begins, so the list reflects what a previous session
        // left installed.
        var ours = FindOurFilters(engine.Handle);

        // Replace everything atomically: a deny-all left over from a crashed
        // session disappearing while the tunnel is being rebuilt is exactly
        // the window the kill switch is supposed to have no gaps in.
        Check(FwpmTransactionBegin0(engine.Handle, 0), nameof(FwpmTransactionBegin0));
        // Stays false on any exception, which makes the finally block abort instead of leaving the
        // transaction open.
        var committed = false;
        // Every buffer allocated here must stay valid until the FwpmFilterAdd0 calls have
        // returned, so it is freed only in the finally block.
        var memory = new NativeMemory();
        // Caches app-ID blobs per path, ignoring case, so a program referenced by several filters
        // is resolved once; the blobs come from the API and are freed separately from memory.
        var appIds = new Dictionary<string, nint>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var key in ours)
            {
                // A foreach iteration variable cannot be passed by ref, so the key is copied
                // first.
                var k = key;
                CheckUnlessMissing(FwpmFilterDeleteByKey0(engine.Handle, ref k), nameof(FwpmFilterDeleteByKey0));
            }
            // With an empty plan nothing is added, so the commit leaves the sublayer holding no
            // filters.
            if (plan.Count > 0)
            {
                // Provider and sublayer go in before the filters because each filter refers to
                // both keys; both calls tolerate the objects already existing.
                AddProvider(engine.Handle, memory);
                AddSubLayer(engine.Handle, memory);
                foreach (var filter in plan)
                {
                    AddFilter(engine.Handle, filter, memory, appIds);
                }
            }
            // Only a zero return sets committed; a failing commit still reaches the abort.
            Check(FwpmTransactionCommit0(engine.Handle), nameof(FwpmTransactionCommit0));
            committed = true;
        }
        finally
        {
            if (!committed)
            {
                // Its return code is ignored so that the exception that got here keeps
                // propagating.
                FwpmTransactionAbort0(engine.Handle);
            }
            // Zero entries are skipped; a blob lands in the dictionary only after a successful
            // lookup.
            foreach (var appId in appIds.Values)
            {
                var p = appId;
                if (p != 0)
                {
                    FwpmFreeMemory0(ref p);
                }
            }
            memory.Dispose();
        }

        // Runs outside the transaction and after the commit, and both return codes are ignored, so
        // a failure here leaves the empty sublayer and provider in place without an error.
        if (plan.Count == 0)
        {
            var subLayer = SubLayerKey;
            FwpmSubLayerDeleteByKey0(engine.Handle, ref subLayer);
            var provider = ProviderKey;
            FwpmProviderDeleteByKey0(engine.Handle, ref provider);
        }
    }

    /// <summary>
    /// Probes whether the API can turn a path into an app-ID blob, freeing the blob at once; a
    /// missing DLL or entry point counts as false, and other exceptions propagate.
    /// </summary>
    public static bool CanResolveAppId(string path)
    {
        try
        {
            var code = FwpmGetAppIdFromFileName0(path, out var appId);
            // Any non-zero code, such as a path the API cannot resolve, is reported as false
            // rather than thrown.
            if (code != 0)
            {
                return false;
            }
            if (appId != 0)
            {
                FwpmFreeMemory0(ref appId);
            }
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens its own session and counts filters in this class's sublayer, whatever their layer or
    /// action.
    /// </summary>
    public static int CountOurFilters()
    {
        using var engine = Engine.Open();
        return FindOurFilters(engine.Handle).Count;
    }

    // --- Application-facing marshalling ---

    private static void AddProvider(nint engine, NativeMemory memory)
    {
        // Provider carrying only a key and display text; the display strings live in the caller's
        // memory until Apply disposes it.
        var provider = new FwpmProvider0
        {
            ProviderKey = ProviderKey,
            DisplayData = Display(memory, "MiriLio", "MiriLio kill switch")
        };
        // An existing provider from an earlier session is accepted, so repeated Apply calls do not
        // fail here.
        CheckUnlessExists(FwpmProviderAdd0(engine, ref provider, 0), nameof(FwpmProviderAdd0));
    }

    private static void AddSubLayer(nint engine, NativeMemory memory)
    {
        // The sublayer holds the provider key by pointer, hence the copy into unmanaged memory
        // through GuidValue.
        var subLayer = new FwpmSublayer0
        {
            SubLayerKey = SubLayerKey,
            DisplayData = Display(memory, "MiriLio kill switch",
                "Blocks traffic outside the MiriLio tunnel while the VPN is reconnecting"),
            ProviderKey = memory.GuidValue(ProviderKey),
            Weight = SubLayerWeight
        };
        // As with the provider, an existing sublayer is reused rather than treated as an error.
        CheckUnlessExists(FwpmSubLayerAdd0(engine, ref subLayer, 0), nameof(FwpmSubLayerAdd0));
    }

    private static void AddFilter(nint engine, WfpFilter filter, NativeMemory memory, Dictionary<string, nint> appIds)
    {
        // With no conditions the pointer stays zero and NumFilterConditions is zero.
        nint conditions = 0;
        if (filter.Conditions.Count > 0)
        {
            var size = Marshal.SizeOf<FwpmFilterCondition0>();
            // One contiguous array of condition structs; for example three conditions need three
            // times the struct size, and condition i is written at offset i times size.
            conditions = memory.Alloc(size * filter.Conditions.Count);
            for (var i = 0; i < filter.Conditions.Count; i++)
            {
                var native = Condition(filter.Conditions[i], memory, appIds);
                Marshal.StructureToPtr(native, conditions + (i * size), false);
            }
        }

        // FilterKey is left as an empty GUID; the returned filter id is discarded, since later
        // sessions find these filters through the sublayer key instead.
        var add = new FwpmFilter0
        {
            DisplayData = Display(memory, $"MiriLio kill switch: {filter.Name}",
                KillSwitchPlanner.Describe(filter)),
            ProviderKey = memory.GuidValue(ProviderKey),
            LayerKey = LayerKey(filter.Layer),
            SubLayerKey = SubLayerKey,
            Weight = new FwpValue0 { Type = FwpUint8, Value = filter.Weight },
            NumFilterConditions = (uint)filter.Conditions.Count,
            FilterCondition = conditions,
            Action = new FwpmAction0 { Type = filter.Action == WfpAction.Permit ? FwpActionPermit : FwpActionBlock }
        };
        // The filter name is appended to the call name so an exception points to the plan entry
        // that failed.
        Check(FwpmFilterAdd0(engine, ref add, 0, out _), $"{nameof(FwpmFilterAdd0)} ({filter.Name})");
    }

    private static FwpmFilterCondition0 Condition(WfpCondition condition, NativeMemory memory, Dictionary<string, nint> appIds)
    {
        // Builds one native condition; Value holds either the value itself or a pointer, depending
        // on type.
        FwpmFilterCondition0 Make(Guid field, uint match, uint type, nint value) => new()
        {
            FieldKey = field,
            MatchType = match,
            ConditionValue = new FwpConditionValue0 { Type = type, Value = value }
        };
        switch (condition)
        {
            case AppIdIs appId:
                // Looks up the cache first; a failed lookup throws, which aborts the transaction
                // in Apply.
                if (!appIds.TryGetValue(appId.Path, out var blob))
                {
                    Check(FwpmGetAppIdFromFileName0(appId.Path, out blob),
                        $"{nameof(FwpmGetAppIdFromFileName0)} ({Path.GetFileName(appId.Path)})");
                    appIds[appId.Path] = blob;
                }
                return Make(ConditionAleAppId, FwpMatchEqual, FwpByteBlobType, blob);
            case LocalInterfaceIs localInterface:
                // A 64-bit value does not fit inline in Value, so it is written to its own 8-byte
                // buffer and passed by pointer.
                return Make(ConditionIpLocalInterface, FwpMatchEqual, FwpUint64, memory.UInt64Value(localInterface.Luid));
            case IsLoopback:
                // Flags match requires every listed bit to be set, here only the loopback flag.
                return Make(ConditionFlags, FwpMatchFlagsAllSet, FwpUint32, (nint)FwpConditionFlagIsLoopback);
            // IPv4 address and mask are packed into an FwpV4AddrAndMask struct copied into
            // unmanaged memory.
            case RemoteAddressIn { IsV6: false } remote:
                return Make(ConditionIpRemoteAddress, FwpMatchEqual, FwpV4AddrMask,
                    memory.Struct(V4Mask(remote.Network, remote.PrefixLength)));
            case RemoteAddressIn { IsV6: true } remote:
                var bytes = remote.Network.GetAddressBytes();
                // 17 bytes: the 16-byte address followed by one prefix-length byte, written into a
                // zeroed block.
                var v6 = memory.Alloc(17);
                Marshal.Copy(bytes, 0, v6, 16);
                Marshal.WriteByte(v6, 16, (byte)remote.PrefixLength);
                return Make(ConditionIpRemoteAddress, FwpMatchEqual, FwpV6AddrMask, v6);
            case RemotePortIs remotePort:
                // Ports and protocol are small integers carried directly in Value, with no buffer.
                return Make(ConditionIpRemotePort, FwpMatchEqual, FwpUint16, remotePort.Port);
            case LocalPortIs localPort:
                return Make(ConditionIpLocalPort, FwpMatchEqual, FwpUint16, localPort.Port);
            case ProtocolIs protocol:
                return Make(ConditionIpProtocol, FwpMatchEqual, FwpUint8, protocol.Protocol);
            default:
                // Thrown from inside Apply's try block, so an unknown condition type rolls back
                // the whole plan.
                throw new ArgumentException("unsupported condition " + condition.GetType().Name);
        }
    }

    internal static FwpV4AddrAndMask V4Mask(IPAddress network, int prefix)
    {
        var bytes = network.GetAddressBytes();
        // Requires a four-byte IPv4 address; the first byte becomes the most significant.
        uint value = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        // Prefix 0 needs its own case because C# masks a uint shift count to five bits, so
        // shifting by 32 would shift by 0 and yield an all-ones mask; prefix 32 shifts by 0 and
        // yields 0xFFFFFFFF.
        uint mask = prefix == 0 ? 0 : (0xFFFFFFFFu << (32 - prefix));
        return new FwpV4AddrAndMask { Addr = value & mask, Mask = mask };
    }

    private static Guid LayerKey(WfpLayer layer) => layer switch
    {
        WfpLayer.ConnectV4 => LayerAleAuthConnectV4,
        WfpLayer.ConnectV6 => LayerAleAuthConnectV6,
        WfpLayer.AcceptV4 => LayerAleAuthRecvAcceptV4,
        WfpLayer.AcceptV6 => LayerAleAuthRecvAcceptV6,
        _ => throw new ArgumentOutOfRangeException(nameof(layer))
    };

    /// <summary>
    /// Both strings are UTF-16 copies owned by memory, valid until it is disposed.
    /// </summary>
    private static FwpmDisplayData0 Display(NativeMemory memory, string name, string description) =>
        new() { Name = memory.String(name), Description = memory.String(description) };

    /// <summary>
    /// Walks every filter in the engine and returns the keys of those whose sublayer key equals
    /// SubLayerKey.
    /// </summary>
    private static List<Guid> FindOurFilters(nint engine)
    {
        var found = new List<Guid>();
        // Fields are read at offsets taken from the managed FwpmFilter0 layout, which must match
        // the native structure for these reads to be correct.
        var subLayerOffset = (int)Marshal.OffsetOf<FwpmFilter0>(nameof(FwpmFilter0.SubLayerKey));
        var keyOffset = (int)Marshal.OffsetOf<FwpmFilter0>(nameof(FwpmFilter0.FilterKey));
        // A zero template enumerates all filters rather than a filtered subset.
        Check(FwpmFilterCreateEnumHandle0(engine, 0, out var enumHandle), nameof(FwpmFilterCreateEnumHandle0));
        try
        {
            while (true)
            {
                // Pages of at most 512 entries; entries points to an array of pointers, one per
                // filter.
                Check(FwpmFilterEnum0(engine, enumHandle, 512, out var entries, out var returned), nameof(FwpmFilterEnum0));
                try
                {
                    for (uint i = 0; i < returned; i++)
                    {
                        // Each element is a pointer to one filter structure, so the stride is the
                        // pointer size.
                        var entry = Marshal.ReadIntPtr(entries, (int)i * nint.Size);
                        if (Marshal.PtrToStructure<Guid>(entry + subLayerOffset) == SubLayerKey)
                        {
                            found.Add(Marshal.PtrToStructure<Guid>(entry + keyOffset));
                        }
                    }
                }
                finally
                {
                    // Each page is freed even if reading it throws.
                    if (entries != 0)
                    {
                        FwpmFreeMemory0(ref entries);
                    }
                }
                // A short page means the enumeration is exhausted; a full page triggers another
                // request, which may return zero entries.
                if (returned < 512)
                {
                    break;
                }
            }
        }
        finally
        {
            // The enum handle is destroyed even when enumeration throws.
            FwpmFilterDestroyEnumHandle0(engine, enumHandle);
        }
        return found;
    }

    /// <summary>
    /// Zero is success; any other code becomes a WfpException naming the call.
    /// </summary>
    private static void Check(uint code, string call)
    {
        if (code != 0)
        {
            throw new WfpException(call, code);
        }
    }

    /// <summary>
    /// Also accepts the filter-not-found code, so a filter already gone by deletion time does not
    /// fail Apply.
    /// </summary>
    private static void CheckUnlessMissing(uint code, string call)
    {
        if (code != 0 && code != FwpErrorFilterNotFound)
        {
            throw new WfpException(call, code);
        }
    }

    /// <summary>
    /// Also accepts the already-exists code, for objects left from a previous session.
    /// </summary>
    private static void CheckUnlessExists(uint code, string call)
    {
        if (code != 0 && code != FwpErrorAlreadyExists)
        {
            throw new WfpException(call, code);
        }
    }

    // --- Engine handling ---

    private sealed class Engine : IDisposable
    {
        /// <summary>
        /// Zero marks a closed session; Dispose sets it.
        /// </summary>
        public nint Handle { get; private set; }

        private Engine(nint handle) => Handle = handle;

        public static Engine Open()
        {
            // The display buffers are freed when Open returns, so they live only for the
            // FwpmEngineOpen0 call.
            using var memory = new NativeMemory();
            var session = new FwpmSession0
            {
                DisplayData = Display(memory, "MiriLio kill switch", "MiriLio tunnel service"),
                Flags = 0,
                TxnWaitTimeoutInMSec = 5000
            };
            // A null server name opens the local engine. Flags 0 leaves out the dynamic-session
            // flag, so added objects outlive the session, which is why Apply deletes earlier
            // filters itself; transactions wait up to 5000 ms for the engine lock.
            Check(FwpmEngineOpen0(null, RpcCAuthnWinNt, 0, ref session, out var handle), nameof(FwpmEngineOpen0));
            return new Engine(handle);
        }

        public void Dispose()
        {
            // Makes repeated Dispose calls a no-op.
            if (Handle == 0)
            {
                return;
            }
            FwpmEngineClose0(Handle);
            Handle = 0;
        }
    }

    // Owns unmanaged buffers for the duration of one batch of API calls.
    private sealed class NativeMemory : IDisposable
    {
        /// <summary>
        /// Every block handed out, freed together by Dispose.
        /// </summary>
        private readonly List<nint> _blocks = [];

        public nint Alloc(int bytes)
        {
            var block = Marshal.AllocHGlobal(bytes);
            _blocks.Add(block);
            // Zero-fills the block byte by byte so struct fields and padding that are never set
            // read as zero.
            for (var i = 0; i < bytes; i++)
            {
                Marshal.WriteByte(block, i, 0);
            }
            return block;
        }

        public nint String(string s)
        {
            // Null-terminated UTF-16 copy, tracked like other blocks.
            var block = Marshal.StringToHGlobalUni(s);
            _blocks.Add(block);
            return block;
        }

        /// <summary>
        /// Copies a blittable struct into a zeroed block of exactly its marshalled size.
        /// </summary>
        public nint Struct<T>(T value) where T : struct
        {
            var block = Alloc(Marshal.SizeOf<T>());
            Marshal.StructureToPtr(value, block, false);
            return block;
        }

        public nint GuidValue(Guid value)
        {
            // ToByteArray yields the in-memory GUID layout, which is what the native side expects
            // behind a GUID pointer.
            var bytes = value.ToByteArray();
            var block = Alloc(bytes.Length);
            Marshal.Copy(bytes, 0, block, bytes.Length);
            return block;
        }

        public nint UInt64Value(ulong value)
        {
            var block = Alloc(8);
            // The cast keeps all 64 bits; values above long.MaxValue are written with the same bit
            // pattern.
            Marshal.WriteInt64(block, (long)value);
            return block;
        }

        public void Dispose()
        {
            foreach (var block in _blocks)
            {
                Marshal.FreeHGlobal(block);
            }
            // Clearing the list keeps a second Dispose from freeing the same blocks twice.
            _blocks.Clear();
        }
    }

    // --- P/Invoke (interop error code is the return value; never read GetLastError) ---

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmEngineOpen0", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint FwpmEngineOpen0(string? serverName, uint authnService, nint authIdentity,
        ref FwpmSession0 session, out nint engineHandle);

    /// <summary>
    /// Each import is resolved only from the System32 directory.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmEngineClose0", ExactSpelling = true)]
    private static extern uint FwpmEngineClose0(nint engineHandle);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmTransactionBegin0", ExactSpelling = true)]
    private static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmTransactionCommit0", ExactSpelling = true)]
    private static extern uint FwpmTransactionCommit0(nint engineHandle);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmTransactionAbort0", ExactSpelling = true)]
    private static extern uint FwpmTransactionAbort0(nint engineHandle);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmProviderAdd0", ExactSpelling = true)]
    private static extern uint FwpmProviderAdd0(nint engineHandle, ref FwpmProvider0 provider, nint sd);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmProviderDeleteByKey0", ExactSpelling = true)]
    private static extern uint FwpmProviderDeleteByKey0(nint engineHandle, ref Guid key);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmSubLayerAdd0", ExactSpelling = true)]
    private static extern uint FwpmSubLayerAdd0(nint engineHandle, ref FwpmSublayer0 subLayer, nint sd);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmSubLayerDeleteByKey0", ExactSpelling = true)]
    private static extern uint FwpmSubLayerDeleteByKey0(nint engineHandle, ref Guid key);

    /// <summary>
    /// The out id is the engine-assigned filter id.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmFilterAdd0", ExactSpelling = true)]
    private static extern uint FwpmFilterAdd0(nint engineHandle, ref FwpmFilter0 filter, nint sd, out ulong id);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmFilterDeleteByKey0", ExactSpelling = true)]
    private static extern uint FwpmFilterDeleteByKey0(nint engineHandle, ref Guid key);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmFilterCreateEnumHandle0", ExactSpelling = true)]
    private static extern uint FwpmFilterCreateEnumHandle0(nint engineHandle, nint enumTemplate, out nint enumHandle);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmFilterEnum0", ExactSpelling = true)]
    private static extern uint FwpmFilterEnum0(nint engineHandle, nint enumHandle, uint numEntriesRequested,
        out nint entries, out uint numEntriesReturned);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmFilterDestroyEnumHandle0", ExactSpelling = true)]
    private static extern uint FwpmFilterDestroyEnumHandle0(nint engineHandle, nint enumHandle);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmGetAppIdFromFileName0", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);

    /// <summary>
    /// Releases memory the API allocated, such as enumeration pages and app-ID blobs; passing by
    /// ref lets the API update the caller's pointer.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport(Fwpuclnt, EntryPoint = "FwpmFreeMemory0", ExactSpelling = true)]
    private static extern void FwpmFreeMemory0(ref nint p);

    // --- Structures (x64 natural alignment) ---

    internal struct FwpV4AddrAndMask { public uint Addr; public uint Mask; }

    /// <summary>
    /// Size and pointer pair for provider data; left zeroed on every object added here.
    /// </summary>
    internal struct FwpByteBlob { public uint Size; public nint Data; }

    /// <summary>
    /// Type tag plus a pointer-sized slot holding either a small value inline or a pointer to a
    /// larger one.
    /// </summary>
    internal struct FwpValue0 { public uint Type; public nint Value; }

    internal struct FwpConditionValue0 { public uint Type; public nint Value; }

    /// <summary>
    /// Pair of pointers to UTF-16 strings, filled by Display.
    /// </summary>
    internal struct FwpmDisplayData0 { public nint Name; public nint Description; }

    /// <summary>
    /// Unset fields stay zero-initialized by the struct default.
    /// </summary>
    internal struct FwpmSession0
    {
        public Guid SessionKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public uint TxnWaitTimeoutInMSec;
        public uint ProcessId;
        public nint Sid;
        public nint Username;
        /// <summary>
        /// An int standing in for a native four-byte boolean.
        /// </summary>
        public int KernelMode;
    }

    internal struct FwpmProvider0
    {
        public Guid ProviderKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public FwpByteBlob ProviderData;
        public nint ServiceName;
    }

    internal struct FwpmSublayer0
    {
        public Guid SubLayerKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public nint ProviderKey;
        public FwpByteBlob ProviderData;
        public ushort Weight;
    }

    internal struct FwpmFilterCondition0
    {
        public Guid FieldKey;
        public uint MatchType;
        public FwpConditionValue0 ConditionValue;
    }

    /// <summary>
    /// Both fields start at offset 0, overlapping like a native union; the struct takes the size of
    /// its larger member, the GUID.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FwpmFilterContext
    {
        [FieldOffset(0)] public ulong RawContext;
        [FieldOffset(0)] public Guid ProviderContextKey;
    }

    /// <summary>
    /// Type selects permit or block; FilterType stays an empty GUID here.
    /// </summary>
    internal struct FwpmAction0
    {
        public uint Type;
        public Guid FilterType;
    }

    /// <summary>
    /// Field order and types mirror the native filter structure, since FindOurFilters reads
    /// SubLayerKey and FilterKey through offsets from this declaration.
    /// </summary>
    internal struct FwpmFilter0
    {
        public Guid FilterKey;
        public FwpmDisplayData0 DisplayData;
        public uint Flags;
        public nint ProviderKey;
        public FwpByteBlob ProviderData;
        public Guid LayerKey;
        public Guid SubLayerKey;
        public FwpValue0 Weight;
        public uint NumFilterConditions;
        public nint FilterCondition;
        public FwpmAction0 Action;
        public FwpmFilterContext Context;
        /// <summary>
        /// Trailing fields are not set when adding and are not read back.
        /// </summary>
        public nint Reserved;
        public ulong FilterId;
        public FwpValue0 EffectiveWeight;
    }
}
