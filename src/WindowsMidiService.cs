/*
 * Drives the operating system's MIDI service through its COM contracts to add or remove a pair of
 * loopback endpoints and to read the service's transport list. The constructor creates the service
 * object, activates a configuration interface from its transport and initializes it for the
 * loopback transport; both stay in fields until Dispose. CreatePayload and RemovePayload build
 * JSON text that Update sends through the configuration interface. Update and Inspect both hand
 * the service's returned string to ReadResponse, which parses it into a detached JsonElement and
 * frees the native memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Runtime.Versioning;

namespace Overpass.WorldMidi;

/// <summary>Manages the OS Windows MIDI Services default-preferred loopback trio.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMidiService : IDisposable
{
    // Activate the OS service contracts directly.
    public static readonly Guid LoopbackId = new("942bf02d-93c0-4ea8-b03e-d51156ca75e1");
    static readonly Guid ServiceId = new("2ba15e4e-5417-4a66-85b8-2b2260efbc84");

    [DllImport("ole32.dll", ExactSpelling = true)]
    static extern int CoCreateInstance(ref Guid clsid, nint outer, uint context, ref Guid iid, out nint instance);
    /// <summary>
    /// Members must stay in this order because COM binds them by position to the native interface's
    /// slots; Shutdown is called only from Dispose.
    /// </summary>
    [ComImport, Guid("f19dd642-1809-4497-9eee-f230b11bd6fb"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IConfig
    {
        [PreserveSig] int Initialize(Guid transportId, nint deviceManager, nint serviceManager);
        [PreserveSig] int UpdateConfiguration([MarshalAs(UnmanagedType.LPWStr)] string configuration, out nint response);
        [PreserveSig] int Shutdown();
    }
    [ComImport, Guid("ea264200-3328-49e5-8815-73649a8748be"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ITransport { [PreserveSig] int Activate(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object instance); }
    [ComImport, Guid("469c7722-f779-40c3-b648-52620f75dcee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IMetadata
    {
        /// <summary>
        /// GetTransformList is declared so the slot order matches the native interface, though only
        /// GetTransportList is called.
        /// </summary>
        [PreserveSig] int GetTransportList(out nint response);
        [PreserveSig] int GetTransformList(out nint response);
    }
    /// <summary>
    /// Both fields hold COM wrappers from construction until Dispose sets them to null; config is
    /// obtained from transport, so Dispose releases it first.
    /// </summary>
    ITransport? transport;
    IConfig? config;

    public WindowsMidiService()
    {
        var service = ServiceId;
        var transportId = typeof(ITransport).GUID;
        // The transport interface is requested directly from the service object; the raw pointer
        // is released after wrapping because the runtime wrapper keeps its own reference.
        Marshal.ThrowExceptionForHR(CoCreateInstance(ref service, 0, 1, ref transportId, out var raw));
        try { transport = (ITransport)Marshal.GetObjectForIUnknown(raw); }
        finally { Marshal.Release(raw); }
        try
        {
            var requestedConfig = typeof(IConfig).GUID;
            // Any failure while activating or initializing the configuration interface disposes
            // what was already acquired before rethrowing, because a constructor that throws
            // leaves no object for the caller to dispose.
            Marshal.ThrowExceptionForHR(transport.Activate(ref requestedConfig, out var activated));
            config = (IConfig)activated;
            Marshal.ThrowExceptionForHR(config.Initialize(LoopbackId, 0, 0));
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Takes ownership of a service-allocated, null-terminated UTF-16 string and frees it on every
    /// path, so callers must not free the pointer after passing it here.
    /// </summary>
    static JsonElement ReadResponse(nint pointer)
    {
        if (pointer == 0) throw new IOException("Windows MIDI service returned no response.");
        try
        {
            int length = 0;
            while (length < 32_768 && Marshal.ReadInt16(pointer, length * 2) != 0) length++;
            if (length == 32_768) throw new IOException("Windows MIDI service response exceeded its bound.");
            using var document = JsonDocument.Parse(Marshal.PtrToStringUni(pointer, length)!);
            // Clone detaches the element from the document, which is disposed on return.
            return document.RootElement.Clone();
        }
        finally { Marshal.FreeCoTaskMem(pointer); }
    }
    /// <summary>
    /// Activates a fresh metadata interface on each call and releases it afterwards, returning the
    /// service's transport list as parsed JSON.
    /// </summary>
    public JsonElement Inspect()
    {
        var requested = typeof(IMetadata).GUID;
        Marshal.ThrowExceptionForHR(transport!.Activate(ref requested, out var instance));
        try
        {
            var result = ((IMetadata)instance).GetTransportList(out var response);
            // On a failing HRESULT ReadResponse is skipped, so any response buffer is freed here
            // before throwing.
            if (result < 0) { if (response != 0) Marshal.FreeCoTaskMem(response); Marshal.ThrowExceptionForHR(result); }
            return ReadResponse(response);
        }
        finally { Marshal.ReleaseComObject(instance); }
    }
    /// <summary>
    /// Rejects an empty association, blank names, names over 25 characters and names with control
    /// characters. The association in braces format keys the create entry, and each endpoint's
    /// unique identifier is the prefix, the 32 hex digits of the association, and then a or b,
    /// which ties the pair to that one association.
    /// </summary>
    public static string CreatePayload(Guid association, string nameA, string nameB)
    {
        if (association == Guid.Empty || string.IsNullOrWhiteSpace(nameA) || string.IsNullOrWhiteSpace(nameB) ||
            nameA.Length > 25 || nameB.Length > 25 || nameA.Any(char.IsControl) || nameB.Any(char.IsControl))
            throw new ArgumentException("Invalid Overpass loopback definition.");
        return Wrap(new { create = new Dictionary<string, object> { [association.ToString("B")] = new
        {
            endpointA = Endpoint(nameA, "a"), endpointB = Endpoint(nameB, "b")
        }}});

        object Endpoint(string name, string suffix) => new
        {
            name, description = "Overpass local VRChat control feedback",
            uniqueIdentifier = "overpass" + association.ToString("N") + suffix, umpOnly = false
        };
    }
    /// <summary>
    /// Removal names only the association in braces format, the same key that CreatePayload used
    /// for the create entry.
    /// </summary>
    public static string RemovePayload(Guid association)
    {
        if (association == Guid.Empty) throw new ArgumentException("Missing owned MIDI association.");
        return Wrap(new { remove = new[] { association.ToString("B") } });
    }
    /// <summary>
    /// Nests the update under the loopback transport's id in braces format; dictionaries carry
    /// these keys because they are not valid property names.
    /// </summary>
    static string Wrap(object update) => JsonSerializer.Serialize(new { endpointTransportPluginSettings = new Dictionary<string, object> { [LoopbackId.ToString("B")] = update } });
    /// <summary>
    /// Success needs a non-negative HRESULT and a response whose success property is JSON true;
    /// otherwise the HRESULT and the whole response go into the exception.
    /// </summary>
    public JsonElement Update(string payload)
    {
        if (payload.Length > 4096) throw new ArgumentException("MIDI configuration exceeds its bound.");
        var result = config!.UpdateConfiguration(payload, out var response);
        // Without a response buffer there is nothing to parse, so a failing HRESULT is thrown as
        // is and a success HRESULT still becomes an error.
        if (response == 0) { Marshal.ThrowExceptionForHR(result); throw new IOException("Missing service configuration response."); }
        var parsed = ReadResponse(response);
        if (result < 0 || !parsed.TryGetProperty("success", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new IOException($"Windows MIDI configuration failed (0x{result:X8}): {parsed}");
        return parsed;
    }
    /// <summary>
    /// Shutdown runs before the configuration wrapper is released, and the null assignments make a
    /// second call do nothing.
    /// </summary>
    public void Dispose()
    {
        if (config != null)
        {
            try { config.Shutdown(); } finally { Marshal.ReleaseComObject(config); config = null; }
        }
        if (transport != null) { Marshal.ReleaseComObject(transport); transport = null; }
    }
}
