/*
 * Describes each physical output of a speaker layout and turns a stereo sample pair into the pair
 * sent to that output. SpeakerLayouts.FromSettings yields normalized copies of the saved outputs,
 * or builds four fixed outputs from the older per-device settings when none are saved. Distribute
 * is the per-sample path. ChannelGains gives the same factors computed ahead of time, so routing a
 * pair with Mix and multiplying by them matches Distribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace CalvaTo;
using System.Text.Json.Serialization;

sealed class PhysicalOutputSetting
{
    /// <summary>
    /// A fresh GUID in 32-hex-digit form without hyphens, so each new output gets its own
    /// persistent Id; FromSettings rejects layouts where two Ids differ only by letter case.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string EndpointId { get; set; } = "DISABLED";
    public string Name { get; set; } = "Output";
    public string Role { get; set; } = "Additional";
    public string GroupId { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Muted { get; set; }
    public bool Isolated { get; set; }
    public bool IsSource { get; set; }
    internal bool DelayInProvider { get; set; }
    public int GainPercent { get; set; } = 100;
    public int DelayMs { get; set; }
    internal int OwnLevel { get; set; } = 100;
    public DefaultMixRoute DefaultMix { get; set; } = DefaultMixRoute.Mono;
    public float? X { get; set; }
    public float? Y { get; set; }
    public float? Z { get; set; }
    /// <summary>
    /// Left out of written JSON while it holds the enum's default value, and otherwise written by
    /// name rather than number.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault), JsonConverter(typeof(JsonStringEnumConverter))]
    public SpeakerLocation Location { get; set; }
    internal int Balance { get; set; }
    public PhysicalOutputSetting Copy() => (PhysicalOutputSetting)MemberwiseClone();
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id)) Id = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(Name)) Name = "Output";
        if (string.IsNullOrWhiteSpace(Role)) Role = "Additional";
        EndpointId ??= "DISABLED";
        // Out-of-range values are pulled to the nearest bound, e.g. GainPercent 150 becomes 100
        // and DelayMs -20 becomes 0; a whitespace EndpointId is kept, since only null is replaced.
        GainPercent = Math.Clamp(GainPercent, 0, 100); DelayMs = Math.Clamp(DelayMs, 0, 1000);
        // NaN or infinite coordinates become null, the same as an unset position.
        if (X is float xValue && !float.IsFinite(xValue)) X = null;
        if (Y is float yValue && !float.IsFinite(yValue)) Y = null;
        if (Z is float zValue && !float.IsFinite(zValue)) Z = null;
    }
}

static class SpeakerLayouts
{
    public const int CurrentVersion = 2;
    public static List<PhysicalOutputSetting> FromSettings(UserSettings settings)
    {
        // Layouts with a version above 2 are refused rather than read partly; versions up to 2
        // pass.
        if (settings.LayoutVersion > CurrentVersion)
            throw new InvalidDataException("This physical output layout was created by a newer CalvaTo version.");
        if (settings.Outputs is { Count: > 0 })
        {
            // Normalizing copies leaves the caller's settings unchanged, and blank Ids get fresh
            // GUIDs before the duplicate check, so they cannot clash.
            var copied = settings.Outputs.Select(x => x.Copy()).ToList();
            foreach (var output in copied) output.Normalize();
            if (copied.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != copied.Count)
                throw new InvalidDataException("The physical output layout contains duplicate persistent IDs.");
            return copied;
        }
        // A null or empty Outputs list falls back to the four-output legacy layout.
        return Legacy(settings);
    }

    public static List<PhysicalOutputSetting> Legacy(UserSettings settings)
    {
        // RearBalance moves level away from one rear side: positive values scale the left down,
        // negative the right. With RearBalance 50 and RearLevel 80, leftRearGain is 0.5, so Rear
        // Left gets 40 and Rear Right 80; with -50 the two swap.
        float leftRearGain = settings.RearBalance > 0 ? (100 - settings.RearBalance) / 100f : 1f,
              rightRearGain = settings.RearBalance < 0 ? (100 + settings.RearBalance) / 100f : 1f;
        // These outputs do not pass through Normalize, so MasterLevel and VerticalLevel are used
        // exactly as stored.
        List<PhysicalOutputSetting> list =
        [
            new() { Id = "front-stereo", EndpointId = settings.SourceDeviceId ?? "DISABLED", Name = "Front Stereo", Role = "Front", IsSource = true, DefaultMix = DefaultMixRoute.Stereo, GainPercent = settings.MasterLevel },
            new() { Id = "rear-left", EndpointId = settings.LeftDeviceId ?? "DISABLED", Name = "Rear Left", Role = "Rear Left", DefaultMix = DefaultMixRoute.Left, GainPercent = Math.Clamp((int)(settings.RearLevel * leftRearGain), 0, 100), DelayMs = settings.LeftDelay },
            new() { Id = "rear-right", EndpointId = settings.RightDeviceId ?? "DISABLED", Name = "Rear Right", Role = "Rear Right", DefaultMix = DefaultMixRoute.Right, GainPercent = Math.Clamp((int)(settings.RearLevel * rightRearGain), 0, 100), DelayMs = settings.RightDelay },
            new() { Id = "under", EndpointId = settings.UnderseatDeviceId ?? "DISABLED", Name = "Under", Role = "Under", DefaultMix = DefaultMixRoute.Mono, GainPercent = settings.VerticalLevel, DelayMs = settings.VerticalDelay, Z = -.5f }
        ];
        return list;
    }

    public static (float Left, float Right) Distribute(float left, float right, PhysicalOutputSetting output)
    {
        // Disabled or muted outputs give silence whatever the route.
        if (!output.Enabled || output.Muted) return (0f, 0f);
        float gain = Math.Clamp(output.GainPercent, 0, 100) / 100f;
        // For Mono with left 0.4, right 0.2 and GainPercent 50: (0.4 + 0.2) * 0.5 * 0.5 gives 0.15
        // on both channels. Any other route keeps the channels apart and scales each by gain times
        // its location bias.
        return output.DefaultMix switch
        {
            DefaultMixRoute.Left => (left * gain, left * gain),
            DefaultMixRoute.Right => (right * gain, right * gain),
            DefaultMixRoute.Mono => ((left + right) * .5f * gain, (left + right) * .5f * gain),
            _ => ApplyBias(left, right, gain, SpeakerLocations.ChannelBias(output.Location, output.Balance)),
        };
    }

    /// <summary>
    /// Routing without gain or bias; any route other than Left, Right or Mono passes the pair
    /// through unchanged.
    /// </summary>
    public static (float Left, float Right) Mix(float left, float right, DefaultMixRoute route) => route switch
    {
        DefaultMixRoute.Left => (left, left), DefaultMixRoute.Right => (right, right),
        DefaultMixRoute.Mono => ((left + right) * .5f, (left + right) * .5f), _ => (left, right),
    };

    /// <summary>Exposes the fixed hot-path factors used by <see cref="Distribute"/>.</summary>
    public static (float Left, float Right) ChannelGains(PhysicalOutputSetting output)
    {
        if (!output.Enabled || output.Muted) return (0f, 0f);
        float gain = Math.Clamp(output.GainPercent, 0, 100) / 100f;
        // These routes share one factor for both channels, which matches Distribute once the input
        // has been routed with Mix.
        if (output.DefaultMix is DefaultMixRoute.Left or DefaultMixRoute.Right or DefaultMixRoute.Mono) return (gain, gain);
        var bias = SpeakerLocations.ChannelBias(output.Location, output.Balance);
        return (gain * bias.Item1, gain * bias.Item2);
    }

    /// <summary>
    /// Shared by Distribute and matching the factors ChannelGains returns for the remaining routes.
    /// </summary>
    internal static (float Left, float Right) ApplyBias(float left, float right, float gain, (float, float) bias)
        => (left * gain * bias.Item1, right * gain * bias.Item2);
}
