/*
 * Test helpers that build packets as runs of three-byte control-change messages on status 0xBF,
 * each data byte a 7-bit value with a running 7-bit sum. They also start the built program under
 * dotnet with all three streams redirected. Put7 writes multi-byte fields into the data bytes, and
 * SumParameter or the sum inside Bank closes each packet. Run feeds a whole input and collects the
 * results.
 */
using System.Diagnostics;
using Overpass.WorldMidi;

namespace Overpass.WorldMidi.Tests;

/// <summary>Builds valid packets of each kind and runs the built program as a process.</summary>
static class Packets
{
    /// <summary>
    /// Writes value as count 7-bit groups, low first, into the data byte of triples offset+1 onward
    /// (index 5+3j), so triple 0 is never touched. For example, pair 5 puts 5 in triple 1 and 0 in
    /// triples 2–4.
    /// </summary>
    static void Put7(byte[] p, int offset, int count, int value) { for (var i = 0; i < count; i++) p[5 + (offset + i) * 3] = (byte)((value >> (7 * i)) & 0x7F); }
    public static byte[] Parameter(int pair, int sequence, byte kind = 0, byte flag = 0) {
        var p = new byte[54];
        // Eighteen triples with controllers 40 to 57.
        for (var i = 0; i < 18; i++) { p[i * 3] = 0xBF; p[i * 3 + 1] = (byte)(40 + i); }
        // The pair sits in triples 1–4, the constant 1 in 5–8, the kind in triple 9, the flag in
        // triple 12 and the sequence in triples 13–16.
        p[2] = 0x54; Put7(p, 0, 4, pair); Put7(p, 4, 4, 1); p[29] = kind; p[38] = flag; Put7(p, 12, 4, sequence);
        return SumParameter(p);
    }
    /// <summary>
    /// The data bytes of triples 0–16 are summed modulo 128 into triple 17. Callers that edit a
    /// packet must call this again.
    /// </summary>
    public static byte[] SumParameter(byte[] p) { var sum = 0; for (var i = 0; i < 17; i++) sum = (sum + p[i * 3 + 2]) & 0x7F; p[53] = (byte)sum; return p; }
    /// <summary>A 0x55/0x56 bank with the given value CCs (status, cc, value) and metadata bytes, or a 'W' bank with data.</summary>
    public static byte[] Bank(byte marker, int pair, int sequence, byte count, byte mode, byte[] values, byte[]? extra = null) {
        // The marker rides as the data byte of controller 58 and seeds the sum.
        var p = new List<byte> { 0xBF, 58, marker };
        // A 45-byte scratch laid out like the triples, so head[i*3+2] is the data byte of header
        // triple i. Count lands in triple 13 and mode in 14.
        var head = new byte[45]; Put7(head, 0, 4, pair); Put7(head, 4, 4, 1); Put7(head, 8, 4, sequence); head[41] = count; head[44] = mode;
        int sum = marker;
        for (var i = 1; i <= 14; i++) { p.AddRange([0xBF, (byte)(58 + i), head[i * 3 + 2]]); sum = (sum + head[i * 3 + 2]) & 0x7F; }
        // Controller 73 carries the sum of the marker and header bytes alone. The running sum
        // continues past it.
        p.AddRange([0xBF, 73, (byte)sum]);
        // Value messages add channel, controller and value to the sum. For 'W' banks a fixed 15 is
        // added in place of the channel.
        for (var i = 0; i < values.Length; i += 3) { p.AddRange(values[i..(i + 3)]); sum = (sum + (marker == 'W' ? 15 : values[i] - 0xB0) + values[i + 1] + values[i + 2]) & 0x7F; }
        if (extra is not null) {
            // Extra bytes go out as a controller-75 length, then one controller-76 message per
            // byte. Each adds 15, its controller and its value to the sum.
            p.AddRange([0xBF, 75, (byte)extra.Length]); sum = (sum + 15 + 75 + extra.Length) & 0x7F;
            foreach (var b in extra) { p.AddRange([0xBF, 76, b]); sum = (sum + 15 + 76 + b) & 0x7F; }
        }
        // The closing controller-74 message carries the full running sum, which the commit tests
        // corrupt.
        p.AddRange([0xBF, 74, (byte)sum]);
        return p.ToArray();
    }
    public static Process Start(params string[] args) {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Overpass.WorldMidi.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }
    /// <summary>Writes the input, closes it and returns exit code, standard output lines and standard error.</summary>
    public static (int Code, string[] Lines, string Error) Run(byte[] input, params string[] args) {
        using var process = Start(args);
        // Standard error is drained asynchronously before input is written, so a child that fills
        // its error pipe cannot stall while standard output is read.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.BaseStream.Write(input); process.StandardInput.Close();
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        process.WaitForExit();
        return (process.ExitCode, lines, error.Result);
    }
}
