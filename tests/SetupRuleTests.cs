/*
 * Tests for setup rules: profile save, load and strict decoding, exact-key device resolution, the
 * restore decision at startup, strict parsing of the cable ownership record, and the JSON payloads
 * sent to the Windows MIDI service. Fixture helpers build fake input and output devices and
 * external or loopback profiles. A single association GUID is shared so that the loopback profile
 * and the ownership record match.
 */
using System.Text;
using Overpass.WorldMidi;
using Xunit;

namespace Overpass.WorldMidi.Tests;

public class SetupRuleTests
{
    /// <summary>
    /// Created once for the class, so Loopback and Owned carry the same association.
    /// </summary>
    static readonly Guid Association = Guid.NewGuid();
    /// <summary>
    /// The version argument lets a test make a device with the same name that does not match the
    /// stored key.
    /// </summary>
    static WinMmInput.Device In(string name, uint version = 1) => new(0, name, 1, 2, version);
    static WinMmOutput.Device Out(string name) => new(0, name, 1, 1, 2, 1);
    static SetupProfile External(string input = "Cable In") => new(1, "external_winmm", SetupProfile.Key(In(input)), SetupProfile.Key(Out("Cable Out")), DateTimeOffset.UtcNow);
    static SetupProfile Loopback() => new(1, "windows_builtin_loopback", SetupProfile.Key(In("Overpass VRChat")), SetupProfile.Key(Out("Overpass TX")), DateTimeOffset.UtcNow, Association);
    static readonly MidiCableOwnership Owned = new(1, Association, "Overpass TX", "Overpass VRChat", "verified");

    [Fact]
    public void ProfileSaveLoadAndDecodeRules() {
        // The GUID-named directory does not exist yet, so the round trip also relies on Save
        // creating it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "p.json");
        var profile = Loopback(); profile.Save(path);
        Assert.Equal(profile, SetupProfile.Load(path));
        var json = Encoding.UTF8.GetString(profile.Encode());
        // An unknown property makes Decode throw JsonException, and a 4097-byte input is rejected
        // with InvalidDataException.
        Assert.Throws<System.Text.Json.JsonException>(() => SetupProfile.Decode(Encoding.UTF8.GetBytes(json.Replace("{", "{\"extra\":1,", StringComparison.Ordinal))));
        Assert.Throws<InvalidDataException>(() => SetupProfile.Decode(new byte[4097]));
        // Each profile is rejected for one reason: a verification time in the future, a loopback
        // without its association, an external profile with one, a 32-character name, or a tab in
        // a name.
        foreach (var bad in new[] { profile with { VerifiedAt = DateTimeOffset.UtcNow.AddMinutes(10) }, profile with { NativeAssociation = null },
            External() with { NativeAssociation = Association }, External(new string('a', 32)), External("Cable\tIn") })
            Assert.Throws<InvalidDataException>(() => SetupProfile.Decode(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(bad, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase }))));
    }

    [Fact]
    public void ResolveNeedsExactUniqueKey() {
        // Resolve skips "Other In" and returns the device whose key matches, Id 1.
        WinMmInput.Device[] inputs = [In("Other In"), In("Cable In") with { Id = 1 }];
        Assert.Equal(1u, External().Resolve(inputs, [Out("Cable Out")]).Input.Id);
        // A name match with another version fails. Having a same-named device of another version
        // next to the exact match also fails.
        Assert.Throws<IOException>(() => External().Resolve([In("Cable In", 2)], [Out("Cable Out")]));
        Assert.Throws<IOException>(() => External().Resolve([In("Cable In"), In("Cable In", 2)], [Out("Cable Out")]));
    }

    [Fact]
    public void NeedsRestoreRules() {
        // An external profile with its devices present, or a loopback with both owned endpoints
        // present, needs no restore.
        Assert.False(MidiStartup.NeedsRestore(External(), null, [In("Cable In")], [Out("Cable Out")]));
        Assert.False(MidiStartup.NeedsRestore(Loopback(), Owned, [In("Overpass VRChat")], [Out("Overpass TX")]));
        // With neither loopback endpoint present, a restore is needed. Having only one endpoint, a
        // record with another association, or missing external devices throws IOException.
        Assert.True(MidiStartup.NeedsRestore(Loopback(), Owned, [In("Cable In")], []));
        Assert.Throws<IOException>(() => MidiStartup.NeedsRestore(Loopback(), Owned, [In("Overpass VRChat")], []));
        Assert.Throws<IOException>(() => MidiStartup.NeedsRestore(Loopback(), Owned with { Association = Guid.NewGuid() }, [], []));
        Assert.Throws<IOException>(() => MidiStartup.NeedsRestore(External(), null, [], []));
    }

    [Fact]
    public void OwnershipRecordRules() {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Write(string text) { var path = Path.Combine(dir, Guid.NewGuid().ToString("N")); File.WriteAllText(path, text); return path; }
        var record = $"{{\"schemaVersion\":1,\"association\":\"{Association}\",\"nameA\":\"Overpass TX\",\"nameB\":\"Overpass VRChat\",\"phase\":\"verified\"}}";
        // A well-formed record reads back equal to Owned. An extra property, a changed endpoint
        // name, an unknown phase or 4096 trailing spaces are each refused.
        Assert.Equal(Owned, OwnedMidiCable.Read(Write(record)));
        Assert.ThrowsAny<Exception>(() => OwnedMidiCable.Read(Write(record.Replace("{", "{\"extra\":1,"))));
        Assert.Throws<IOException>(() => OwnedMidiCable.Read(Write(record.Replace("Overpass TX", "Other TX"))));
        Assert.Throws<IOException>(() => OwnedMidiCable.Read(Write(record.Replace("verified", "done"))));
        Assert.Throws<IOException>(() => OwnedMidiCable.Read(Write(record + new string(' ', 4096))));
    }

    [Fact]
    public void ServicePayloads() {
        var id = Association.ToString("N");
        // The create entry sits under the plugin GUID key and the braced association. Each
        // endpoint's unique identifier is "overpass", the N-format GUID, then "a" or "b".
        var create = System.Text.Json.JsonDocument.Parse(WindowsMidiService.CreatePayload(Association, "Overpass TX", "Overpass VRChat")).RootElement
            .GetProperty("endpointTransportPluginSettings").GetProperty("{942bf02d-93c0-4ea8-b03e-d51156ca75e1}").GetProperty("create").GetProperty(Association.ToString("B"));
        Assert.Equal(("overpass" + id + "a", "Overpass VRChat", "overpass" + id + "b"), (create.GetProperty("endpointA").GetProperty("uniqueIdentifier").GetString(),
            create.GetProperty("endpointB").GetProperty("name").GetString(), create.GetProperty("endpointB").GetProperty("uniqueIdentifier").GetString()));
        // The remove payload is compared as an exact string.
        Assert.Equal($"{{\"endpointTransportPluginSettings\":{{\"{{942bf02d-93c0-4ea8-b03e-d51156ca75e1}}\":{{\"remove\":[\"{Association:B}\"]}}}}}}", WindowsMidiService.RemovePayload(Association));
        // An empty GUID, or a 26-character endpoint name, is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => WindowsMidiService.CreatePayload(Guid.Empty, "A", "B"));
        Assert.Throws<ArgumentException>(() => WindowsMidiService.CreatePayload(Association, new string('a', 26), "B"));
        Assert.Throws<ArgumentException>(() => WindowsMidiService.RemovePayload(Guid.Empty));
    }
}
