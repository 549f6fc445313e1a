/*
 * Builds a CarProfile from an Assetto Corsa car folder. It normalises the chosen path to the car
 * folder, hashes its FMOD banks with SHA-256, and merges selected data INI files and ui_car.json
 * metadata. It then loads the banks into a silent FMOD Studio system to list events and their
 * parameters, and adds GUIDs.txt entries that no loaded bank contains as unresolved events when
 * their folder matches. Each event is classified by name and capability, the mapping and
 * runtime-contract steps run, and the profile must pass validation before it is returned.
 * ScanAsync lets one scan run at a time by passing it through a static semaphore, and
 * SourceProtection forwards to SourcePathGuard.
 */
using DropFlip.Domain;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DropFlip.Services;

public sealed class Scanner
{
    /// <summary>
    /// This semaphore is static, so all Scanner instances share its single slot. Only one ScanAsync
    /// call runs at a time in the process. A direct call to Scan does not use it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public async Task<CarProfile> ScanAsync(string input, IProgress<string>? progress, CancellationToken cancel)
    {
        // If cancellation happens while waiting, the exception is thrown before the try block, so
        // Release is not called for a slot that was never taken.
        await Gate.WaitAsync(cancel);
        try { return await Task.Run(() => Scan(input, progress, cancel), cancel); }
        finally { Gate.Release(); }
    }

