/*
 * Manages one Windows MIDI Services loopback pair through a small JSON ownership record guarded by
 * an exclusive lock file, and validates parameter packets sent as MIDI control changes.
 * CreateAndTest saves the record as pending before asking Windows for the pair. It advances the
 * record to created and then verified only after each check passes. Ensure reruns CreateAndTest in
 * restore mode when NeedsRestore reports the pair gone, and Remove deletes the pair by association
 * before deleting the record.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Overpass.WorldMidi;

/// <summary>
/// Unknown JSON properties make deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MidiCableOwnership(int SchemaVersion, Guid Association, string NameA, string NameB, string Phase);

[SupportedOSPlatform("windows")] public static partial class OwnedMidiCable
{
 static readonly JsonSerializerOptions Options = new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true};
 /// <summary>
 /// Rejects files over 4096 bytes before parsing, then pins every field to the one layout Save
 /// writes; anything else throws, so callers make no device change.
 /// </summary>
 public static MidiCableOwnership Read(string path){using var stream=File.OpenRead(path);if(stream.Length>4096)throw new IOException("Oversized MIDI ownership record.");var ownership=JsonSerializer.Deserialize<MidiCableOwnership>(stream,Options)??throw new IOException("Missing MIDI ownership record.");if(ownership.SchemaVersion!=1||ownership.Association==Guid.Empty||ownership.NameA!="Overpass TX"||ownership.NameB!="Overpass VRChat"||ownership.Phase is not ("pending" or "created" or "verified"))throw new IOException("Invalid MIDI ownership record; refusing device changes.");return ownership;}
 /// <summary>
 /// Writes a unique temp file beside the record, flushes it to disk, then replaces the record in
 /// one move; on failure the finally deletes the temp file and the old record stays.
 /// </summary>
 static void Save(string path,MidiCableOwnership value){var temp=path+"."+Guid.NewGuid().ToString("N")+".new";try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,value,Options);stream.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// The .lock sibling is opened with FileShare.None, so a second caller fails with a sharing
 /// violation while the returned stream is held.
 /// </summary>
 static FileStream Lock(string path){if(!Path.IsPathFullyQualified(path))throw new ArgumentException("Select an absolute MIDI ownership path.");Directory.CreateDirectory(Path.GetDirectoryName(path)!);return new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 public static async Task<object> CreateAndTest(string path,string? profilePath=null,bool restoreRecorded=false)
 {
  // The profile must not normalise to the record or its lock file, compared case-insensitively, or
  // saving it would overwrite one of them.
  if(profilePath is not null && (!Path.IsPathFullyQualified(profilePath) || string.Equals(Path.GetFullPath(path),Path.GetFullPath(profilePath),StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFullPath(path)+".lock",Path.GetFullPath(profilePath),StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("Use a separate absolute MIDI selection path, not the ownership record or its lock.");
  // A missing, false or non-boolean isRuntimeCreatableByApps on the loopback transport counts as
  // unavailable.
  using var held=Lock(path);using var service=new WindowsMidiService();var transports=service.Inspect();bool available=transports.EnumerateObject().Any(p=>Guid.TryParse(p.Name,out var id)&&id==WindowsMidiService.LoopbackId&&p.Value.TryGetProperty("isRuntimeCreatableByApps",out var value)&&value.ValueKind==JsonValueKind.True);if(!available)throw new IOException("Windows' built-in loopback is unavailable. No driver or preview was installed.");
  bool created=false;MidiCableOwnership owned;
  // An existing record must be verified. Without restoreRecorded the pair is only re-checked and
  // created stays false; with it, no Overpass-prefixed port may exist and the pair is recreated
  // under the recorded association.
  if(File.Exists(path)){owned=Read(path);if(owned.Phase!="verified")throw new IOException("Previous MIDI setup is incomplete. Remove only the recorded Overpass connection before retrying.");if(restoreRecorded){if(WinMmInput.List().Any(d=>d.Name.StartsWith("Overpass",StringComparison.Ordinal))||WinMmOutput.List().Any(d=>d.Name.StartsWith("Overpass",StringComparison.Ordinal)))throw new IOException("Restore requires all recorded ports to be absent; use normal create-owned to verify existing ports.");var restoredResponse=service.Update(WindowsMidiService.CreatePayload(owned.Association,owned.NameA,owned.NameB));if(!restoredResponse.TryGetProperty("endpointA",out var endpointA)||string.IsNullOrWhiteSpace(endpointA.GetString())||!restoredResponse.TryGetProperty("endpointB",out var endpointB)||string.IsNullOrWhiteSpace(endpointB.GetString()))throw new IOException("Windows did not confirm the restored endpoints; original ownership retained.");created=true;}}
  else
  {
   if(restoreRecorded)throw new IOException("Restore requires the existing ownership receipt.");
   if(WinMmInput.List().Any(d=>d.Name.StartsWith("Overpass",StringComparison.Ordinal))||WinMmOutput.List().Any(d=>d.Name.StartsWith("Overpass",StringComparison.Ordinal)))throw new IOException("A Overpass-named port already exists without this ownership record. Refusing to adopt or replace it.");
   // Saving pending before Update leaves a record holding the association for Remove if Windows
   // fails or the process stops.
   owned=new(1,Guid.NewGuid(),"Overpass TX","Overpass VRChat","pending");Save(path,owned);var response=service.Update(WindowsMidiService.CreatePayload(owned.Association,owned.NameA,owned.NameB));
   if(!response.TryGetProperty("endpointA",out var endpointA)||string.IsNullOrWhiteSpace(endpointA.GetString())||!response.TryGetProperty("endpointB",out var endpointB)||string.IsNullOrWhiteSpace(endpointB.GetString()))throw new IOException("Windows did not confirm both endpoint IDs; ownership retained for explicit cleanup.");
   owned=owned with{Phase="created"};Save(path,owned);created=true;
  }
  // Up to 30 polls 100 ms apart, about three seconds; SingleOrDefault throws if a name matches
  // more than one device.
  WinMmInput.Device? incoming=null;WinMmOutput.Device? outgoing=null;for(int attempt=0;attempt<30;attempt++){incoming=WinMmInput.List().SingleOrDefault(d=>d.Name==owned.NameB);outgoing=WinMmOutput.List().SingleOrDefault(d=>d.Name==owned.NameA&&d.Technology==1);if(incoming is not null&&outgoing is not null)break;await Task.Delay(100);}
  if(incoming is null||outgoing is null)throw new IOException("Created/recorded MIDI endpoints are not visible as the expected WinMM input/output. Ownership retained; no success or second pair created.");
  // If Probe throws, the record keeps its previous phase.
  await MidiSetup.Probe(["probe","--output-id",outgoing.Id.ToString(),"--output-name",outgoing.Name,"--input-id",incoming.Id.ToString(),"--input-name",incoming.Name,"--confirm-dedicated"]);Save(path,owned with{Phase="verified"});
  if(profilePath is not null){var profile=new SetupProfile(1,"windows_builtin_loopback",SetupProfile.Key(incoming),SetupProfile.Key(outgoing),DateTimeOffset.UtcNow,owned.Association);profile.Resolve(WinMmInput.List(),WinMmOutput.List());profile.Save(profilePath);}
  return new{@event="owned_midi_cable_verified",created,association_id=owned.Association,input=incoming,output=outgoing,local_delivery_verified=true,vrchat_delivery_verified=false,provider="windows_builtin_loopback",driver_installed=false};
 }
 /// <summary>
 /// Only the built-in loopback provider has a record to read. Without a restore, the saved
 /// selection is resolved against current devices without probing, so local_delivery_verified is
 /// false.
 /// </summary>
 public static async Task<object> Ensure(string path,string profilePath){var profile=SetupProfile.Load(profilePath);var ownership=profile.Provider=="windows_builtin_loopback"?Read(path):null;if(MidiStartup.NeedsRestore(profile,ownership,WinMmInput.List(),WinMmOutput.List()))return await CreateAndTest(path,profilePath,true);var selection=profile.Resolve(WinMmInput.List(),WinMmOutput.List());return new{@event="owned_midi_cable_ready",created=false,input=selection.Input,output=selection.Output,local_delivery_verified=false,vrchat_delivery_verified=false};}
 /// <summary>
 /// The record is validated before Update and deleted only after Update returns; no record reports
 /// absent.
 /// </summary>
 public static object Remove(string path){using var held=Lock(path);if(!File.Exists(path))return new{@event="owned_midi_cable_absent"};var ownership=Read(path);using var service=new WindowsMidiService();service.Update(WindowsMidiService.RemovePayload(ownership.Association));File.Delete(path);return new{@event="owned_midi_cable_removed",association_id=ownership.Association,shared_driver_removed=false,settings_only_for_recorded_pair=true};}
}

/// <summary>
/// A packet is 18 control changes with status 0xBF and controllers 40 to 57 in order; field k is
/// the data byte at index 3k+2, message 0 must carry 0x54 and message 17 the checksum.
/// </summary>
public static class ParameterPacket
{
 /// <summary>
 /// Joins the data bytes of messages start+1 to start+count as little-endian 7-bit groups; with
 /// p[5]=1 and p[8]=2, Read(p,0,2) is 1+(2&lt;&lt;7)=257.
 /// </summary>
 public static int Read(byte[] p,int start,int count){int value=0;for(int i=0;i<count;i++)value|=p[5+(start+i)*3]<<(7*i);return value;}
 public static int Validate(byte[] p,int pair,int previous)
 {
  if(p.Length!=54)throw new InvalidDataException("Invalid parameter packet length.");int sum=0;
  // The checksum is the sum of the data bytes of messages 0 to 16, modulo 128.
  for(int i=0;i<18;i++){if(p[i*3]!=0xBF||p[i*3+1]!=40+i||p[i*3+2]>0x7F)throw new InvalidDataException("Invalid parameter CC framing.");if(i<17)sum=(sum+p[i*3+2])&0x7F;}
  // Message 9 selects the slot kind, so at most one flag below can be true.
  bool common=p[29]==0&&Read(p,4,4)>0&&p[38]<=1;
  bool range=p[29]==10&&Read(p,4,4)>0&&p[32]<=7&&p[35]<=1&&p[38]==0;
  bool access=p[29]==1&&p[17]<16&&p[20]<=24&&(p[20]==0?p[38]<=48:p[38]<=15);
  bool place=p[29]==2&&p[17]<5;
  bool contact=p[29]==7&&p[17]<9;
  bool radial=p[29]==8&&Read(p,4,4)>0&&p[32]<=7&&p[35]==0&&p[38]<=1;
  bool bool2=p[29]==9&&Read(p,4,4)>0&&p[32]<=16&&p[38]<=15&&(p[32]==16?p[35]==0:(p[38]&8)==0);
  bool proximity=p[29]==3&&p[17]<=1&&p[20]<=100&&p[23]<=1&&p[26]<=1&&p[38]<=0x3F;
  bool toggle=p[29]==5&&Read(p,4,4)>0&&p[32]<=2&&p[35]==0&&p[38]==0;
  // With p[32]=4, p[35] may be 0 to 3 or exactly 32.
  bool state=p[29]==6&&Read(p,4,4)>0&&p[32]>=1&&p[32]<=32&&(p[35]==32||p[35]<p[32])&&p[38]<=3;
  bool action=p[29]==4&&Read(p,4,2)>0&&p[23]<=24&&(p[23]==0?p[26]<=7&&p[38]==0:(p[26]==0||p[26]>=32)&&(p[32]==0||p[32]>=32)&&(p[35]==0||p[35]>=32)&&(p[38]==0||p[38]>=32));
  // Place subtype 4 and contact subtype 8 also need zero low five bits in p[26] and zero p[32],
  // p[35] and p[38].
  if(place&&p[17]==4)place=(p[26]&31)==0&&p[32]==0&&p[35]==0&&p[38]==0;
  if(contact&&p[17]==8)contact=(p[26]&31)==0&&p[32]==0&&p[35]==0&&p[38]==0;
  if(p[2]!=0x54||sum!=p[53]||Read(p,0,4)!=pair||(!common&&!access&&!place&&!contact&&!proximity&&!action&&!toggle&&!state&&!radial&&!bool2&&!range))throw new InvalidDataException("Invalid parameter pairing, slot or checksum.");
  // Messages 13 to 16 hold the sequence; callers feed the returned value back as previous.
  int sequence=Read(p,12,4);if(sequence<=previous)throw new InvalidDataException("Parameter sequence must increase.");return sequence;
 }
 public static byte[] Unavailable(byte[] p)
 {
  // Clears message 12 on a copy; 268435455, the most four 7-bit groups hold, cannot be
  // incremented.
  byte[] clone=p.ToArray();int sequence=Read(p,12,4);if(sequence==(1<<28)-1)throw new InvalidDataException("Parameter sequence exhausted.");sequence++;clone[38]=0;
  // For example, sequence 128 is stored as 0, 1, 0, 0.
  for(int i=0;i<4;i++)clone[41+i*3]=(byte)((sequence>>(7*i))&0x7F);
  // Recomputed last because message 12 and the sequence bytes both feed the checksum.
  int sum=0;for(int i=0;i<17;i++)sum=(sum+clone[i*3+2])&0x7F;clone[53]=(byte)sum;return clone;
 }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record MidiPortKey(string Name,ushort Manufacturer,ushort Product,uint DriverVersion);
