/*
 * Opens the game launcher for a chosen car, from a fixed executable in Documents. When saved
 * presets exist, the newest one is copied into a new, uniquely named file under the state
 * directory with its CarId replaced. That file's path is then passed to the launcher as an escaped
 * URI argument. With no preset, the launcher opens without arguments, and the returned message
 * tells the user to pick the car.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DropFlip.Services;
namespace CalvaTo;
internal static class CarLaunch
{
    internal static string PreparePreset(string source, string destination, string carId)
    {
        // Throws when the root JSON is not an object. Every other property is kept as written.
        var preset = JsonNode.Parse(File.ReadAllText(source)) as JsonObject ?? throw new InvalidDataException("The Content Manager Quick Drive preset is not an object.");
        preset["CarId"] = carId;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.WriteAllText(destination, preset.ToJsonString());
        return destination;
    }
    internal static string Open(string carSource, string stateDirectory)
    {
        var carId = SpatialBridge.CarId(carSource);
        var manager = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Content Manager.exe");
        if (!File.Exists(manager)) throw new FileNotFoundException("Content Manager.exe was not found in Documents. Install or place Content Manager there to use this action.", manager);
        var presets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcTools Content Manager", "Presets", "Quick Drive");
        // Picks the newest preset by last write time, or null when the folder is missing or has no
        // presets.
        var saved = Directory.Exists(presets)
            ? Directory.EnumerateFiles(presets, "*.cmpreset").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        var start = new ProcessStartInfo(manager) { UseShellExecute = true };
        if (saved != null)
        {
            var requested = PreparePreset(saved, Path.Combine(stateDirectory, "Launch", $"{Guid.NewGuid():N}.cmpreset"), carId);
            start.ArgumentList.Add($"acmanager://race/quick?loadPreset=true&presetFile={Uri.EscapeDataString(requested)}");
        }
        Process.Start(start);
        return saved == null
            ? $"Content Manager opened. Select {carId}, then Drive; no saved Quick Drive preset was available."
            : $"Content Manager opened with {carId}. Your latest saved session settings are retained. Confirm the session, then Drive.";
    }
}
