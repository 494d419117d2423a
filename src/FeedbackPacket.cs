/*
 * Checks and extends the fixed 48-byte packet of sixteen CCs 20 to 35 on status 0xBF, whose
 * numbers are stored as 7-bit groups in consecutive data bytes. Validate enforces framing,
 * checksum, pairing and a rising sequence. Unavailable turns an accepted packet into its
 * successor, with byte 32 cleared and the checksum redone.
 */
namespace Overpass.WorldMidi;
using System.IO;

/// <summary>Validates the one fixed 48-byte MIDI feedback packet.</summary>
public static class FeedbackPacket
{
    /// <summary>Decodes a little-endian value stored as 7 bits per CC data byte.</summary>
    public static int Read7(byte[] packet, int offset, int count) {
        var value = 0;
        // Group i is the data byte of message offset + i + 1, so offset 0 reads indices 5, 8, 11
        // and 14, and bytes 44 and 2 give 44 + 2 * 128 = 300.
        for (var i = 0; i < count; i++) value |= packet[5 + (offset + i) * 3] << (7 * i);
        return value;
    }

    /// <summary>Validates the fixed feedback packet and returns its monotonically increasing sequence.</summary>
    public static int Validate(byte[] packet, int pair, int previousSequence) {
        if (packet.Length != 48 || pair is < 1 or > 0x0FFFFFFF) throw new InvalidDataException("Invalid feedback bounds.");
        for (var i = 0; i < 16; i++)
            if (packet[i * 3] != 0xBF || packet[i * 3 + 1] != 20 + i || packet[i * 3 + 2] > 0x7F)
                throw new InvalidDataException("Only ordered channel-16 feedback CCs are allowed.");
        var sum = 0;
        for (var i = 0; i < 15; i++) sum = (sum + packet[i * 3 + 2]) & 0x7F;
        // The checksum is the sum modulo 128 of the data bytes of messages 0 to 14. Limiting
        // packet[29] to 7 keeps the five-group geometry below 2^31.
        if (packet[2] != 0x53 || sum != packet[47] || packet[29] > 7 || packet[32] > 1 ||
            Read7(packet, 0, 4) != pair || Read7(packet, 4, 5) < 1) throw new InvalidDataException("Invalid feedback framing, pairing or geometry.");
        var sequence = Read7(packet, 10, 4);
        if (sequence <= previousSequence) throw new InvalidDataException("Feedback sequence must increase.");
        return sequence;
    }

    /// <summary>Creates an availability update, exhausting instead of wrapping protocol sequence space.</summary>
    public static byte[] Unavailable(byte[] previous) {
        var packet = (byte[])previous.Clone();
        var sequence = Read7(packet, 10, 4);
        if (sequence == 0x0FFFFFFF) throw new InvalidDataException("Feedback sequence exhausted.");
        sequence += 1;
        packet[32] = 0;
        for (var i = 0; i < 4; i++) packet[35 + i * 3] = (byte)((sequence >> (7 * i)) & 0x7F);
        var sum = 0;
        for (var i = 0; i < 15; i++) sum = (sum + packet[i * 3 + 2]) & 0x7F;
        packet[47] = (byte)sum;
        return packet;
    }
}