    public CarProfile Scan(string input, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Stage is the checkpoint between phases: it checks for cancellation first, then reports
        // progress and writes a log entry.
        void Stage(string text) { cancellationToken.ThrowIfCancellationRequested(); progress?.Report(text); Log.Write("scan.stage", text); }
        Stage("Locating car folder");
        // Whitespace is trimmed, then surrounding quotes, so a pasted quoted path works. For
        // example, picking ".../mycar/sfx/mycar.bank" steps up to ".../mycar/sfx" and then to
        // ".../mycar".
        var selected = Path.GetFullPath(input.Trim().Trim('"'));
        if (File.Exists(selected)) selected = Path.GetDirectoryName(selected)!;
        if (Path.GetFileName(selected).Equals("sfx", StringComparison.OrdinalIgnoreCase)) selected = Path.GetDirectoryName(selected)!;
        if (!Directory.Exists(selected)) throw new InvalidDataException("That folder is unavailable. Choose an Assetto Corsa car folder.");
        var sfx = Path.Combine(selected, "sfx");
        if (!Directory.Exists(sfx)) throw new InvalidDataException("Choose the car folder or its sfx folder. Packaged archives must be extracted first.");
        // Strings banks and common.bank are excluded here because they are loaded separately as
        // shared metadata. Sorting fixes the order used for hashing, for loading, and for
        // banks[0], which is the placeholder bank for unresolved manifest events.
        var banks = Directory.GetFiles(sfx, "*.bank").Where(x => !x.EndsWith(".strings.bank", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(x).Equals("common.bank", StringComparison.OrdinalIgnoreCase)).Order().ToArray();
        if (banks.Length == 0) throw new InvalidDataException("No supported FMOD sound bank was found. Loose audio import is not supported in this alpha.");
        var p = new CarProfile { Source = selected, Name = Path.GetFileName(selected), BankBytes = banks.Sum(x => new FileInfo(x).Length) };
        foreach (var bank in banks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var stream = File.OpenRead(bank);
            // Fingerprints are keyed by path relative to the car folder. The duplicate check in
            // the load loop rebuilds the same key, so both places must compute it the same way.
            p.BankFingerprints[Path.GetRelativePath(selected, bank)] = Convert.ToHexString(SHA256.HashData(stream));
        }
        Stage("Reading Assetto Corsa data");
        // Each key gets the file's section name as a prefix. For example, WHEELBASE under [BASIC]
        // in suspensions.ini becomes "suspensions/BASIC/WHEELBASE". A missing file adds nothing.
        foreach (var section in new[] { "car", "suspensions", "drivetrain", "engine", "sounds", "electronics" })
            foreach (var (key, value) in ReadIni(Path.Combine(selected, "data", section + ".ini"))) p.AcContext[section + "/" + key] = value;
        var screenName = p.AcContext.GetValueOrDefault("car/INFO/SCREEN_NAME", "");
        // The display name is set in this order: folder name, then SCREEN_NAME if it is non-empty,
        // then the ui_car.json name if present.
        if (screenName.Length > 0) p.Name = screenName;
        // Number yields null for missing, unparseable or non-finite values. Geometry.Valid then
        // decides whether wheel placement is possible.
        p.Geometry = new Geometry { Wheelbase = Number(p.AcContext.GetValueOrDefault("suspensions/BASIC/WHEELBASE", "")), FrontTrack = Number(p.AcContext.GetValueOrDefault("suspensions/FRONT/TRACK", "")), RearTrack = Number(p.AcContext.GetValueOrDefault("suspensions/REAR/TRACK", "")) };
        if (!p.Geometry.Valid) p.Warnings.Add("Car geometry is incomplete. Automatic wheel placement is unavailable; affected sounds stay in the normal mix.");
        if (!Directory.Exists(Path.Combine(selected, "data"))) p.Warnings.Add("Unpacked AC data is unavailable. This alpha does not unpack data.acd.");
        var uiPath = Path.Combine(selected, "ui", "ui_car.json");
        if (File.Exists(uiPath)) try
        {
            using var ui = JsonDocument.Parse(File.ReadAllText(uiPath));
            // A JSON null name keeps the name already chosen.
            if (ui.RootElement.TryGetProperty("name", out var name)) p.Name = name.GetString() ?? p.Name;
            if (ui.RootElement.TryGetProperty("author", out var author)) p.Author = author.GetString() ?? "";
        }
        catch (JsonException) { p.Warnings.Add("The car's display metadata could not be read."); }
        p.ImagePath = FindPreview(selected);
        Stage("Reading GUID manifest");
        var manifest = ReadManifest(Path.Combine(sfx, "GUIDs.txt"));
        if (manifest.Count == 0) p.Warnings.Add("No usable GUID manifest. Event identities are being recovered directly from the bank.");
        Stage("Resolving FMOD events and parameters");
        FMOD.Studio.System? system = null;
        try
        {
            // Check throws on any result other than OK, which ends the scan. The finally block
            // below still releases the system.
            Check(FMOD.Studio.System.create(out system), "Create FMOD inspector");
            Check(system.getLowLevelSystem(out var core), "Access FMOD core");
            // NOSOUND output lets banks be inspected without an audio device.
            Check(core.setOutput(FMOD.OUTPUTTYPE.NOSOUND), "Configure silent analysis");
            Check(system.initialize(32, FMOD.Studio.INITFLAGS.NORMAL, FMOD.INITFLAGS.NORMAL, nint.Zero), "Initialize inspector");
            Check(DistanceFilterStub.Register(core, out _), "Register metadata compatibility DSP");
            foreach (var shared in new[] { "common.strings.bank", "common.bank" })
            {
                // The car's own shared bank is preferred, then the copy beside the application. If
                // neither exists, that bank is skipped without a warning.
                var sharedPath = Path.Combine(sfx, shared); var fallback = File.Exists(sharedPath) ? sharedPath : Path.Combine(AppContext.BaseDirectory, shared);
                if (File.Exists(fallback)) Check(system.loadBankFile(fallback, FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out _), "Load shared metadata");
            }
            foreach (var strings in Directory.GetFiles(sfx, "*.strings.bank").Where(p => !Path.GetFileName(p).Equals("common.strings.bank", StringComparison.OrdinalIgnoreCase))) Check(system.loadBankFile(strings, FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out _), "Load strings dependency");
            var events = new Dictionary<Guid, SoundEvent>();
            var loadedFingerprints = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bankPath in banks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Banks with identical bytes are loaded only once: the first in sorted order is
                // loaded, and each later copy is skipped with a warning.
                if (!loadedFingerprints.Add(p.BankFingerprints[Path.GetRelativePath(selected, bankPath)]))
                {
                    p.Warnings.Add(Path.GetFileName(bankPath) + ": identical bank bytes already inspected; alias retained as a dependency.");
                    continue;
                }
                var loadResult = system.loadBankFile(bankPath, FMOD.Studio.LOAD_BANK_FLAGS.NORMAL, out var bank);
                // A load failure is not fatal. The result is recorded under the bank's full path
                // and later reused as the ResolutionIssue text of manifest-only events.
                if (loadResult != FMOD.RESULT.OK) { p.BankLoadIssues[Path.GetFullPath(bankPath)] = loadResult.ToString(); p.Warnings.Add(Path.GetFileName(bankPath) + ": " + loadResult + "; manifest entries retained unresolved with native fallback."); continue; }
                Check(bank.getEventList(out var list), "Read event inventory");
                foreach (var desc in list)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Check(desc.getID(out var guid), "Read event identity");
                    var pathResult = desc.getPath(out var path);
                    // The manifest path takes priority. FMOD's own path is used only when the GUID
                    // is not in the manifest and getPath succeeded. Otherwise the path is empty
                    // and the name becomes "Unknown " plus the first 8 characters of the GUID.
                    var manifestPath = manifest.GetValueOrDefault(guid, pathResult == FMOD.RESULT.OK ? path : "");
                    var e = new SoundEvent { Id = guid, Name = string.IsNullOrEmpty(manifestPath) ? "Unknown " + guid.ToString()[..8] : manifestPath.Split('/').Last(), Path = manifestPath, Bank = bankPath, Resolved = true, PathResult = pathResult.ToString() };
                    if (desc.isOneshot(out var oneShot) == FMOD.RESULT.OK) e.OneShot = oneShot;
                    if (desc.is3D(out var is3D) == FMOD.RESULT.OK) e.Is3D = is3D;
                    if (desc.getLength(out var length) == FMOD.RESULT.OK) e.AuthoredLengthMs = length;
                    Check(desc.getParameterCount(out var count), "Read parameter count");
                    for (var index = 0; index < count; index++) { Check(desc.getParameterByIndex(index, out var parameter), "Read parameter"); e.Parameters.Add(new ParameterInfo(parameter.name, parameter.minimum, parameter.maximum, parameter.defaultValue, parameter.type.ToString())); }
                    // An event counts as controllable when at least one of its parameters is
                    // GAME_CONTROLLED.
                    e.Capability = e.Parameters.Any(x => x.Type == "GAME_CONTROLLED") ? ControlCapability.ParametersDiscovered : ControlCapability.NoGameParameters;
                    // When a GUID appears again, the first bank's event is kept but marked
                    // unresolved, and the later copy is discarded. Each extra occurrence adds a
                    // warning.
                    if (!events.TryAdd(guid, e)) { events[guid].Resolved = false; events[guid].ResolutionIssue = "GUID occurs in multiple supplied banks; ownership is ambiguous."; p.Warnings.Add(events[guid].ResolutionIssue + " " + guid); }
                }
            }
            // This collects the folder of each car event, so "event:/cars/mycar/engine_ext" gives
            // "event:/cars/mycar". Events with an empty path do not pass the prefix test.
            var resolvedFolders = events.Values.Where(e => e.Path.StartsWith("event:/cars/", StringComparison.OrdinalIgnoreCase)).Select(e => e.Path[..e.Path.LastIndexOf('/')]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            resolvedFolders.Add("event:/cars/" + Path.GetFileName(selected));
            // A manifest GUID missing from every loaded bank is kept only if its folder is one of
            // these folders. Manifest entries in any other folder are dropped.
            foreach (var (guid, path) in manifest) if (!events.ContainsKey(guid) && resolvedFolders.Contains(path[..path.LastIndexOf('/')])) { events[guid] = new SoundEvent { Id = guid, Name = path.Split('/').Last(), Path = path, Bank = banks[0], ResolutionIssue = p.BankLoadIssues.Count > 0 ? string.Join("; ", p.BankLoadIssues.Select(k => Path.GetFileName(k.Key) + ": " + k.Value)) : "GUID absent from loaded bank inventory" }; p.Warnings.Add("Manifest event " + path.Split('/').Last() + " did not resolve in the supplied banks; preserved as Shared/Default."); }
            p.Events = [.. events.Values];
        }
        catch (DllNotFoundException) { throw new InvalidDataException("The bundled FMOD inspector is missing. Reinstall the complete DropFlip folder."); }
        finally { system?.release(); }
        Stage("Classifying sounds and preparing profile");
        // Classification must happen before mappings and runtime-contract discovery, because those
        // steps read the roles and capabilities set here.
        foreach (var e in p.Events) Classify(e, p.Geometry);
        AudioMappings.Apply(p);
        p.RuntimeContract = RuntimeContracts.Discover(p);
        // Events are sorted by family rank, then by name. Names that are not listed share rank 10
        // and follow the known families in alphabetical order.
        p.Events = [.. p.Events.OrderBy(e => Order(e.Name)).ThenBy(e => e.Name)];
        if (p.Events.Any(e => e.Role == SoundRole.AutomaticPositional && e.Capability == ControlCapability.NoGameParameters)) p.Warnings.Add("Skid events are Automatic recommendations. Independent runtime control is unverified; their audio remains in the Shared/Default mix.");
        p.Warnings.Add("Discovered events can be attempted in offline audition. Discovery alone does not establish playability, correct content, lifecycle or parameter semantics; run the inventory audit for measured evidence.");
        var validation = p.Validate();
        // All validation messages are joined into one exception, so no profile is returned if any
        // check fails.
        if (validation.Count > 0) throw new InvalidDataException(string.Join(" ", validation));
        Stage("Analysis complete"); Log.Write("scan.complete", $"{p.Name}: {p.Events.Count} events; {p.Events.Count(e => e.Resolved)} resolved");
        return p;
    }

