/*
 * Unit tests for the packet validators: each builds a valid packet, changes one or more bytes, and
 * checks that Validate either returns the packet's sequence or throws InvalidDataException.
 * Validate takes the packet, the pair and the last accepted sequence. Unavailable is checked both
 * for advancing a packet to the next sequence and for refusing once the sequence can go no higher.
 * The last test checks that MidiSetup.Verify accepts only an exact match of challenge words.
 */
using Overpass.WorldMidi;
using Xunit;

namespace Overpass.WorldMidi.Tests;

public class PacketRuleTests
{
    [Fact]
    public void FeedbackPacketRules() {
        // Validate returns 3 for this packet, so the challenge carries sequence 3 for pair 5.
        var packet = MidiSetup.Challenge(5, 9, 3);
        // A last-seen sequence of 3, equal to the packet's own, is rejected, and so is a different
        // pair or a 45-byte prefix.
        Assert.Equal(3, FeedbackPacket.Validate(packet, 5, 2));
        Assert.Throws<InvalidDataException>(() => FeedbackPacket.Validate(packet, 5, 3));
        Assert.Throws<InvalidDataException>(() => FeedbackPacket.Validate(packet, 6, 0));
        Assert.Throws<InvalidDataException>(() => FeedbackPacket.Validate(packet[..45], 5, 0));
        var framing = (byte[])packet.Clone(); framing[4] = 22;
        Assert.Throws<InvalidDataException>(() => FeedbackPacket.Validate(framing, 5, 0));
        // Byte 47 is lowered by 9 modulo 128 along with the cleared byte 17, so the 7-bit sum
        // still agrees and only the changed value can cause the rejection.
        var geometry = MidiSetup.Challenge(5, 9, 3); geometry[17] = 0; geometry[47] = (byte)((geometry[47] - 9) & 0x7F);
        Assert.Throws<InvalidDataException>(() => FeedbackPacket.Validate(geometry, 5, 0));
        // Byte 47 is raised by one to balance setting byte 32, so the packet stays self-consistent
        // before Unavailable is called.
        packet[32] = 1; packet[47] = (byte)((packet[47] + 1) & 0x7F);
        var next = FeedbackPacket.Unavailable(packet);
        // Unavailable clears byte 32 and moves the sequence from 3 to 4, which Validate accepts
        // after 3.
        Assert.Equal((0, 4), (next[32], FeedbackPacket.Validate(next, 5, 3)));
        // 0x0FFFFFFF fills all four 7-bit sequence groups, so there is no next sequence and
        // Unavailable throws.
        var last = MidiSetup.Challenge(5, 9, 0x0FFFFFFF);
        Assert.Throws<InvalidDataException>(() => FeedbackPacket.Unavailable(last));
    }

    [Fact]
    public void ParameterPacketSlotKinds() {
        // Byte 29 holds the slot kind and byte 38 the flag. Kinds 0 and 5 pass as built, and kind
        // 11 is rejected.
        Assert.Equal(1, ParameterPacket.Validate(Packets.Parameter(5, 1, 0, 1), 5, 0));
        Assert.Equal(1, ParameterPacket.Validate(Packets.Parameter(5, 1, 5), 5, 0));
        // Kinds 6 and 2 pass only with the extra bytes set here. SumParameter must run again after
        // any edit so byte 53 matches.
        var state = Packets.Parameter(5, 1, 6); state[32] = 4; state[35] = 32;
        Assert.Equal(1, ParameterPacket.Validate(Packets.SumParameter(state), 5, 0));
        var place = Packets.Parameter(5, 1, 2); place[17] = 4; place[26] = 32;
        Assert.Equal(1, ParameterPacket.Validate(Packets.SumParameter(place), 5, 0));
        // Setting byte 32 on the kind-2 packet makes it invalid even after re-summing.
        place[32] = 1;
        Assert.Throws<InvalidDataException>(() => ParameterPacket.Validate(Packets.SumParameter(place), 5, 0));
        Assert.Throws<InvalidDataException>(() => ParameterPacket.Validate(Packets.Parameter(5, 1, 11), 5, 0));
        // The sequence is 127, so the next one carries into the second 7-bit group: byte 41
        // becomes 0, byte 44 becomes 1 (128 = 0 + 1·128), and the flag in byte 38 is cleared.
        var next = ParameterPacket.Unavailable(Packets.Parameter(5, 127, 0, 1));
        Assert.Equal((0, 0, 1, 128), (next[38], next[41], next[44], ParameterPacket.Validate(next, 5, 127)));
        Assert.Throws<InvalidDataException>(() => ParameterPacket.Unavailable(Packets.Parameter(5, 0x0FFFFFFF)));
    }

