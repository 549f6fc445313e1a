using System.Diagnostics;
using System.Text.Json;
using DropFlip.Compatibility;
using DropFlip.Domain;
using DropFlip.Services;

namespace Tests;

// DropFlip's car-scan jobs on the fixture car (tests/fixtures/specimen), run through the FMOD stand-in.
public class DropFlipCoreTests
{
    static readonly string Car = Path.Combine(AppContext.BaseDirectory, "fixtures", "specimen");

    static string Temp(string name) { var dir = Path.Combine(Path.GetTempPath(), "dropflip-core-" + name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    static void CopyCar(string to)
    {
        foreach (var file in Directory.GetFiles(Car, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(Car, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    [Fact]
    public void ScanFindsTheInventoryRolesAndGeometry()
    {
        var car = new Scanner().Scan(Car);
        Assert.Equal(19, car.Events.Count);
        Assert.All(car.Events, e => Assert.True(e.Resolved));
        Assert.Equal(5, car.Events.Count(e => e.Role == SoundRole.MovableSpatial));
        Assert.Equal(3, car.Events.Count(e => e.Role == SoundRole.AutomaticPositional));
        Assert.Equal(11, car.Events.Count(e => e.Role == SoundRole.SharedDefault));
        Assert.True(car.Geometry.Valid);
        Assert.Equal(new[] { "FL", "FR", "RL", "RR" }, car.Geometry.Anchors().Select(a => a.Id));
        Assert.All(car.Geometry.Anchors(), a => Assert.Equal(-.35, a.Z));
        // The event whose path lookup fails keeps its GUID identity and takes its name from GUIDs.txt.
        var unnamed = Assert.Single(car.Events, e => e.PathResult != "OK");
        Assert.Equal("gear_grind", unnamed.Name);
        Assert.Equal("Specimen", car.Name);
        Assert.True(File.Exists(car.ImagePath));
        Assert.Equal(15000, car.Events.Single(e => e.Name == "engine_int").Parameters.Single(p => p.Name == "rpms").Maximum);
        Assert.Empty(car.Validate());
    }

    [Fact]
    public void ScanRefusesACarWhoseOnlyBankIsUnreadable()
    {
        var dir = Temp("broken");
        Directory.CreateDirectory(Path.Combine(dir, "sfx"));
        Assert.Throws<InvalidDataException>(() => new Scanner().Scan(dir));
        File.WriteAllText(Path.Combine(dir, "sfx", "broken.bank"), "invalid bank");
        Assert.Throws<InvalidDataException>(() => new Scanner().Scan(dir));
        Assert.Throws<OperationCanceledException>(() => new Scanner().Scan(Car, cancellationToken: new CancellationToken(true)));
    }

    [Fact]
    public void PrepareWritesAHandoffWhoseStemsAndContractsNameTheEvents()
    {
        var car = new Scanner().Scan(Car);
        var handoff = SpatialBridge.Prepare(car, Temp("handoff"));
        Assert.Equal("specimen", handoff.CarId);
        using var document = JsonDocument.Parse(File.ReadAllText(handoff.SpatialProfilePath));
        var root = document.RootElement;
        Assert.Equal(car.Events.Select(e => e.Id.ToString("D")).OrderBy(x => x), root.GetProperty("Stems").EnumerateObject().Select(s => s.Name).OrderBy(x => x));
        Assert.Equal(car.Events.Select(e => e.Name).OrderBy(x => x), root.GetProperty("EventContracts").EnumerateArray().Select(c => c.GetProperty("Name").GetString()).OrderBy(x => x));
        Assert.Equal("MovableSpatial", root.GetProperty("Stems").GetProperty(car.Events.Single(e => e.Name == "engine_ext").Id.ToString("D")).GetProperty("Role").GetString());
        Assert.Equal(4, root.GetProperty("AutomaticAnchors").GetArrayLength());
        Assert.Equal(11, root.GetProperty("SharedEvents").GetArrayLength());
        Assert.Equal(19, Profiles.Load(handoff.DropFlipProfilePath).Events.Count);
        // One event's bank folder is gone while the others' bank is there: the handoff is still written.
        car.Events[0].Bank = Path.Combine(Temp("moved"), "gone", "specimen.bank");
        Assert.Equal("specimen", SpatialBridge.Prepare(car, Temp("handoff-moved")).CarId);
    }

    [Fact]
    public void ProbeFillsSemanticsAndReuseRefusesAChangedBank()
    {
        var probed = new Scanner().Scan(Car);
        ParameterProbe.Run(probed);
        Assert.All(probed.Events, e => Assert.NotEmpty(e.Semantics));
        foreach (var e in probed.Events) foreach (var s in e.Semantics.Where(s => s.GameControlled))
        {
            Assert.All(ParameterProbe.Values(e.Parameters.Single(p => p.Name == s.ParameterName)), v => Assert.Contains(s.Observations, o => o.Requested == v));
            Assert.All(s.Observations, o => Assert.True(o.Results["start"] == "OK" && o.Rms > 1e-3, e.Name + "/" + s.ParameterName));
        }
        Assert.All(probed.Events.SelectMany(e => e.Semantics).Where(s => s.ParameterName == "rpms"), s => Assert.Contains(s.Observations, o => o.Context == "AC operating context" && o.Requested == 7500));
        Assert.Equal("Output level rises with the value", probed.Events.Single(e => e.Name == "engine_ext").Semantics.Single(s => s.ParameterName == "rpms").InferredSemantics);
        Assert.True(ParameterProbe.Reuse(new Scanner().Scan(Car), probed));

        var copy = Temp("changed-bank");
        CopyCar(copy = Path.Combine(copy, "specimen"));
        File.AppendAllText(Path.Combine(copy, "sfx", "specimen.bank"), "\n");
        var changed = new Scanner().Scan(copy);
        var before = Profiles.Serialize(changed);
        Assert.False(ParameterProbe.Reuse(changed, probed));
        Assert.Equal(before, Profiles.Serialize(changed));
        Assert.Throws<OperationCanceledException>(() => ParameterProbe.Run(changed, null, new CancellationToken(true)));
    }

    [Fact]
    public void InventoryAuditCompletesAndLeavesTheSourceUnchanged()
    {
        var car = new Scanner().Scan(Car);
        var output = Temp("audit");
        var evidence = InventoryAudit.Run(car, output, null, default, 150);
        Assert.True(evidence.Complete);
        Assert.True(evidence.SourceUnchanged);
        Assert.All(evidence.Events, e => Assert.True(e.Status is AuditionStatus.ObservedCore or AuditionStatus.ObservedSpatialized, e.Name + ": " + e.Status));
        Assert.Empty(evidence.ContentReviewFlags);
        Assert.True(File.Exists(Path.Combine(output, "inventory-evidence.json")));
    }

    [Fact]
    public void SourcePathGuardRefusesOutputInsideTheCarFolder()
    {
        var car = new Scanner().Scan(Car);
        Assert.Throws<InvalidDataException>(() => SourceProtection.EnsureOutput(car, Path.Combine(Car, "out")));
        Assert.Throws<InvalidDataException>(() => SourceProtection.EnsureOutput(car, Path.Combine(Car, "sfx", "..", "profile.json")));
        Assert.Throws<InvalidDataException>(() => Profiles.Save(car, Path.Combine(Car, "sfx", "specimen.dropflip.json")));
        var output = Temp("guard");
        SourceProtection.EnsureOutput(car, Path.Combine(output, "profile.json"));
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // A symlinked folder and a hard link that lead back into the car are refused too.
            Process.Start("ln", $"-s \"{Car}\" \"{Path.Combine(output, "source-link")}\"")!.WaitForExit();
            Process.Start("ln", $"\"{Path.Combine(Car, "data", "car.ini")}\" \"{Path.Combine(output, "hardlink.json")}\"")!.WaitForExit();
            Assert.Throws<InvalidDataException>(() => SourceProtection.EnsureOutput(car, Path.Combine(output, "source-link", "new", "profile.json")));
            Assert.Throws<InvalidDataException>(() => SourceProtection.EnsureOutput(car, Path.Combine(output, "hardlink.json")));
        }
        var before = SourcePathGuard.Snapshot(Car);
        Assert.Equal(SourcePathGuard.Hash(Path.Combine(Car, "sfx", "specimen.bank")), before[Path.Combine("sfx", "specimen.bank")]);
        var changed = new Dictionary<string, string>(before) { ["added.txt"] = "00" };
        changed.Remove(Path.Combine("ui", "ui_car.json"));
        Assert.Equal(2, SourcePathGuard.Changes(before, changed).Length);
    }
}
