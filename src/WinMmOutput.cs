/*
 * Enumerates WinMM MIDI input and output devices and wraps one device of each kind. On the input
 * side, a driver callback records incoming short messages into a fixed 1664-word buffer under one
 * lock, and Snapshot takes the same lock to copy them out. On the output side, a device is opened
 * by index only when its name and technology match, and both are checked again through the open
 * handle. Each three-byte group of the caller's array then goes out as one packed short message.
 */
using System.Runtime.InteropServices;

namespace Overpass.WorldMidi;

public sealed class WinMmInput : IDisposable
{
    public record Device(uint Id,string Name,ushort Manufacturer,ushort Product,uint DriverVersion);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct Caps {public ushort Manufacturer,Product;public uint DriverVersion;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Name;public uint Support;}
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void Callback(nint device,uint message,nuint instance,nuint data,nuint timestamp);
    private readonly Callback callback; private GCHandle callbackRoot; private readonly object gate=new();private readonly uint[] words=new uint[1664];
    private int count,errors;private nint handle;
    [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
    [DllImport("winmm.dll")] private static extern uint midiInGetDevCapsW(nuint id,out Caps caps,uint size);
    [DllImport("winmm.dll")] private static extern uint midiInOpen(out nint handle,uint id,Callback callback,nuint instance,uint flags);
    [DllImport("winmm.dll")] private static extern uint midiInGetID(nint handle,out uint id);
    [DllImport("winmm.dll")] private static extern uint midiInStart(nint handle);
    [DllImport("winmm.dll")] private static extern uint midiInStop(nint handle);
    [DllImport("winmm.dll")] private static extern uint midiInClose(nint handle);
    private static void Check(uint code){if(code!=0) throw new IOException($"WinMM input operation failed with code {code}.");}
    public WinMmInput(uint id,string exactName)
    {
        var devices=List();if(id>=devices.Length||devices[id].Name!=exactName) throw new IOException("Select an exact dedicated MIDI input.");
        // The rooted delegate stays callable while the driver holds it; 0x30000 is CALLBACK_FUNCTION.
        callback=Receive;callbackRoot=GCHandle.Alloc(callback);
        try{Check(midiInOpen(out handle,id,callback,0,0x30000));}catch{callbackRoot.Free();throw;}
        try { uint actualId;Check(midiInGetID(handle,out actualId));Caps actual;Check(midiInGetDevCapsW(actualId,out actual,(uint)Marshal.SizeOf<Caps>()));if(actualId!=id||actual.Name!=exactName)throw new IOException("MIDI input changed during open.");Check(midiInStart(handle));}catch{Dispose();throw;}
    }
    /// <summary>
    /// The count is capped at 128 before the array is sized, and each index is queried separately,
    /// so any failing query aborts the whole listing.
    /// </summary>
    public static Device[] List(){if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows MIDI input only.");uint count=midiInGetNumDevs();if(count>128) throw new IOException("Too many MIDI input devices.");var devices=new Device[(int)count];for(uint i=0;i<count;i++){Caps c;Check(midiInGetDevCapsW(i,out c,(uint)Marshal.SizeOf<Caps>()));devices[(int)i]=new(i,c.Name,c.Manufacturer,c.Product,c.DriverVersion);}return devices;}
    /// <summary>
    /// This runs on the driver's callback thread. Message 963 stores the low 24 bits of its data,
    /// which are the packed status and two data bytes. Once all 1664 slots are filled, further data
    /// raises the error count instead of overwriting, and messages 965, 966 and 972 also count as
    /// errors.
    /// </summary>
    private void Receive(nint device,uint message,nuint instance,nuint data,nuint timestamp){lock(gate){if(message==963){if(count<words.Length)words[count++]=(uint)data&0xffffff;else errors++;}else if(message is 965 or 966 or 972)errors++;}}
    /// <summary>
    /// The range creates a new array under the lock, so callers get a stable copy that later
    /// callbacks cannot change.
    /// </summary>
    public (uint[] Words,int Errors) Snapshot(){lock(gate){return (words[..count],errors);}}
    /// <summary>
    /// Both stop and close are attempted before either result is checked. The handle and root are
    /// cleared only if close succeeds, so a later Dispose can retry. KeepAlive holds the delegate
    /// until the driver has been closed.
    /// </summary>
    public void Dispose(){if(handle==0)return;var h=handle;uint stop=midiInStop(h);uint close=midiInClose(h);if(close==0){handle=0;callbackRoot.Free();}GC.KeepAlive(callback);Check(stop);Check(close);}
}
public sealed class WinMmOutput : IDisposable
{
    public record Device(uint Id,string Name,ushort Technology,ushort Manufacturer,ushort Product,uint DriverVersion);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct Caps {public ushort Manufacturer,Product;public uint DriverVersion;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Name;public ushort Technology,Voices,Notes,ChannelMask;public uint Support;}
    [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
    [DllImport("winmm.dll")] private static extern uint midiOutGetDevCapsW(nuint id,out Caps caps,uint size);
    [DllImport("winmm.dll")] private static extern uint midiOutOpen(out nint handle,uint id,nuint callback,nuint instance,uint flags);
    [DllImport("winmm.dll")] private static extern uint midiOutGetID(nint handle,out uint id);
    [DllImport("winmm.dll")] private static extern uint midiOutShortMsg(nint handle,uint message);
    [DllImport("winmm.dll")] private static extern uint midiOutClose(nint handle);
    private static void Check(uint code){if(code!=0) throw new IOException($"WinMM operation failed with code {code}.");}
    public static Device[] List()
    {
        if(!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows MIDI output only.");
        uint count=midiOutGetNumDevs();if(count>128) throw new IOException("Too many MIDI devices.");
        var result=new Device[(int)count];
        for(uint i=0;i<count;i++){Caps c;Check(midiOutGetDevCapsW(i,out c,(uint)Marshal.SizeOf<Caps>()));result[(int)i]=new(i,c.Name,c.Technology,c.Manufacturer,c.Product,c.DriverVersion);}
        return result;
    }
    private nint handle;
    public WinMmOutput(uint id,string exactName)
    {
        // An index outside the list, a name that differs in any character, or a technology other
        // than 1 all reject the device.
        var devices=List();if(id>=devices.Length||devices[id].Name!=exactName||devices[id].Technology!=1) throw new IOException("Select an exact dedicated MIDI port, not a synthesizer/default device.");
        // Flags and callback of zero open the port without any notification.
        Check(midiOutOpen(out handle,id,0,0,0));
        // The ID and caps are read back from the handle to confirm that the opened port is the one
        // that was selected. Any failure here closes the handle before the exception is rethrown.
        try { uint actualId;Check(midiOutGetID(handle,out actualId));Caps actual;Check(midiOutGetDevCapsW(actualId,out actual,(uint)Marshal.SizeOf<Caps>()));if(actualId!=id||actual.Name!=exactName||actual.Technology!=1)throw new IOException("MIDI device changed during open.");}catch{Dispose();throw;}
    }
    public void Send(byte[] validated)
    {
        if(handle==0) throw new ObjectDisposedException(nameof(WinMmOutput));
        // Lengths 48 and 54 pass without a header check. Other lengths must be a multiple of three
        // from 57 to 624 and start with bytes 0xBF and 58.
        if(validated.Length!=48&&validated.Length!=54&&(validated.Length<54||validated.Length>624||validated.Length%3!=0||validated[0]!=0xbf||validated[1]!=58)) throw new ArgumentException("Invalid bounded MIDI packet.");
        // Bytes BF 3A 05 pack into 0x053ABF: status in the low byte, then data 1, then data 2.
        for(int i=0;i<validated.Length;i+=3) Check(midiOutShortMsg(handle,(uint)(validated[i]|validated[i+1]<<8|validated[i+2]<<16)));
    }
    public void SendChunk(byte[] validated,int offset,int length,int pair,int credit,bool marker=true){
        if(handle==0) throw new ObjectDisposedException(nameof(WinMmOutput));
        // The offset must fall on a message boundary, and the chunk holds 1 to 96 three-byte
        // messages.
        if(offset<0||offset%3!=0||length<3||length>288||length%3!=0||offset+length>validated.Length)throw new ArgumentException("Invalid MIDI credit chunk.");
        for(int j=offset;j<offset+length;j+=3) Check(midiOutShortMsg(handle,(uint)(validated[j]|validated[j+1]<<8|validated[j+2]<<16)));
        if(!marker) return;
        // The marker opens with controller 28 set to 0x53, and that value also seeds the checksum.
        int sum=0x53;Check(midiOutShortMsg(handle,0x531cbf));
        // Controllers 29 to 32 carry pair and 33 to 36 carry credit, each split into 7-bit groups
        // with the low group first, so only 28 bits of each survive. For pair=130 and credit=5 the
        // values are 2,1,0,0,5,0,0,0, and the sum becomes (83+8)&127=91.
        for(int i=0;i<8;i++){int value=(i<4?pair:credit)>>(7*(i%4))&127;sum=sum+value&127;Check(midiOutShortMsg(handle,(uint)(0xbf|(29+i)<<8|value<<16)));}
        Check(midiOutShortMsg(handle,(uint)(0xbf|37<<8|sum<<16)));
    }
    public void Dispose()
    {
        if(handle==0) return;
        // The handle is cleared before closing, so a failed close still leaves the object disposed
        // and Send methods throw.
        nint value=handle;handle=0;
        Check(midiOutClose(value));
    }
}
