/*
 * Checks a control bank marked 0x55 or 0x56 before it is passed on. The bank holds a start
 * message, fourteen header CCs 59 to 72 with a CC 73 checksum, value CCs on status 0xB0 to 0xBE,
 * optional metadata as a CC 75 length plus that many CC 76 bytes, and a CC 74 commit holding a
 * running checksum. Header byte 41 (1 to 32) bounds the value count, and byte 44 chooses no
 * metadata, one batch or up to eight compact batches.
 */
using System.Buffers.Binary;
using System.IO;

namespace Overpass.WorldMidi;

/// <summary>Validates a bounded bank so receivers never stage a partial control surface.</summary>
public static class ControlBankPacket
{
    /// <summary>Validates start marker, chunks, exact identity, unique value CCs and commit checksum.</summary>
    public static int Validate(byte[] p, int pair, int previous) {
        if (p.Length < 54 || p.Length > 624 || p.Length % 3 != 0 || p[0] != 0xBF || p[1] != 58 || p[2] is not (0x55 or 0x56)) throw new InvalidDataException("Invalid bank packet length/marker.");
        int sum = p[2];
        for (var i = 1; i <= 14; i++) {
            if (p[i * 3] != 0xBF || p[i * 3 + 1] != 58 + i || p[i * 3 + 2] > 0x7F) throw new InvalidDataException("Invalid bank header.");
            sum = (sum + p[i * 3 + 2]) & 0x7F;
        }
        if (p[45] != 0xBF || p[46] != 73 || p[47] != sum || ParameterPacket.Read(p,0,4) != pair || ParameterPacket.Read(p,4,4) < 1 ||
            p[41] is < 1 or > 32 || p[44] > 2) throw new InvalidDataException("Invalid bank identity/checksum.");
        // Values run from index 48 to the first 0xBF status or the commit slot; a count byte of 4
        // allows 4 to 8 values.
        var data = 48;
        while (data < p.Length - 3 && p[data] != 0xBF) data += 3;
        var count = (data - 48) / 3;
        if (count < p[41] || count > p[41] * 2) throw new InvalidDataException("Invalid bank value count.");
        // One flag per channel 0 to 14 and CC (15 * 128 = 1920) rejects a repeated channel and CC
        // pair. The checksum adds the channel number, not the status byte.
        var seen = new bool[1920];
        for (var i = 48; i < data; i += 3) {
            var channel = p[i] - 0xB0; var cc = p[i + 1]; var value = p[i + 2];
            if (channel is < 0 or > 14 || cc > 119 || value > 127 || seen[channel * 128 + cc]) throw new InvalidDataException("Invalid bank CC.");
            seen[channel * 128 + cc] = true; sum = (sum + channel + cc + value) & 0x7F;
        }
        if (p[44] > 0) {
            if (data + 3 >= p.Length || p[data] != 0xBF || p[data + 1] != 75 || p[data + 2] < 6 || p[data + 2] > 126) throw new InvalidDataException("Invalid bank metadata length.");
            var length = p[data + 2]; sum = (sum + 15 + 75 + length) & 0x7F; data += 3;
            if (data + length * 3 != p.Length - 3) throw new InvalidDataException("Truncated bank metadata.");
            var fields = new byte[length];
            for (var i = 0; i < length; i++, data += 3) {
                if (p[data] != 0xBF || p[data + 1] != 76 || p[data + 2] > 127) throw new InvalidDataException("Invalid bank metadata CC.");
                fields[i] = p[data + 2]; sum = (sum + 15 + 76 + fields[i]) & 0x7F;
            }
            ValidateMetadata(fields, p[41], p[44] == 2);
        } else if (data != p.Length - 3) throw new InvalidDataException("Unexpected bank metadata.");
        if (p[^3] != 0xBF || p[^2] != 74 || p[^1] != sum) throw new InvalidDataException("Invalid bank commit.");
        var sequence = ParameterPacket.Read(p,8,4);
        if (sequence <= previous) throw new InvalidDataException("Bank sequence must increase.");
        return sequence;
    }
    /// <summary>Validates the metadata batches and rejects duplicate targets.</summary>
    static void ValidateMetadata(byte[] data, int count, bool compact) {
        var offset=0; int batches=0; var ids=new int[8];
        while (offset < data.Length) {
        if (++batches > (compact ? 8 : 1) || offset + 6 > data.Length) throw new InvalidDataException("Invalid bank metadata batch.");
        var target=data[offset++]; var id=data[offset++]; var unicode=data[offset++] | (data[offset++] << 7);
        var patch=data[offset++]; var length=data[offset++]; bool extended=target>=71;
        var uniqueId=extended?target+128*id+(id==3?1024*unicode:0):target;
        // Targets below 32, and extended targets counted from 71, must fall within the value
        // count, so count 4 allows 0 to 3 and 71 to 74.
        if (target>102 || id>4 || patch > (target == 67 ? 7 : 3) || length > 40 || target < 32 && target >= count ||
            extended && target - 71 >= count || !extended && id == 4 && unicode == 0)
            throw new InvalidDataException("Invalid bank metadata fields.");
        for (var i=0;i<batches-1;i++) if (ids[i]==uniqueId) throw new InvalidDataException("Duplicate bank metadata.");
        ids[batches-1]=uniqueId;
        var value="";
        for (var i=0;i<length;i++) {
            if (offset>=data.Length) throw new InvalidDataException("Truncated bank metadata text.");
            int code;
            // Compact text uses one byte per character unless that byte is 127, which escapes a
            // three-byte code; non-compact text always uses three bytes. The top group is at most
            // 3, so 233 is stored as 105, 1, 0.
            if (compact && data[offset]!=127) code=data[offset++];
            else {if(compact) offset++;if(offset+3>data.Length||data[offset+2]>3)throw new InvalidDataException("Invalid bank metadata Unicode.");code=data[offset++] | (data[offset++] << 7) | (data[offset++] << 14);}
            if(code<32||code==127||(!extended&&(code=='<'||code=='>')))throw new InvalidDataException("Invalid bank metadata text.");value+=(char)code;
        }
        if(target>=34&&!extended){if(id!=0||unicode!=0||patch>(target==34?0:target==67?7:target<68?1:0))throw new InvalidDataException("Invalid bank metadata descriptor.");
        // Only canonical decimal 0 to 32 passes, so 07 is rejected.
        if(target==34){if(!int.TryParse(value,out var parsed)||parsed is<0 or>32||value!=parsed.ToString())throw new InvalidDataException("Invalid bank filter count.");}
        else if(target<67&&value.Length==0)throw new InvalidDataException("Empty bank filter.");
        if(target>=68&&(value.Length==0||value.Any(c=>c>'~')))throw new InvalidDataException("Invalid template fragment.");}
        }
    }
}
