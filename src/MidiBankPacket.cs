/*
 * Checks a library bank marked 'W': a start message, fourteen header CCs 59 to 72, a CC 73 header
 * checksum, a CC 75 length, that many CC 76 data messages and a CC 74 commit. The commit holds a
 * running checksum of the marker and header data, with each 75 and 76 message adding 15 plus its
 * CC and value.
 */
using System.Buffers.Binary;
using System.IO;

namespace Overpass.WorldMidi;

/// <summary>Validates a bounded bank package before transport.</summary>
public static class MidiBankPacket {
    /// <summary>Validates start marker, chunks, exact identity, one data fragment and commit checksum.</summary>
    public static int Validate(byte[] p, int pair, int previous) {
        if (p.Length < 57 || p.Length > 432 || p.Length % 3 != 0 || p[0] != 0xBF || p[1] != 58 || p[2] != 'W') throw new InvalidDataException("Invalid MIDI library packet.");
        int sum = 'W';
        for (var i = 1; i <= 14; i++) { if (p[i * 3] != 0xBF || p[i * 3 + 1] != 58 + i || p[i * 3 + 2] > 0x7F) throw new InvalidDataException("Invalid MIDI library header."); sum = (sum + p[i * 3 + 2]) & 0x7F; }
        // The length byte fixes the size at 18 framing messages plus one per data CC, so 1 gives
        // 57 bytes and 126 gives 432, matching the bounds above.
        if (p[45] != 0xBF || p[46] != 73 || p[47] != sum || ParameterPacket.Read(p,0,4) != pair || ParameterPacket.Read(p,4,4) < 1 ||
            p[44] is < 1 or > 32 || p[41] >= p[44] || p[48] != 0xBF || p[49] != 75 || p[50] is < 1 or > 126 || p.Length != 54 + p[50] * 3) throw new InvalidDataException("Invalid MIDI library identity/fragment.");
        sum = (sum + 15 + 75 + p[50]) & 0x7F;
        for (var i = 51; i < p.Length - 3; i += 3) { if (p[i] != 0xBF || p[i + 1] != 76 || p[i + 2] > 0x7F) throw new InvalidDataException("Invalid MIDI library data."); sum = (sum + 15 + 76 + p[i + 2]) & 0x7F; }
        if (p[^3] != 0xBF || p[^2] != 74 || p[^1] != sum) throw new InvalidDataException("Invalid MIDI library checksum.");
        var sequence = ParameterPacket.Read(p,8,4);
        if (sequence <= previous) throw new InvalidDataException("MIDI sequence must increase.");
        return sequence;
    }
}
