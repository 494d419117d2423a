/*
 * End-to-end tests that run the program as a process and check its exit codes, its
 * one-JSON-object-per-line events on standard output and its error text. They cover the validate
 * and validate-parameters commands, one sequence shared across packet kinds, the receiver-credit
 * exchange over standard input, and argument errors ending in exit code 2.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Overpass.WorldMidi;
using Xunit;

namespace Overpass.WorldMidi.Tests;

public class ProgramTests
{
    /// <summary>
    /// Reads the "sequence" number from one JSON event line.
    /// </summary>
    static int Sequence(string line) => JsonDocument.Parse(line).RootElement.GetProperty("sequence").GetInt32();

    [Fact]
    public void ValidateAcceptsFeedbackAndRejectsWrongChecksum() {
        // Two feedback packets in a row give a ready event, then one validated event each, with
        // sequences 1 and 2.
        var (code, lines, _) = Packets.Run([.. MidiSetup.Challenge(5, 9, 1), .. MidiSetup.Challenge(5, 9, 2)], "validate", "--pair", "5");
        Assert.Equal(0, code);
        Assert.Contains("feedback_sink_ready", lines[0]);
        Assert.Equal([1, 2], lines[1..].Select(l => { Assert.Contains("feedback_validated", l); return Sequence(l); }));
        // A single flipped bit in byte 47 ends the run with code 2 and the feedback error message.
        var bad = MidiSetup.Challenge(5, 9, 1); bad[47] ^= 1;
        var failed = Packets.Run(bad, "validate", "--pair", "5");
        Assert.Equal(2, failed.Code);
        Assert.Equal("Invalid feedback framing, pairing or geometry.", failed.Error.Trim());
    }

    [Fact]
    public void ValidateParametersSharesOneSequenceAcrossKinds() {
        // Parameter, control bank and library packets use sequences 1, 2 and 3. Their acceptance
        // in that order shows a single counter across kinds.
        var control = Packets.Bank(0x55, 5, 2, 1, 0, [0xB0, 7, 100]);
        var library = Packets.Bank((byte)'W', 5, 3, 1, 2, [], [1, 2]);
        var (code, lines, error) = Packets.Run([.. Packets.Parameter(5, 1), .. control, .. library], "validate-parameters", "--pair", "5");
        Assert.True(code == 0, error);
        var ready = JsonDocument.Parse(lines[0]).RootElement;
        Assert.Equal("feedback_sink_ready", ready.GetProperty("event").GetString());
        Assert.True(ready.GetProperty("receiver_credits").GetBoolean());
        Assert.Equal([1, 2, 3], lines[1..].Select(Sequence));
        // A repeated sequence 2 makes the run fail with code 2.
        Assert.Equal(2, Packets.Run([.. Packets.Parameter(5, 2), .. Packets.Parameter(5, 2)], "validate-parameters", "--pair", "5").Code);
    }

    /// <summary>
    /// Twelve bytes: a four-byte ASCII tag, then the pair and the credit as little-endian 32-bit
    /// integers.
    /// </summary>
    static byte[] Receipt(int pair, int credit) {
        var receipt = new byte[12]; "SBMC"u8.CopyTo(receipt);
        BinaryPrimitives.WriteInt32LittleEndian(receipt.AsSpan(4), pair); BinaryPrimitives.WriteInt32LittleEndian(receipt.AsSpan(8), credit);
        return receipt;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReceiverCreditsWaitForReceipt(bool right) {
        using var process = Packets.Start("validate-parameters", "--pair", "5", "--receiver-credits");
        var input = process.StandardInput.BaseStream;
        // Six 54-byte packets fill the 96-message window in the sixth.
        for (var s = 1; s <= 6; s++) input.Write(Packets.Parameter(5, s));
        input.Flush();
        string line;
        // Skips earlier events until the chunk event that carries the credit.
        do line = process.StandardOutput.ReadLine()!; while (!line.Contains("feedback_chunk"));
        var chunk = JsonDocument.Parse(line).RootElement;
        Assert.Equal(6, chunk.GetProperty("sequence").GetInt32());
        var credit = chunk.GetProperty("credit").GetInt32();
        // Echoes the credit back with pair 5, or with the wrong pair 6, then closes input so the
        // program can finish.
        input.Write(Receipt(right ? 5 : 6, credit)); input.Flush(); process.StandardInput.Close();
        var rest = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The right receipt releases the held packet, so the last output line reports sequence 6.
        // The wrong pair fails with code 2.
        if (right) { Assert.Equal(0, process.ExitCode); Assert.Equal(6, Sequence(rest.Trim())); }
        else { Assert.Equal(2, process.ExitCode); Assert.Equal("Invalid MIDI receiver credit.", process.StandardError.ReadToEnd().Trim()); }
    }

    [Fact]
    public void ArgumentRulesEndInUsage() {
        // --receiver-credits is refused with plain validate.
        var credits = Packets.Run([], "validate", "--pair", "5", "--receiver-credits");
        Assert.Equal((2, "Receiver credits require parameter transport."), (credits.Code, credits.Error.Trim()));
        // Pair 0, pair 268435456 (2^28, one past four 7-bit groups) and a stray argument each end
        // in the usage text with code 2.
        foreach (var args in new[] { new[] { "validate", "--pair", "0" }, ["validate", "--pair", "268435456"], ["validate", "--pair", "5", "extra"] }) {
            var run = Packets.Run([], args);
            Assert.Equal(2, run.Code);
            Assert.StartsWith("Use list, validate --pair N", run.Error);
        }
    }
}
