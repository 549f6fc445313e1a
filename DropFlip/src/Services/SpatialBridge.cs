/*
 * Turns a DropFlip car profile into a hand-off for an external Spatial receiver. Prepare validates
 * the profile, checks its audio mappings, refreshes the runtime contract and derives a car ID. It
 * then writes a Spatial profile JSON, with one stem per event, under a profiles folder inside the
 * destination, plus a copy of the DropFlip profile. Every output path goes through
 * SourceProtection.EnsureOutput before anything is written there. FindReceiver locates a
 * compatible receiver by its marker files, and Launch starts it with the written Spatial profile.
 */
namespace DropFlip.Services;
using DropFlip.Domain;using DropFlip.Compatibility;using System.Diagnostics;using System.Text;using System.Text.Json;
public sealed record SpatialHandoff(string CarId,string Directory,string SpatialProfilePath,string DropFlipProfilePath,string? ReceiverPath);
public static class SpatialBridge{
 /// <summary>
 /// Nothing is written if validation reports errors (joined into one message) or if no event's bank
 /// file exists. The first bank that exists becomes the primary BankPath, so banks A (missing) and
 /// B (present) give B.
 /// </summary>
 public static SpatialHandoff Prepare(CarProfile profile,string destination){var errors=profile.Validate();if(errors.Count>0)throw new InvalidDataException(string.Join(" ",errors));AudioMappings.VerifyCurrent(profile);var runtime=RuntimeContracts.Refresh(profile);var id=CarId(profile.Source);var bank=profile.Events.Select(e=>e.Bank).FirstOrDefault(File.Exists)??throw new FileNotFoundException("No source FMOD bank is available for Spatial.");SourceProtection.EnsureOutput(profile,destination);var finalDir=Path.GetFullPath(destination);var profiles=Path.Combine(finalDir,"LocalAppData","CalvaTo","SpatialProfiles");SourceProtection.EnsureOutput(profile,profiles);Directory.CreateDirectory(profiles);
 // BankPaths holds each distinct event bank plus every *.strings.bank in the existing folders of
 // those banks, deduplicated ignoring case. Mappings are keyed by the event GUID in D format and
 // include only events that have any.
 var contract=new SpatialContract{
   CarModel=id,BankPath=bank,Geometry=profile.Geometry,
   AutomaticAnchors=profile.Geometry.Anchors(),
   BankPaths=profile.Events.Select(e=>e.Bank).Distinct(StringComparer.OrdinalIgnoreCase).Concat(profile.Events.Select(e=>Path.GetDirectoryName(e.Bank)!).Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists).SelectMany(d=>Directory.GetFiles(d,"*.strings.bank"))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
   RuntimeContract=runtime,
   AudioParameterMappings=profile.Events.Where(e=>e.AudioParameterMappings.Count>0).ToDictionary(e=>e.Id.ToString("D"),e=>e.AudioParameterMappings),SharedEvents=profile.Events.Where(e=>e.Role==SoundRole.SharedDefault).Select(e=>e.Name).ToArray(),
   EventContracts=profile.Events.Select(e=>(object)new{e.Id,e.Name,e.Path,e.Bank,Role=e.Role.ToString(),Capability=e.Capability.ToString(),Playback=HandoffPlayback(e),Automatic=e.AutomaticStrategy,Params=e.Parameters.Select(p=>new{p.Name,p.Minimum,p.Maximum,p.Default,p.Type})}).ToArray()};
 // Positions go from metres to normalized units as X/10 and -Y/10. Z is divided by 3 below zero
 // and by 5 otherwise, so -1.5 gives -0.5 and 2 gives 0.4; automatic positional events get a fixed
 // -0.35/3 instead. Level is the dB value as a linear percentage clamped to 0..100, with positive
 // dB also kept as extra gain. For example, -6 dB gives 50 and 0 extra gain, while +3 dB gives
 // 141, clamped to 100, with 3 extra. EQ bands are cloned so the stem does not share the profile's
 // array.
 foreach(var e in profile.Events)contract.Stems[e.Id.ToString("D")]=new(){DisplayName=Display(e.Name),EventName=e.Id.ToString("D"),Role=e.Role.ToString(),X=(float)(e.X/10),Y=(float)(-e.Y/10),Z=e.Role==SoundRole.AutomaticPositional?-.35f/3:(float)(e.Z/(e.Z<0?3:5)),Level=Math.Clamp((int)Math.Round(Math.Pow(10,e.LevelDb/20)*100),0,100),AdditionalGainDb=(float)Math.Max(0,e.LevelDb),Vertical=100,EqEnabled=e.EqEnabled,EqPreampDb=e.EqPreampDb,EqBandsDb=(float[])e.EqBandsDb.Clone()};
 // The file is named after the car ID, so a second Prepare for the same car in the same
 // destination replaces the earlier profile.
 var stem=Path.Combine(profiles,id+".json");SourceProtection.EnsureOutput(profile,stem);Atomic(stem,JsonSerializer.Serialize(contract,new JsonSerializerOptions{WriteIndented=true}));
 var df=Path.Combine(finalDir,id+".dropflip.json");SourceProtection.EnsureOutput(profile,df);Atomic(df,Profiles.Serialize(profile));
 // The mappings marker is required only when some event has mappings; a null ReceiverPath makes
 // Launch throw.
 return new(id,finalDir,stem,df,FindReceiver(profile.Events.Any(e=>e.AudioParameterMappings.Count>0)));}
 /// <summary>
 /// A candidate counts only if the executable exists and its folder holds the receiver,
 /// event-runtime and controls markers, plus the mappings marker when requested.
 /// </summary>
 public static string? FindReceiver(bool requiresMappings=false){bool Supports(string path)=>Compatible(path)&&File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"DropFlipEventRuntime.v1"))&&File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"DropFlipControls.v2"))&&(!requiresMappings||File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"DropFlipAudioMappings.v1")));
  string? env=Environment.GetEnvironmentVariable("CALVATO_SPATIAL_RUNTIME");if(!string.IsNullOrWhiteSpace(env)&&Supports(env))return Path.GetFullPath(env);
  // Each release folder's CURRENT file names the subfolder holding the executable; the first
  // supported one wins.
  foreach(var parent in new[]{Path.Combine(AppContext.BaseDirectory,"CalvaTo_Spatial_v5_SharedDefaultFix"),Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,"..","..","..","releases","CalvaTo_Spatial_v5_SharedDefaultFix")),Path.Combine(@"D:\DROPFLIP","releases","CalvaTo_Spatial_v5_SharedDefaultFix")}.Distinct(StringComparer.OrdinalIgnoreCase)){var marker=Path.Combine(parent,"CURRENT");if(File.Exists(marker)){var exe=Path.Combine(parent,File.ReadAllText(marker).Trim(),"CalvaTo.exe");if(Supports(exe))return exe;}}
  return null;}
 /// <summary>
 /// Runs the receiver's own executable from its own folder (Mono starts a managed .exe itself).
 /// </summary>
 public static Process Launch(SpatialHandoff handoff){var receiver=handoff.ReceiverPath??throw new FileNotFoundException("Compatible Spatial receiver not found.");var process=Process.Start(new ProcessStartInfo(receiver){WorkingDirectory=Path.GetDirectoryName(receiver)!,UseShellExecute=false,ArgumentList={"--profile",Path.GetFullPath(handoff.SpatialProfilePath)}});return process??throw new InvalidOperationException("Spatial did not start.");}
 private static bool Compatible(string path)=>File.Exists(path)&&File.Exists(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,"DropFlipSpatialReceiver.v1"));
 /// <summary>
 /// Lowercases the last folder name after trimming trailing separators; it must be 1 to 64 letters,
 /// digits, hyphens or underscores, so "My_Car-2/" gives "my_car-2" while a dotted name throws.
 /// </summary>
 public static string CarId(string source){var name=Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)).ToLowerInvariant();if(name.Length<1||name.Length>64||name.Any(c=>!(char.IsLetterOrDigit(c)||c=='-'||c=='_')))throw new InvalidDataException("The Assetto car folder name is not a compatible Spatial car ID.");return name;}
 /// <summary>
 /// "engine_ext" becomes "Engine Ext"; repeated separators leave no empty words.
 /// </summary>
 private static string Display(string name)=>string.Join(" ",name.Replace('_',' ').Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(x=>char.ToUpperInvariant(x[0])+x[1..]));
 private static string HandoffPlayback(SoundEvent e)=>"SharedDefault";
 private static string Role(SoundEvent e)=>e.Role==SoundRole.AutomaticPositional?"positional_effect":e.Name switch{"engine_ext"=>"exterior","engine_int"=>"engine","transmission"=>"drivetrain","turbo"=>"forced_induction","wind"=>"wind",_=>"custom"};
 /// <summary>
 /// The content goes to a uniquely named temporary file beside the target and then replaces it, so
 /// this method never leaves the target half-written; finally removes the leftover temporary file
 /// if the write or move failed.
 /// </summary>
 private static void Atomic(string path,string content){Directory.CreateDirectory(Path.GetDirectoryName(path)!);string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(tmp,content);File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
 private sealed class SpatialStem{public string DisplayName{get;set;}="";public string EventName{get;set;}="";public string Role{get;set;}="";public float X{get;set;}public float Y{get;set;}public float Z{get;set;}public int Level{get;set;}=100;public float AdditionalGainDb{get;set;}public int Vertical{get;set;}public bool Muted{get;set;}public bool Solo{get;set;}public bool EqEnabled{get;set;}public float EqPreampDb{get;set;}public float[] EqBandsDb{get;set;}=new float[10];}
 private sealed class SpatialContract{
   public EventRuntimeContract? RuntimeContract{get;set;}
   public int PresetVersion{get;set;}=1;public string CarModel{get;set;}="";public string BankPath{get;set;}="";public string[] BankPaths{get;set;}=Array.Empty<string>();
   public string CoordinateConversion{get;set;}="DropFlip metres to normalized Spatial: X/10, -Y/10, Z/(Z<0?3:5)";
   public int RearLeftDelayMs{get;set;}=50;public int RearRightDelayMs{get;set;}=50;public int UnderseatDelayMs{get;set;}=100;
   public Dictionary<string,SpatialStem> Stems{get;set;}=new(StringComparer.OrdinalIgnoreCase);
   public string DropFlipSchema{get;set;}="dropflip.spatial-handoff/1";
   public Geometry Geometry{get;set;}=new Geometry();public List<Anchor> AutomaticAnchors{get;set;}=new();
   public string[] SharedEvents{get;set;}=Array.Empty<string>();public object[] EventContracts{get;set;}=Array.Empty<object>();
   public Dictionary<string,Dictionary<string,string>> AudioParameterMappings{get;set;}=new();}
}