    /// <summary>
    /// Gives the display rank of the known event families. Any other name gets 10.
    /// </summary>
    public static int Order(string name) => name switch { "engine_ext" => 0, "engine_int" => 1, "transmission" => 2, "turbo" => 3, "wind" => 4, "wheel" => 5, "skid_ext" => 6, "skid_int" => 7, "backfire_ext" => 8, "backfire_int" => 9, _ => 10 };

    public static void Classify(SoundEvent e, Geometry geometry)
    {
        // Later rules overwrite earlier ones, so the last matching rule decides. For example, a
        // resolved "turbo" with a game-controlled parameter ends as MovableSpatial with Medium
        // confidence at Y=1, X=0.35.
        e.SuggestedRole = SoundRole.SharedDefault; e.Confidence = "Low";
        if (e.Resolved && new[] { "backfire_ext", "backfire_int", "bodywork", "door", "gear_ext", "gear_grind", "gear_int", "horn", "limiter", "tractioncontrol_ext", "tractioncontrol_int" }.Contains(e.Name)) { e.Confidence = "High"; e.Evidence = "Resolved authored effect retained in Shared/Default. Independent physical localisation is not assumed."; }
        e.Category = e.Name switch
        {
            "engine_ext" => "Engine / Exhaust", "engine_int" => "Engine (Interior)", "transmission" => "Transmission", "turbo" => "Turbo / Induction", "wind" => "Wind / Aero", "wheel" => "Tyre / Rolling",
            "skid_ext" => "Tyre Skid (Exterior)", "skid_int" => "Tyre Skid (Interior)", "backfire_ext" => "Backfire (Exterior)", "backfire_int" => "Backfire (Interior)", _ => "Other / Preserved",
        };
        if (e.Resolved && new[] { "engine_ext", "engine_int", "transmission", "turbo", "wind" }.Contains(e.Name) && e.Capability == ControlCapability.ParametersDiscovered)
        {
            e.SuggestedRole = SoundRole.MovableSpatial; e.Confidence = "Medium";
            e.Evidence = "Recognised event family and actual FMOD parameters. Placement is recommended; live parameter binding is not yet verified.";
            // "wind" is the only listed name left for the default arm, so it gets 1.55.
            e.Y = e.Name switch { "engine_ext" => -0.6, "engine_int" => 0.65, "transmission" => 0.1, "turbo" => 1, _ => 1.55 };
            e.X = e.Name == "turbo" ? .35 : 0;
        }
        // The regex matches whole underscore-separated tokens. "rear_exhaust" and "intake" match,
        // but "exhausts" does not.
        if (e.Resolved && e.OneShot == false && e.Capability == ControlCapability.ParametersDiscovered && Regex.IsMatch(e.Name, "(^|_)(intake|exhaust|supercharger|wastegate|motor)(_|$)", RegexOptions.IgnoreCase)) { e.SuggestedRole = SoundRole.MovableSpatial; e.Confidence = "Medium"; e.Category = "Authored mechanical source"; e.Evidence = "Source-family name, sustained FMOD lifecycle and discovered game controls support movable placement. Live binding still requires evidence."; }
        // AutomaticStrategy is set even when geometry is invalid. In that case the role stays
        // SharedDefault with Low confidence, unless an earlier rule changed it.
        if (e.Resolved && new[] { "skid_ext", "skid_int", "wheel" }.Contains(e.Name)) { e.AutomaticStrategy = "FourWheelGround"; if (geometry.Valid) { e.SuggestedRole = SoundRole.AutomaticPositional; e.Confidence = "Medium"; e.Evidence = "Known wheel-event family with measured AC geometry. Automatic is the intended role; current playback safely remains Shared/Default."; } }
        // Role is overwritten with the suggestion on every call, so reclassifying resets any
        // earlier Role.
        e.Role = e.SuggestedRole;
        // Every parameter gets a mapping note. Only game-controlled ones are marked as needing
        // runtime verification.
        foreach (var p in e.Parameters) e.ParameterMappings[p.Name] = p.Type == "GAME_CONTROLLED" ? "Unbound — runtime verification required" : "FMOD automatic";
    }