    /// <summary>
    /// Packs each code into three 7-bit bytes, low group first. For example, 233 becomes 105, 1, 0.
    /// </summary>
    static byte[] Text(params int[] codes) => codes.SelectMany(c => new[] { (byte)(c & 0x7F), (byte)((c >> 7) & 0x7F), (byte)(c >> 14) }).ToArray();

    [Fact]
    public void ControlBankCountsAndCommit() {
        byte[] two = [0xB0, 7, 1, 0xB1, 7, 2];
        // Marker 0x56 with a last sequence of 3 returns 4. A count of 3, or a third value message,
        // is rejected with count 1.
        Assert.Equal(4, ControlBankPacket.Validate(Packets.Bank(0x56, 5, 4, 1, 0, two), 5, 3));
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 3, 0, two), 5, 0));
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 0, [.. two, 0xB2, 7, 3]), 5, 0));
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 0, [0xB0, 7, 1, 0xB0, 7, 2]), 5, 0));
        // Flipping the final sum byte breaks the commit check.
        var commit = Packets.Bank(0x55, 5, 4, 1, 0, two); commit[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(commit, 5, 0));
    }

    [Fact]
    public void ControlBankMetadata() {
        byte[] one = [0xB0, 7, 1];
        // Target 0, one batch of non-compact text "A".
        Assert.Equal(4, ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 1, one, [0, 0, 0, 0, 0, 1, .. Text('A')]), 5, 0));
        // The same batch is rejected when its text code is '<'.
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 1, one, [0, 0, 0, 0, 0, 1, .. Text('<')]), 5, 0));
        // Compact: a plain byte and an escaped three-byte code; two batches for the same target are duplicates.
        byte[] batch = [0, 0, 0, 0, 0, 2, (byte)'B', 127, .. Text(233)];
        Assert.Equal(4, ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 2, one, batch), 5, 0));
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 2, one, [.. batch, .. batch]), 5, 0));
        // Mode 1 rejects the compact batch followed by a stray zero byte.
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 1, one, [.. batch, 0]), 5, 0));
        // The filter count (target 34) takes only canonical decimals.
        Assert.Equal(4, ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 2, one, [34, 0, 0, 0, 0, 1, (byte)'7']), 5, 0));
        // "07" has a leading zero, so it is not a canonical decimal.
        Assert.Throws<InvalidDataException>(() => ControlBankPacket.Validate(Packets.Bank(0x55, 5, 4, 1, 2, one, [34, 0, 0, 0, 0, 2, (byte)'0', (byte)'7']), 5, 0));
    }

    [Fact]
    public void MidiBankLengthAndChecksum() {
        var bank = Packets.Bank((byte)'W', 5, 4, 1, 2, [], [1, 2, 3]);
        Assert.Equal(4, MidiBankPacket.Validate(bank, 5, 0));
        // Byte 50 is the length of the extra data (3), the third byte of the controller-75 triple
        // that follows 16 three-byte messages. Changing it to 2 is rejected.
        var length = (byte[])bank.Clone(); length[50] = 2;
        Assert.Throws<InvalidDataException>(() => MidiBankPacket.Validate(length, 5, 0));
        bank[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => MidiBankPacket.Validate(bank, 5, 0));
    }

    [Fact]
    public void ProbeChallengeWordsAndVerify() {
        // The first word of the sequence-1 challenge is compared to a fixed expected value.
        Assert.Equal(0x5314BFu, MidiSetup.Words(MidiSetup.Challenge(5, 9, 1))[0]);
        var expected = Enumerable.Range(1, 2).SelectMany(s => MidiSetup.Words(MidiSetup.Challenge(5, 9, s))).ToArray();
        // Verify passes only when the received words match in the same order with a zero final
        // argument. A missing word, swapped words, an extra word or a nonzero last argument each
        // throw IOException.
        MidiSetup.Verify(expected, expected, 0);
        Assert.Throws<IOException>(() => MidiSetup.Verify(expected, expected[1..], 0));
        Assert.Throws<IOException>(() => MidiSetup.Verify(expected, [expected[1], expected[0], .. expected[2..]], 0));
        Assert.Throws<IOException>(() => MidiSetup.Verify(expected, [.. expected, 1], 0));
        Assert.Throws<IOException>(() => MidiSetup.Verify(expected, expected, 1));
    }
}
