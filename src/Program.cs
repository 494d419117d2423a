/*
 * Dispatches command-line verbs to MIDI setup, inspection, probe and cable-ownership helpers; with
 * no such verb it runs a loop that reads packets from standard input, validates them and writes
 * them to one explicitly named WinMM output. Each result is one flushed JSON line on standard
 * output, and any exception prints its message to standard error. In the loop, the first 3-byte
 * message picks a packet's kind and length. The matching validator then enforces framing and one
 * sequence shared by all kinds. Optional receiver credits pause delivery every 96 messages until a
 * 12-byte receipt arrives on the same input.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using Overpass.WorldMidi;

static class Program
{
    static void Emit(object value) {
        Console.WriteLine(JsonSerializer.Serialize(value));
        Console.Out.Flush();
    }
    /// <summary>
    /// Returns 0 when a command finishes or input ends between packets, and 2 on any exception.
    /// Verbs match on exact argument count and slot, so extra or reordered arguments end in the
    /// transport usage error.
    /// </summary>
    static async Task<int> Main(string[] args) {
        WinMmOutput? output = null;
        byte[]? last = null;
        var parameters = false;
        var receiverCredits = false;
        try {
            if (args.SequenceEqual(["voice-inspect"]) && OperatingSystem.IsWindows()) { Emit(VoiceCapture.Inspect()); return 0; }
            if (args.SequenceEqual(["voice-self-check"]) && OperatingSystem.IsWindows()) { Emit(VoiceCapture.SelfCheck()); return 0; }
            if (args.Length != 0 && args[0] == "capture-vrchat" && OperatingSystem.IsWindows()) return await VoiceCapture.Run(args);
            if (args.SequenceEqual(["list"])) { Emit(WinMmOutput.List()); return 0; }
            if (args.SequenceEqual(["inspect"])) { Emit(MidiSetup.Inspect()); return 0; }
            if (args.SequenceEqual(["service-inspect"]) && OperatingSystem.IsWindows()) {
                using var api = new WindowsMidiService();
                Emit(new { @event = "windows_midi_service_inspected", transports = api.Inspect() });
                return 0;
            }
            if (args.Length == 6 && args[0] is "create-owned" or "restore-owned" or "ensure-owned" && args[1] == "--ownership" && args[3] == "--profile" && args[5] == "--confirm-dedicated" && OperatingSystem.IsWindows()) {
                if (!Path.IsPathFullyQualified(args[4])) throw new ArgumentException("Select an absolute profile path.");
                object result = args[0] == "ensure-owned"
                    ? await OwnedMidiCable.Ensure(args[2], args[4])
                    : await OwnedMidiCable.CreateAndTest(args[2], args[4], args[0] == "restore-owned");
                Emit(result);
                return 0;
            }
            if (args.Length == 4 && args[1] == "--ownership" && args[3] == "--confirm-dedicated" && OperatingSystem.IsWindows()) {
                if (args[0] == "create-owned") { Emit(await OwnedMidiCable.CreateAndTest(args[2], null, false)); return 0; }
                if (args[0] == "remove-owned") { Emit(OwnedMidiCable.Remove(args[2])); return 0; }
            }
            if (args.Length != 0 && args[0] == "probe") { Emit(await MidiSetup.Probe(args)); return 0; }
            if (args.Length == 3 && args[0] is "resolve" && args[1] == "--profile") {
                var profile = SetupProfile.Load(args[2]);
                var selected = profile.Resolve(WinMmInput.List(), WinMmOutput.List());
                Emit(new { @event="midi_selection_resolved", input=selected.Input, output=selected.Output, local_delivery_verified=false, vrchat_delivery_verified=false });
                return 0;
            }
            if (args.Length != 0 && args[0] == "setup-save") { Emit(await SetupProfile.Configure(args)); return 0; }
            // Flags are stripped from the end in this order, so --until-stopped must be last and
            // --receiver-credits must sit just before it or be last. Anywhere else the flag stays
            // in args and fails the exact-length checks below.
            var untilStopped = args.LastOrDefault() == "--until-stopped";
            if (untilStopped) args = args[..^1];
            receiverCredits = args.LastOrDefault() == "--receiver-credits";
            if (receiverCredits) args = args[..^1];
            parameters = args.Length > 0 && args[0] is "send-parameters" or "validate-parameters";
            if (receiverCredits && !parameters) throw new ArgumentException("Receiver credits require parameter transport.");
            if (parameters) args[0] = args[0] == "send-parameters" ? "send" : "validate";
            var validateOnly = args.Length == 3 && args[0] == "validate" && args[1] == "--pair";
            var send = args.Length == 8 && args[0] == "send" && args[1] == "--pair" && args[3] == "--device-id" && args[5] == "--device-name" && args[7] == "--confirm-dedicated";
            // The pair must fit four 7-bit groups, so 268435455 passes and 268435456 is rejected.
            if (!((validateOnly || send) && int.TryParse(args[2], out var pair) && pair is >= 1 and <= 268435455))
                throw new ArgumentException("Use list, validate --pair N, or send --pair N --device-id N --device-name EXACT --confirm-dedicated.");
            if (send) {
                if (!uint.TryParse(args[4], out var id) || args[6].Length is < 1 or > 31) throw new ArgumentException("Invalid explicit device selection.");
                output = new WinMmOutput(id, args[6]);
            }
            if (parameters) Emit(new { @event="feedback_sink_ready", mode=validateOnly?"validation_only_no_device":"dedicated_midi", control_bank=true, control_bank_metadata=true, control_bank_batch=true, control_bank_filter_cache=true, control_bank_preset_status=true, control_value_details_v1=true, receiver_credits=true, runtime_setup_v2=true, template_v1=true, bank_lanes=true, voice_v1=true, notes_v1=true, midi_station_v1=true, midi_bank_browser_v1=true });
            else Emit(new { @event = "feedback_sink_ready", mode = validateOnly ? "validation_only_no_device" : "dedicated_midi" });
            using var session = new CancellationTokenSource();
            if (!untilStopped) session.CancelAfter(TimeSpan.FromMinutes(10));
            using var input = Console.OpenStandardInput();
            // sequence starts at 0, so the first packet needs sequence 1 or more. credit starts at
            // a random value below 2^27 and only rises toward the exhaustion cap. uncredited
            // counts messages sent since the last receipt.
            int sequence = 0, credit = RandomNumberGenerator.GetInt32(1, 134217728), uncredited = 0;
            while (!session.IsCancellationRequested) {
                var packet = new byte[624];
                var count = 0;
                var target = 3;
                var bank = false;
                // The per-packet deadline is linked to the session, so a 750 ms stall or the
                // session limit cancels a pending read. The cancellation surfaces as an exception
                // and exit code 2.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                if (!untilStopped) deadline.CancelAfter(750);
                while (count < target) {
                    // WaitAsync ends the await at the deadline even if the read ignores the token,
                    // and the slice length keeps count from passing 3 or the current target.
                    var read = await input.ReadAsync(packet.AsMemory(count, target - count), deadline.Token).AsTask().WaitAsync(deadline.Token);
                    // End of input inside a packet is an error; between packets it ends the run.
                    if (read == 0) {
                        if (count != 0) throw new InvalidDataException("Truncated MIDI feedback packet.");
                        return 0;
                    }
                    // With --until-stopped the wait for a packet's first bytes is unbounded, but
                    // the rest of that packet must follow within 750 ms.
                    if (count == 0 && untilStopped) deadline.CancelAfter(750);
                    count += read;
                    if (count == 3) {
                        // Banks are recognised only in parameter mode and start with status 0xBF,
                        // CC 58 and marker 0x55, 0x56 or 0x57. Other packets have fixed sizes: 54
                        // bytes for parameters or 48 for plain feedback.
                        bank = parameters && packet[0] == 0xBF && packet[1] == 58 &&
                            packet[2] is 0x55 or 0x56 or 0x57;
                        target = bank ? 6 : parameters ? 54 : 48;
                    }
                    else if (bank && count == target && (packet[count - 3] != 0xBF || packet[count - 2] != 74)) {
                        // A bank grows one message at a time until the last message read is CC 74
                        // on status 0xBF; for example, a 57-byte bank stops after its nineteenth
                        // message. Reaching 624 bytes without that commit is rejected.
                        if (target >= packet.Length) throw new InvalidDataException("Bank packet exceeds bound.");
                        target += 3;
                    }
                }
                packet = packet[..count];
                // Each validator returns the packet's sequence, which must exceed the previous
                // one, and the counter is shared across all four packet kinds.
                sequence = bank ? packet[2] == 0x57 ? MidiBankPacket.Validate(packet, pair, sequence) : ControlBankPacket.Validate(packet, pair, sequence) : parameters ? ParameterPacket.Validate(packet, pair, sequence) : FeedbackPacket.Validate(packet, pair, sequence);
                if (receiverCredits) {
                    var offset = 0;
                    while (offset < packet.Length) {
                        // Windows hold 96 messages (288 bytes), and a chunk fills the rest of the
                        // window or ends the packet. For example, after five 54-byte parameter
                        // packets 90 messages are uncredited, so the sixth sends 18 bytes, closes
                        // the window and waits for a receipt, then sends its last 36 bytes as 12
                        // messages of the next window.
                        var length = Math.Min((96 - uncredited) * 3, packet.Length - offset);
                        uncredited += length / 3;
                        // Every bank ends on a boundary and so waits for a receipt; other packets
                        // are credited only when a window fills.
                        var boundary = uncredited == 96 || bank && offset + length == packet.Length;
                        if (boundary && ++credit >= 268435455) throw new InvalidDataException("MIDI credit sequence exhausted.");
                        if (boundary) Emit(new { @event="feedback_chunk", sequence, credit, events=uncredited+10 });
                        // With no output in validation mode nothing is sent, yet receipts are
                        // still required.
                        output?.SendChunk(packet, offset, length, pair, credit, boundary);
                        offset += length;
                        if (!boundary) continue;
                        // Receipts share standard input with packets and have no per-packet
                        // deadline. The next 12 bytes after each boundary must be ASCII SBMC, then
                        // the pair and the current credit as little-endian 32-bit integers; end of
                        // input here exits with 0.
                        byte[] receipt = new byte[12]; var received = 0;
                        while (received < receipt.Length) {
                            var read = await input.ReadAsync(receipt.AsMemory(received), session.Token);
                            if (read == 0) return 0;
                            received += read;
                        }
                        if (!receipt.AsSpan(0,4).SequenceEqual("SBMC"u8) || BinaryPrimitives.ReadInt32LittleEndian(receipt.AsSpan(4)) != pair || BinaryPrimitives.ReadInt32LittleEndian(receipt.AsSpan(8)) != credit) throw new InvalidDataException("Invalid MIDI receiver credit.");
                        uncredited = 0;
                    }
                }
                else output?.Send(packet);
                last = packet;
                Emit(new { @event = validateOnly ? "feedback_validated" : "feedback_sent", sequence });
            }
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine(error.Message);
            return 2;
        }
        finally {
            // After any exit with an output open and credits off, a last packet whose byte at 32
            // (feedback) or 38 (parameters) is 1 gets one derived packet sent after it. Parameter
            // mode also requires a 54-byte packet with 40 at index 1 and 0 at index 29, which
            // excludes banks. Both steps catch their own errors, so the exit code is unchanged.
            if (output is not null) {
                try {
                    if (!receiverCredits && last is not null &&
                        (!parameters || last.Length == 54 && last[1] == 40 && last[29] == 0) &&
                        last[parameters ? 38 : 32] == 1)
                        output.Send(parameters ? ParameterPacket.Unavailable(last) : FeedbackPacket.Unavailable(last));
                }
                catch (Exception error) { Console.Error.WriteLine($"Final unavailable feedback failed: {error.Message}"); }
                try { output.Dispose(); }
                catch (Exception error) { Console.Error.WriteLine(error.Message); }
            }
        }
    }
}

namespace Overpass.WorldMidi {
public static class MidiStartup {
    /// <summary>
    /// Returns false while the saved selection still resolves. For the built-in loopback provider
    /// it first demands a verified schema-1 ownership record that matches the profile's association
    /// and fixed port names. A failed resolve then returns true only when no port name starts with
    /// the prefix the owned names share; partial ports, and failures under other providers, throw.
    /// </summary>
    public static bool NeedsRestore(SetupProfile profile, MidiCableOwnership? owned, WinMmInput.Device[] inputs, WinMmOutput.Device[] outputs) {
        profile.Validate();
        if (profile.Provider == "windows_builtin_loopback" && (owned is null || owned.SchemaVersion != 1 || owned.Phase != "verified" || owned.Association == Guid.Empty || owned.Association != profile.NativeAssociation || owned.NameA != "Overpass TX" || owned.NameB != "Overpass VRChat" || profile.Input.Name != owned.NameB || profile.Output.Name != owned.NameA))
            throw new IOException("MIDI ownership and selection disagree; no device was changed. Review Overpass MIDI Setup.");
        try { profile.Resolve(inputs, outputs); return false; }
        catch (IOException) {
            if (profile.Provider != "windows_builtin_loopback") throw;
            if (inputs.Any(d=>d.Name.StartsWith("Overpass", StringComparison.Ordinal)) || outputs.Any(d=>d.Name.StartsWith("Overpass", StringComparison.Ordinal)))
                throw new IOException("Overpass MIDI ports are incomplete, changed or ambiguous; refusing automatic replacement. Review MIDI Setup.");
            return true;
        }
    }
}
public static class MidiSetup {
    public static object Inspect() {
        var inputs = WinMmInput.List(); var outputs = WinMmOutput.List();
        return new { @event = "midi_setup_inspected", schema_version = 1,
            operating_system = Environment.OSVersion.VersionString, inputs, outputs,
            status = outputs.Any(d => d.Technology == 1) && inputs.Length != 0
                ? "explicit_port_selection_and_roundtrip_required" : "dedicated_port_provider_required",
            driver_installed = false, device_opened = false, delivery_verified = false,
            note = "Enumeration cannot establish a virtual cable, ownership, or VRChat delivery. No provider is installed by this command." };
    }
    /// <summary>
    /// Packs each 3-byte message into one integer with status in the low byte, so 0xBF, 20, 0x53
    /// becomes 0x5314BF; a trailing partial message is dropped.
    /// </summary>
    public static uint[] Words(byte[] packet) {
        var result = new uint[packet.Length / 3];
        for (var i = 0; i < result.Length; i++)
            result[i] = (uint)packet[i * 3] | ((uint)packet[i * 3 + 1] << 8) | ((uint)packet[i * 3 + 2] << 16);
        return result;
    }
    /// <summary>
    /// Lays out sixteen CCs 20 to 35 on status 0xBF with marker 0x53, and places pair, geometry and
    /// sequence in the 7-bit groups Read7 decodes. Geometry's fifth group holds bits 28 to 30, so
    /// it never exceeds 7. The final Validate against sequence - 1 throws if the layout is wrong.
    /// </summary>
    public static byte[] Challenge(int pair, int geometry, int sequence) {
        var packet=new byte[48];
        for(var i=0;i<16;i++){packet[i*3]=0xBF;packet[i*3+1]=(byte)(20+i);}
        packet[2]=0x53;
        for(int i=0;i<4;i++)packet[5+i*3]=(byte)((pair>>(7*i))&0x7F);
        for(var i=0;i<5;i++)packet[17+i*3]=(byte)((geometry>>(7*i))&0x7F);
        for(var i=0;i<4;i++)packet[35+i*3]=(byte)((sequence>>(7*i))&0x7F);
        var sum=0;for(var i=0;i<15;i++)sum=(sum+packet[i*3+2])&0x7F;packet[47]=(byte)sum;
        FeedbackPacket.Validate(packet,pair,sequence-1); return packet;
    }
    public static void Verify(uint[] expected, uint[] received, int errors) {
        if (errors != 0 || !expected.SequenceEqual(received))
            throw new IOException($"MIDI roundtrip failed: expected {expected.Length} ordered messages, received {received.Length}, input errors {errors}. No delivery readiness granted.");
    }
    public static async Task<object> Probe(string[] args) {
        if (args.Length != 10 || args[1] != "--output-id" || args[3] != "--output-name" ||
            args[5] != "--input-id" || args[7] != "--input-name" || args[9] != "--confirm-dedicated" ||
            !uint.TryParse(args[2], out var outputId) || args[4].Length is < 1 or > 31 ||
            !uint.TryParse(args[6], out var inputId) || args[8].Length is < 1 or > 31)
            throw new ArgumentException("Use probe --output-id N --output-name EXACT --input-id N --input-name EXACT --confirm-dedicated. This sends test CCs; use only an unused dedicated virtual cable.");
        var outputs = WinMmOutput.List();
        var inputs = WinMmInput.List();
        if (!outputs.Any(d => d.Id == outputId && d.Name == args[4] && d.Technology == 1) ||
            !inputs.Any(d => d.Id == inputId && d.Name == args[8]))
            throw new IOException("Dedicated input/output selection missing, changed, or not a MIDI port.");
        var pair=RandomNumberGenerator.GetInt32(1,0x10000000);
        var geometry=RandomNumberGenerator.GetInt32(1,int.MaxValue);
        var packets=Enumerable.Range(1,16).Select(sequence=>Challenge(pair,geometry,sequence)).ToArray();
        var expected = packets.SelectMany(Words).ToArray();
        using var input = new WinMmInput(inputId, args[8]);
        using var output = new WinMmOutput(outputId, args[4]);
        var clock = Stopwatch.StartNew();
        // Packets go out 10 ms apart. The poll then waits until 256 messages are captured or 3 s
        // have passed since the clock started.
        foreach(var packet in packets){output.Send(packet);await Task.Delay(10);}
        while(input.Snapshot().Words.Length<expected.Length&&clock.ElapsedMilliseconds<3000)
            await Task.Delay(10);
        // The extra 100 ms lets surplus messages arrive, so they fail the exact comparison.
        await Task.Delay(100);
        input.Dispose();
        var result = input.Snapshot();
        Verify(expected, result.Words, result.Errors);
        return new { @event = "midi_local_roundtrip_passed", schema_version = 1,
            output_id = outputId, output_name = args[4], input_id = inputId, input_name = args[8],
            packets = packets.Length, messages = expected.Length,
            elapsed_ms = clock.ElapsedMilliseconds, local_delivery_verified = true, vrchat_delivery_verified = false,
            note = "Local WinMM cable test only; elapsed time includes deliberate pacing and is not latency evidence. No ready feedback or notes sent." };
    }
}
}