    public static Dictionary<Guid, string> ReadManifest(string file)
    {
        var result = new Dictionary<Guid, string>();
        if (!File.Exists(file)) return result;
        foreach (var line in File.ReadLines(file))
        {
            // Accepts lines of the form "{36-character GUID} event:/path" with optional
            // surrounding whitespace. Other lines are ignored, an empty GUID is rejected, and when
            // a GUID repeats the first entry is kept.
            var m = Regex.Match(line.Trim(), @"^\{([0-9a-fA-F-]{36})\}\s+(event:/\S+)\s*$");
            if (m.Success && Guid.TryParse(m.Groups[1].Value, out var guid) && guid != Guid.Empty) result.TryAdd(guid, m.Groups[2].Value);
        }
        return result;
    }

    private static string? FindPreview(string root)
    {
        // Checks ui/preview.jpg first, then a preview.jpg in the folder root.
        foreach (var candidate in new[] { Path.Combine(root, "ui", "preview.jpg"), Path.Combine(root, "preview.jpg") }) if (File.Exists(candidate)) return candidate;
        var skins = Path.Combine(root, "skins"); if (!Directory.Exists(skins)) return null;
        // Otherwise returns the first skin folder, in sorted order, that has a preview.jpg, or
        // null if none has one.
        return Directory.EnumerateDirectories(skins).Order().Select(path => Path.Combine(path, "preview.jpg")).FirstOrDefault(File.Exists);
    }

