/*
 * Reads car-authored audio parameter transforms from the car's extension INI, stores them on a
 * scanned profile, applies them at playback and checks that they are still current. Apply must run
 * first. It stores each matching transform per sound parameter. It moves sounds whose transform
 * text is not a parseable curve to Assetto playback, so Map never has to evaluate them.
 * VerifyCurrent re-reads the file and compares it with what Apply stored.
 */
using DropFlip.Compatibility;
using DropFlip.Domain;

namespace DropFlip.Services;
public static class AudioMappings
{
    /// <summary>
    /// Keeps only keys that start with the AUDIO_PARAMETER_TRANSFORM/ prefix, matched
    /// case-insensitively.
    /// </summary>
    public static Dictionary<string, string> Read(string source)
      => Scanner.ReadIni(Path.Combine(source, "extension", "ext_config.ini"))
        .Where(x => x.Key.StartsWith("AUDIO_PARAMETER_TRANSFORM/", StringComparison.OrdinalIgnoreCase))
        .ToDictionary(x => x.Key, x => x.Value);
    public static void Apply(CarProfile profile)
    {
        foreach (var item in Read(profile.Source)) profile.AcContext["extension/" + item.Key] = item.Value;
        foreach (var sound in profile.Events)
            foreach (var parameter in sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED"))
                if (profile.AcContext.TryGetValue("extension/AUDIO_PARAMETER_TRANSFORM/" + sound.Name.ToUpperInvariant() + "_" + parameter.Name.ToUpperInvariant(), out var value))
                {
                    // The transform is stored even when it cannot be parsed, so VerifyCurrent
                    // still treats this parameter as scanned.
                    sound.AudioParameterMappings[parameter.Name] = value;
                    if (AudioParameterCurve.TryParse(value, out _)) sound.Evidence += " Car-authored " + parameter.Name + " conversion retained for playback.";
                    else { sound.Role = sound.SuggestedRole = SoundRole.KeepAssetto; profile.Warnings.Add(sound.Name + ": unsupported " + parameter.Name + " conversion; keep Assetto playback. Inline numeric curves are supported."); }
                }
    }
    /// <summary>
    /// Returns the input unchanged when no transform is stored, evaluates a parseable curve, and
    /// throws for a stored transform that cannot be parsed.
    /// </summary>
    public static float Map(SoundEvent sound, string parameter, float value)
        => !sound.AudioParameterMappings.TryGetValue(parameter, out var source)
           ? value
           : AudioParameterCurve.TryParse(source, out var curve)
           ? curve.Evaluate(value)
           : throw new InvalidDataException("Unsupported " + sound.Name + " / " + parameter + " conversion. Keep this sound in Assetto playback.");
    public static void VerifyCurrent(CarProfile profile)
    {
        foreach (var sound in profile.Events)
            foreach (var parameter in sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED"))
                if (Read(profile.Source).GetValueOrDefault("AUDIO_PARAMETER_TRANSFORM/" + sound.Name.ToUpperInvariant() + "_" + parameter.Name.ToUpperInvariant()) != sound.AudioParameterMappings.GetValueOrDefault(parameter.Name))
                    throw new InvalidDataException("Car audio configuration changed or was not scanned. Rescan this car before Spatial handoff.");
    }
}
