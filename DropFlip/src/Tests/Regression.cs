/*
 * Runs an end-to-end self-test against a car folder and returns 0 if every check passes or 1 at
 * the first failure. It scans the folder and checks that the scan left it unchanged, then checks
 * event roles, geometry and the spatial handoff JSON. It then saves and reloads a session with an
 * edited event, and drives the external receiver to validate and open handoffs. Last it opens the
 * main form hidden and checks its painting and menus. Each check records a PASS line, and
 * results.txt in the test-results folder gets those lines either way, plus the exception text on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using DropFlip.Domain;
using DropFlip.Services;
using DropFlip.UI;
namespace DropFlip.Tests
{
    internal static class Regression
    {
        public static int Run(string[] args)
        {
            // The folder is the argument that follows "--self-test"; if that flag is absent or is
            // the last argument, the fixed default path is used.
            string root = args.SkipWhile(x => x != "--self-test").Skip(1).FirstOrDefault() ?? "D:\\DROPFLIP\\specimen";
            // Every file the suite writes goes under this folder next to the executable, so the
            // scanned car folder is never a write target here.
            string resultsDirectory = Path.Combine(AppContext.BaseDirectory, "test-results");
            Directory.CreateDirectory(resultsDirectory);
            var messages = new List<string>();
            // Pass throws on the first false condition, so later checks never run; the outer catch
            // then records the exception after the PASS lines gathered so far.
            void Pass(bool condition, string name) { if (!condition) throw new Exception("FAIL: " + name); messages.Add("PASS: " + name); }
            // Builds one sorted line per file (relative path, size, last-write ticks), so any
            // added, removed, resized or rewritten file changes the string.
            string FileSignature() => string.Join("\n", Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order().Select(file => Path.GetRelativePath(root, file) + "|" + new FileInfo(file).Length + "|" + File.GetLastWriteTimeUtc(file).Ticks));
            try
            {
                var before = FileSignature();
                CarProfile car = new Scanner().Scan(root);
                // Comparing signatures taken before and after Scan proves the scan wrote nothing
                // into the source folder.
                Pass(FileSignature() == before, "Scan leaves the source car unchanged");
                Pass(car.ImagePath is not null && File.Exists(car.ImagePath), "Car preview is discovered");
                // Box is drawn on a throwaway 40x40 bitmap; if it throws, the exception skips the
                // following Pass and fails the suite.
                using (Bitmap preview = new(40, 40))
                using (Graphics graphics = Graphics.FromImage(preview))
                    UI.Design.Box(graphics, new RectangleF(1, 1, 20, 20), Color.Black);
                Pass(true, "Square UI panels render without rounded-corner exceptions");
                // These counts are fixed to the specimen car: the 19 events split as 5 movable, 3
                // automatic and 11 shared.
                Pass(car.Events.Count == 19, "Hoonicorn inventory has 19 actual events");
                Pass(car.Events.All(e => e.Resolved), "All 19 GUIDs resolve in the actual bank");
                Pass(car.Events.Count(e => e.Role == SoundRole.MovableSpatial) == 5, "Five Movable recommendations");
                Pass(car.Events.Count(e => e.Role == SoundRole.AutomaticPositional) == 3, "Three Automatic recommendations");
                Pass(car.Events.Count(e => e.Role == SoundRole.SharedDefault) == 11, "Eleven Shared recommendations");
                // Prepare writes the handoff files under test-results/handoff; the same handoff is
                // reused later for receiver validation and launch.
                SpatialHandoff handoff = SpatialBridge.Prepare(car, Path.Combine(resultsDirectory, "handoff"));
                using (JsonDocument spatialDocument = JsonDocument.Parse(File.ReadAllText(handoff.SpatialProfilePath)))
                {
                    var rootElement = spatialDocument.RootElement;
                    Pass(rootElement.GetProperty("PresetVersion").GetInt32() == 1 && rootElement.GetProperty("CarModel").GetString() == "specimen", "Spatial 0.9.7 profile contract");
                    // Stems is a JSON object keyed by event GUID, so its property count must equal
                    // the number of scanned events.
                    Pass(rootElement.GetProperty("Stems").EnumerateObject().Count() == car.Events.Count, "Spatial handoff retains GUID-keyed settings for every discovered event");
                    Pass(rootElement.GetProperty("AutomaticAnchors").GetArrayLength() == 4, "Spatial handoff contains four wheel anchors");
                    Pass(rootElement.GetProperty("SharedEvents").GetArrayLength() == 11, "Spatial handoff retains eleven Shared/Default events");
                    Pass(rootElement.GetProperty("EventContracts").GetArrayLength() == 19, "Spatial handoff retains complete discovered inventory");
                    JsonElement[] contracts = rootElement.GetProperty("EventContracts").EnumerateArray().ToArray();
                    Pass(contracts.All(x => x.GetProperty("Playback").GetString() == "SharedDefault"), "Discovered metadata does not guess native activation");
                    // Even the names that come out automatic by role must still carry
                    // SharedDefault playback in their contracts.
                    Pass(contracts.Where(x => new[] { "skid_ext", "skid_int", "wheel" }.Contains(x.GetProperty("Name").GetString())).All(x => x.GetProperty("Playback").GetString() == "SharedDefault"), "Automatic recommendations without independent control retain safe Shared/Default playback");
                    Pass(Math.Abs(rootElement.GetProperty("Geometry").GetProperty("Wheelbase").GetDouble() - 2.765) < .001, "Spatial handoff retains car geometry");
                }
                // Reloading the DropFlip profile written beside the spatial profile shows that the
                // handoff keeps all 19 events.
                Pass(Profiles.Load(handoff.DropFlipProfilePath).Events.Count == 19, "Handoff retains the complete DropFlip profile");
                Pass(car.Events.All(e => e.Playback == PlaybackStrategy.SharedDefault), "No unverified runtime activation");
                SoundEvent engine = car.Events.Single(e => e.Name == "engine_ext");
                using (PreviewPlayer preview = new(headless: true))
                {
                    // Only GAME_CONTROLLED parameters are passed in, each set to its discovered
                    // default, before rpms and throttle are changed and Update is called.
                    preview.Play(engine, engine.Parameters.Where(x => x.Type == "GAME_CONTROLLED").ToDictionary(x => x.Name, x => x.Default));
                    preview.SetParameter("rpms", 2500); preview.SetParameter("throttle", .65f); preview.Update();
                    Pass(preview.IsPlaying && preview.ActiveId == engine.Id, "Authentic FMOD event preview and discovered controls");
                    preview.Stop();
                }
                Pass(engine.Parameters.Any(x => x.Name == "rpms" && x.Maximum == 20000), "Real exterior RPM parameter range");
                Pass(car.Events.Single(e => e.Name == "engine_int").Parameters.Any(x => x.Name == "rpms" && x.Maximum == 15000), "Distinct interior RPM range");
                Pass(car.Events.Where(e => e.Name.StartsWith("skid_")).All(e => e.Capability == ControlCapability.NoGameParameters && e.Role == SoundRole.AutomaticPositional), "Skid classification separate from capability");
                // At least one event must have a path lookup other than "OK" yet still be
                // Resolved, so identity rests on the GUID alone.
                Pass(car.Events.Any(e => e.PathResult != "OK" && e.Resolved), "getPath failure does not invalidate GUID identity");
                Pass(Math.Abs(car.Geometry.Wheelbase!.Value - 2.765) < .001 && Math.Abs(car.Geometry.FrontTrack!.Value - 1.785) < .001, "Geometry regression");
                // Anchors() is called twice and must give four anchors, all with negative Z.
                Pass(car.Geometry.Anchors().Count == 4 && car.Geometry.Anchors().All(a => a.Z < 0), "Four locked ground anchors");
                var unknown = new SoundEvent { Id = Guid.NewGuid(), Name = "bespoke_unknown", Bank = "test.bank", Resolved = true };
                // Classify is static and takes the geometry as input, so the made-up events can be
                // classified without a scan.
                Scanner.Classify(unknown, car.Geometry);
                Pass(unknown.Role == SoundRole.SharedDefault, "Unknown event preserves normal mix");
                var missingGeometry = new SoundEvent { Id = Guid.NewGuid(), Name = "wheel", Bank = "test.bank", Resolved = true };
                // The same name against an empty Geometry must fall back to SharedDefault.
                Scanner.Classify(missingGeometry, new Geometry());
                Pass(missingGeometry.Role == SoundRole.SharedDefault, "Missing geometry cannot invent automatic positioning");
                var session = new Session(); session.Set(car);
                string savedPath = Path.Combine(resultsDirectory, "roundtrip.dropflip.json");
                // The first save gives a clean baseline; the role change and edit that follow must
                // set Dirty and raise the movable count from 5 to 6.
                session.Save(savedPath);
                Pass(!session.Dirty, "Saving clears dirty state");
                var horn = car.Events.Single(e => e.Name == "horn");
                session.SetRole(horn, SoundRole.MovableSpatial);
                // Edit takes X, Y, Z and a level in dB; the reload check reads back X 0.41, Z
                // -0.12 and level -3.
                session.Edit(horn, .41, -.27, -.12, -3);
                Pass(session.Dirty && car.Events.Count(e => e.Role == SoundRole.MovableSpatial) == 6, "Override updates shared state and counts");
                session.Save(savedPath);
                CarProfile reloaded = Profiles.Load(savedPath);
                var reloadedHorn = reloaded.Events.Single(e => e.Id == horn.Id);
                Pass(reloadedHorn.Role == SoundRole.MovableSpatial && reloadedHorn.X == .41 && reloadedHorn.Z == -.12 && reloadedHorn.LevelDb == -3, "Override and XYZ/level persist on reload");
                using (JsonDocument spatialDocument = JsonDocument.Parse(File.ReadAllText(SpatialBridge.Prepare(reloaded, Path.Combine(resultsDirectory, "override-handoff")).SpatialProfilePath)))
                {
                    var stem = spatialDocument.RootElement.GetProperty("Stems").GetProperty(horn.Id.ToString("D"));
                    // The saved X of 0.41 is expected to appear as 0.041 in the horn's stem,
                    // within 0.001.
                    Pass(stem.GetProperty("Role").GetString() == "MovableSpatial" && Math.Abs(stem.GetProperty("X").GetDouble() - .041) < .001, "User classification and metre-to-normalized position override survive GUID handoff");
                }
                Pass(reloaded.Events.Single(e => e.Id == engine.Id).Parameters.Count == engine.Parameters.Count, "Parameter contract survives serialization");
                string? receiver = SpatialBridge.FindReceiver();
                Pass(receiver is not null, "Compatible explicit-path Spatial receiver is detected");
                // The receiver's own executable is run; exit code 0 means accepted and 2 means
                // rejected. If the process is still running after 15 seconds, reading ExitCode
                // throws and the suite fails.
                int Validate(string candidate)
                {
                    var startInfo = new ProcessStartInfo(receiver!) { UseShellExecute = false };
                    startInfo.ArgumentList.Add("--validate-profile");
                    startInfo.ArgumentList.Add(candidate);
                    using var validation = Process.Start(startInfo)!;
                    validation.WaitForExit(15000);
                    return validation.ExitCode;
                }
                Pass(Validate(handoff.SpatialProfilePath) == 0, "Spatial receiver accepts valid Hoonicorn handoff");
                // Exit code 2 is expected for a path that does not exist, for a file holding just
                // "{", and for a file naming an unsupported schema.
                Pass(Validate(Path.Combine(resultsDirectory, "does-not-exist.json")) == 2, "Spatial receiver rejects nonexistent handoff");
                string malformed = Path.Combine(resultsDirectory, "malformed-handoff.json");
                File.WriteAllText(malformed, "{");
                Pass(Validate(malformed) == 2, "Spatial receiver rejects malformed handoff");
                string futureSchema = Path.Combine(resultsDirectory, "future-handoff.json");
                File.WriteAllText(futureSchema, "{\"DropFlipSchema\":\"dropflip.spatial-handoff/99\"}");
                Pass(Validate(futureSchema) == 2, "Spatial receiver rejects unsupported handoff schema");
                // A sentinel file in an isolated config folder lets the suite detect whether
                // launching the receiver rewrites existing configuration.
                string isolatedProfileRoot = Path.Combine(resultsDirectory, "isolated-localappdata");
                string calvaToConfig = Path.Combine(isolatedProfileRoot, "CalvaTo");
                Directory.CreateDirectory(calvaToConfig);
                File.WriteAllText(Path.Combine(calvaToConfig, "existing-config.sentinel"), "must remain unchanged");
                // Unlike the source-folder signature, this one includes each file's contents, so
                // any rewrite is caught even if size and time match.
                string calvaToSignature() => string.Join("\n", Directory.EnumerateFiles(calvaToConfig, "*", SearchOption.AllDirectories).Order().Select(x => Path.GetRelativePath(calvaToConfig, x) + "|" + File.ReadAllText(x)));
                string flipSignature = calvaToSignature();
                string? originalLocalAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                try
                {
                    // LOCALAPPDATA points at the isolated folder only for the launch and is put
                    // back in the finally block even if the launch check throws.
                    Environment.SetEnvironmentVariable("LOCALAPPDATA", isolatedProfileRoot);
                    using Process opened = SpatialBridge.Launch(handoff);
                    // Polls up to 80 times at 100 ms, about 8 seconds, until the process exits or
                    // its window title appears; Refresh is needed because Process caches
                    // MainWindowTitle.
                    for (int attempt = 0; attempt < 80 && !opened.HasExited && !opened.MainWindowTitle.Contains("CalvaTo Spatial", StringComparison.Ordinal); attempt++)
                    {
                        Thread.Sleep(100);
                        opened.Refresh();
                    }
                    Pass(!opened.HasExited && opened.MainWindowTitle.Contains("CalvaTo Spatial", StringComparison.Ordinal), "OPEN IN SPATIAL visibly opens imported car editor");
                    // Kill(true) ends the whole process tree so no receiver stays running after
                    // the check.
                    opened.Kill(true);
                    opened.WaitForExit(5000);
                }
                finally { Environment.SetEnvironmentVariable("LOCALAPPDATA", originalLocalAppData); }
                Pass(calvaToSignature() == flipSignature, "Opening DropFlip handoff does not overwrite existing CalvaTo configuration");
                // Profiles.Load must throw InvalidDataException for an unknown schema; any other
                // exception type escapes to the outer catch and fails the suite.
                string bad = Path.Combine(resultsDirectory, "invalid.json"); File.WriteAllText(bad, "{\"schema\":\"future/100\"}");
                bool rejected = false;
                try { Profiles.Load(bad); }
                catch (InvalidDataException) { rejected = true; }
                Pass(rejected, "Unsupported schema rejected");
                string manifest = Path.Combine(resultsDirectory, "GUIDs.txt");
                // The manifest has one line that is not a GUID and two lines with the same GUID,
                // so exactly one entry must come back.
                File.WriteAllText(manifest, "not a GUID\n{" + engine.Id + "} event:/cars/test/engine_ext\n{" + engine.Id + "} event:/duplicate");
                Pass(Scanner.ReadManifest(manifest).Count == 1, "Malformed and duplicate GUID lines handled safely");
                bool blocked = false;
                try
                {
                    // The horn is still MovableSpatial from the earlier override; asking for
                    // AutomaticPositional must throw InvalidOperationException.
                    session.SetRole(horn, SoundRole.AutomaticPositional);
                }
                catch (InvalidOperationException)
                {
                    blocked = true;
                }
                Pass(blocked, "Impossible automatic override is blocked");
                // The token is cancelled before Scan starts, so the scan must raise
                // OperationCanceledException rather than return a profile.
                var cancelled = new CancellationToken(true);
                bool cancelledResult = false;
                try { new Scanner().Scan(root, null, cancelled); }
                catch (OperationCanceledException) { cancelledResult = true; }
                Pass(cancelledResult, "Cancellation before analysis");
                Profiles.Serialize(reloaded);
                // Setting the reloaded profile together with its saved path makes the saved file
                // the clean baseline, so changing the role away and back again must leave Dirty
                // false.
                session.Set(reloaded, savedPath);
                session.SetRole(reloadedHorn, SoundRole.SharedDefault);
                session.SetRole(reloadedHorn, SoundRole.MovableSpatial);
                Pass(!session.Dirty, "Reverting classification restores clean state");
                // The form is shown with zero opacity and no taskbar entry so painting and menus
                // can run without a visible window.
                using (MainForm form = new((string?)null) { ShowInTaskbar = false, Opacity = 0 })
                {
                    form.Show();
                    form.VerifyWorkflowPainting(car, Path.Combine(resultsDirectory, "ui-captures"));
                    form.VerifyMenuLifecycle();
                    // DoEvents pumps the messages from Close before the using block disposes the
                    // form.
                    form.Close(); Application.DoEvents();
                }
                // These two Pass(true) calls record checks that passed only because the Verify
                // calls above returned without throwing.
                Pass(true, "Workflow renders at minimum, standard and large window sizes");
                Pass(true, "Role and filter menu lifetime remains valid after selection");
                // A fresh scan is serialized to analysis.json as a record of the analysis; the
                // suite has already passed by this point.
                File.WriteAllText(Path.Combine(resultsDirectory, "analysis.json"), Profiles.Serialize(new Scanner().Scan(root)));
                messages.Add("PASS: full regression suite");
                File.WriteAllLines(Path.Combine(resultsDirectory, "results.txt"), messages);
                return 0;
            }
            catch (Exception ex)
            {
                messages.Add(ex.ToString());
                File.WriteAllLines(Path.Combine(resultsDirectory, "results.txt"), messages);
                return 1;
            }
        }
    }
}