    public static Dictionary<string, string> ReadIni(string file)
    {
        // Keys are stored in upper case and looked up without regard to case.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); if (!File.Exists(file)) return values;
        var section = "";
        foreach (var raw in File.ReadLines(file))
        {
            // Text after ';' is removed. A key before any section header gets a bare "/" prefix, a
            // line starting with '=' is ignored, and a repeated key keeps its last value. For
            // example, "WHEELBASE = 2.55 ; m" under [BASIC] becomes "BASIC/WHEELBASE" = "2.55".
            var line = raw.Split(';', 2)[0].Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim().ToUpperInvariant();
            else if (line.IndexOf('=') is var i and > 0) values[section + "/" + line[..i].Trim().ToUpperInvariant()] = line[(i + 1)..].Trim();
        }
        return values;
    }

    /// <summary>
    /// Invariant culture makes "2.55" parse the same under any locale. NaN and infinities are
    /// turned into null.
    /// </summary>
    private static double? Number(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : null;
    private static void Check(FMOD.RESULT result, string action) { if (result != FMOD.RESULT.OK) throw new InvalidDataException(action + " failed (" + result + "). No source files were changed."); }
}

/// <summary>
/// Gives services access to the SourcePathGuard checks without changing them.
/// </summary>
public static class SourceProtection
{
    /// <summary>
    /// The protected roots are the car folder plus the folder of every event's bank, and the
    /// destination is checked against them.
    /// </summary>
    public static void EnsureOutput(CarProfile profile, string destination) => DropFlip.Compatibility.SourcePathGuard.EnsureOutside([profile.Source, .. profile.Events.Select(e => Path.GetDirectoryName(e.Bank)!)], destination);
    public static Dictionary<string, string> Snapshot(string source) => DropFlip.Compatibility.SourcePathGuard.Snapshot(source);
    public static string[] Changes(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after) => DropFlip.Compatibility.SourcePathGuard.Changes(before, after);
    public static string Hash(string path) => DropFlip.Compatibility.SourcePathGuard.Hash(path);
}
