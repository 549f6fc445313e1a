/*
 * Turns command-line arguments into one of several headless modes or a normal launch, and returns
 * the process exit code. Regression, audit and probe modes each take input and output paths from
 * positional arguments and return a status. Scan, audit and probe failures are caught and reported
 * as 1. With no recognised mode, error logging is wired up and the program hands off to a located
 * receiver, or shows guidance when none is found.
 */
using DropFlip;
using DropFlip.Domain;
using DropFlip.Services;
using DropFlip.Tests;
using System.Diagnostics;
using System.Text.Json;

namespace DropFlip;

internal static class Program
{
[STAThread]
private static int Main(string[] args)
{
ApplicationConfiguration.Initialize();
if (args.FirstOrDefault()=="--runtime-contract-test") return RuntimeContractRegression.Run(Path.GetFullPath(args[1]),Path.GetFullPath(args[2]));
// A fourth argument, when present, is a JSON evidence file attached to the scanned profile before
// preparation; the resulting profile path goes to standard output.
if (args.FirstOrDefault()=="--runtime-contract"){try{var p=new Scanner().Scan(args[1]);if(args.Length>3)p.RuntimeEvidence=JsonSerializer.Deserialize<DropFlip.Compatibility.RuntimeBehaviourEvidence>(File.ReadAllText(args[3]),Profiles.Json);Console.WriteLine(SpatialBridge.Prepare(p,Path.GetFullPath(args[2])).SpatialProfilePath);return 0;}catch(Exception ex){Console.Error.WriteLine(ex);return 1;}}
if (args.FirstOrDefault()=="--inventory-regression")return InventoryRegression.Run(Path.GetFullPath(args[1]),Path.GetFullPath(args[2]));
// Exit code 0 requires both a complete audit and an unchanged source, otherwise 2; progress is
// written to progress.txt inside the output folder.
if (args.FirstOrDefault()=="--inventory-audit"){try{var p=new Scanner().Scan(args[1]);var ev=InventoryAudit.Run(p,Path.GetFullPath(args[2]),new FileProgress(Path.Combine(Path.GetFullPath(args[2]),"progress.txt")),default,600);return ev.Complete&&ev.SourceUnchanged?0:2;}catch(Exception ex){Console.Error.WriteLine(ex);return 1;}}
if (args.FirstOrDefault()=="--prepare-car-checks") return AudioMappingRegression.Prepare(args);
if (args.Contains("--self-test")) return Regression.Run(args);
if (args.Contains("--acceptance")) return Acceptance.Run(args);
// Refinement loads an existing profile instead of scanning, and checks the output location before
// creating it or writing parameter-semantics.json.
if (args.Contains("--refine-probe")){try{int i=Array.IndexOf(args,"--refine-probe");var p=Profiles.Load(args[i+1]);SourceProtection.EnsureOutput(p,args[i+2]);Directory.CreateDirectory(args[i+2]);ParameterProbe.Run(p,new FileProgress(Path.Combine(args[i+2],"progress.txt")),refine:true);File.WriteAllText(Path.Combine(args[i+2],"parameter-semantics.json"),Profiles.Serialize(p));return 0;}catch(Exception ex){Log.Write("probe.refine.failed",ex.ToString());return 1;}}
if (args.Contains("--probe")){try{int i=Array.IndexOf(args,"--probe");var p=new Scanner().Scan(args[i+1]);SourceProtection.EnsureOutput(p,args[i+2]);ParameterProbe.Run(p);Directory.CreateDirectory(args[i+2]);File.WriteAllText(Path.Combine(args[i+2],"parameter-semantics.json"),Profiles.Serialize(p));return 0;}catch(Exception ex){Log.Write("probe.failed",ex.ToString());return 1;}}
// These handlers are installed only for the interactive path, after every command mode has already
// returned.
Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
Application.ThreadException += (_, e) => Log.Write("ui.error", e.Exception.ToString());
AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("process.fatal", e.ExceptionObject?.ToString() ?? "Unknown fatal error");
// Marking the exception observed keeps it from escalating after it is logged.
TaskScheduler.UnobservedTaskException += (_, e) => { Log.Write("task.error", e.Exception.ToString()); e.SetObserved(); };
Log.Write("application.start", "DropFlip 0.4 preview");
var d = SpatialBridge.FindReceiver();
if (d!=null) Process.Start(new ProcessStartInfo(d){UseShellExecute=true});
else MessageBox.Show("Open CalvaTo, then Spatial. Car loading and authoring belong in Spatial; DropFlip is available there as Dev Mode.","CalvaTo → Spatial → Dev Mode",MessageBoxButtons.OK,MessageBoxIcon.Information);
return 0;
}
}
