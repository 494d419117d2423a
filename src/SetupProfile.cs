/*
 * Stores one MIDI input/output pair as a bounded JSON profile and binds it back to the live winmm
 * device lists. Configure checks the setup arguments, matches the chosen ports by id and name,
 * builds a profile, resolves it, runs the probe, resolves again to confirm the ids did not move,
 * and only then saves. Load and Save go through Decode and Encode, and both of those call
 * Validate, so an invalid profile is neither written nor returned. Resolve needs an exact key
 * match, and each saved name must be unique among the listed devices.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Overpass.WorldMidi;

// Explicit, bounded, canonical external-cable configuration. It stores stable names/versions, never an opaque winmm index.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)] public sealed record SetupProfile(
    int SchemaVersion, string Provider, MidiPortKey Input, MidiPortKey Output, DateTimeOffset VerifiedAt, Guid? NativeAssociation = null)
{
    /// <summary>
    /// Decode and Encode share these options, so property names round-trip in camel case; with the
    /// Disallow attribute, any unknown JSON property makes deserialization throw.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    /// <summary>
    /// Resolve compares these keys with record equality, so a changed manufacturer, product or
    /// driver version makes the saved port stop matching.
    /// </summary>
    public static MidiPortKey Key(WinMmInput.Device d) => new(d.Name, d.Manufacturer, d.Product, d.DriverVersion);
    public static MidiPortKey Key(WinMmOutput.Device d) => new(d.Name, d.Manufacturer, d.Product, d.DriverVersion);
    public void Validate()
    {
        // A verification time more than five minutes ahead of the local clock fails, for example
        // one stamped ten minutes in the future; the loopback provider needs a non-empty
        // association, and the external provider must have none.
        if (SchemaVersion != 1 || Provider is not ("external_winmm" or "windows_builtin_loopback") || Input is null || Output is null ||
            (Provider == "windows_builtin_loopback" && (NativeAssociation is null || NativeAssociation == Guid.Empty)) || (Provider == "external_winmm" && NativeAssociation is not null) ||
            !ValidName(Input.Name) || !ValidName(Output.Name) || VerifiedAt == default || VerifiedAt > DateTimeOffset.UtcNow.AddMinutes(5))
            throw new InvalidDataException("Invalid MIDI setup profile; run setup again.");
    }
    /// <summary>
    /// A name of 32 characters, or one that contains a control character such as a tab, is
    /// rejected.
    /// </summary>
    static bool ValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 31 && !name.Any(char.IsControl);
    public Selection Resolve(WinMmInput.Device[] inputs, WinMmOutput.Device[] outputs)
    {
        Validate(); var input = inputs.Where(d => Key(d) == Input).ToArray(); var output = outputs.Where(d => d.Technology == 1 && Key(d) == Output).ToArray();
        // The name on its own must also be unique: two inputs sharing the saved name fail even if
        // only one matches the full key, so no other port is ever substituted.
        if (input.Length != 1 || output.Length != 1 || inputs.Count(d => d.Name == Input.Name) != 1 || outputs.Count(d => d.Name == Output.Name) != 1) throw new IOException("Saved MIDI cable is missing, changed or ambiguous. Open Overpass MIDI Setup; no other port was selected.");
        return new(input[0], output[0]); }
    public static SetupProfile Decode(byte[] bytes)
    {
        // A byte array passed straight to Decode is bounded the same way as a file, and 4097 bytes
        // is rejected.
        if (bytes.Length is < 2 or > 4096) throw new InvalidDataException("MIDI setup profile exceeds its bound.");
        var profile = JsonSerializer.Deserialize<SetupProfile>(bytes, Options) ?? throw new InvalidDataException("Missing MIDI setup profile.");
        profile.Validate(); return profile;
    }
    public byte[] Encode() { Validate(); return JsonSerializer.SerializeToUtf8Bytes(this, Options); }
    public static SetupProfile Load(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Select an absolute MIDI profile path.");
        // The length is checked before the buffer is allocated, so the int cast below cannot
        // overflow.
        using var input = File.OpenRead(path); if (input.Length > 4096) throw new InvalidDataException("MIDI setup profile exceeds its bound.");
        var bytes = new byte[(int)input.Length]; input.ReadExactly(bytes); return Decode(bytes);
    }
    public void Save(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("Select an absolute MIDI profile path.");
        var bytes = Encode();
        var directory = Path.GetDirectoryName(path)!; Directory.CreateDirectory(directory);
        // The temp file sits in the target directory, and the move then replaces the profile in
        // one step; the finally block removes any leftover temp file if the write or the move
        // throws.
        var temp = Path.Combine(directory, ".midi-setup-" + Guid.NewGuid().ToString("N"));
        try { using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes); output.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static async Task<object> Configure(string[] args)
    {
        // setup-save --profile PATH probe ... (the isolated explicit cable probe remains mandatory and bounded).
        if (args.Length != 12 || args[1] != "--profile" || !Path.IsPathFullyQualified(args[2])) throw new ArgumentException("Use setup-save --profile ABSOLUTE_PATH followed by the dedicated probe options.");
        // Twelve arguments minus the first three, plus "probe", gives ten entries, so the flags
        // fall at indexes 1, 3, 5, 7 and 9, with the values between them.
        var probe = new[] { "probe" }.Concat(args.Skip(3)).ToArray();
        if (probe[1] != "--output-id" || !uint.TryParse(probe[2], out var outId) || probe[3] != "--output-name" || probe[5] != "--input-id" || !uint.TryParse(probe[6], out var inId) || probe[7] != "--input-name" || probe[9] != "--confirm-dedicated") throw new ArgumentException("Select and confirm a dedicated MIDI input/output pair.");
        var inputs = WinMmInput.List(); var outputs = WinMmOutput.List();
        // SingleOrDefault throws if more than one device has the same id and name.
        var incoming = inputs.SingleOrDefault(d => d.Id == inId && d.Name == probe[8]); var outgoing = outputs.SingleOrDefault(d => d.Id == outId && d.Name == probe[4] && d.Technology == 1);
        if (incoming is null || outgoing is null) throw new IOException("Selected dedicated MIDI ports are missing.");
        var profile = new SetupProfile(1, "external_winmm", Key(incoming), Key(outgoing), DateTimeOffset.UtcNow);
        // Resolving before the probe stops an ambiguous name before any probe traffic is sent.
        profile.Resolve(inputs, outputs); await MidiSetup.Probe(probe);
        var resolved = profile.Resolve(WinMmInput.List(), WinMmOutput.List());
        // The lists are read again after the probe, so a device reordering or replacement during
        // the probe aborts setup instead of saving.
        if (resolved.Input.Id != inId || resolved.Output.Id != outId) throw new IOException("MIDI devices changed during verification; repeat setup.");
        profile.Save(args[2]); return new { @event = "midi_setup_saved", profile_path = args[2], local_delivery_verified = true, vrchat_delivery_verified = false, provider = "external_winmm", owns_provider = false };
    }
    public sealed record Selection(WinMmInput.Device Input, WinMmOutput.Device Output);
}
