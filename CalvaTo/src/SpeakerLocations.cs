/*
 * Maps speaker locations to display labels, default mix routes and output levels, stores a per-row
 * list of locations as comma-separated text, and checks chosen locations for overlaps. The level
 * helpers first choose a base level from rear, vertical or own level, then cut the side opposite
 * the balance. Conflict finds duplicate locations and pair/single overlaps. RoutedConflict adds a
 * check for default rear rows that still play alongside a Rear Stereo Pair.
 */
namespace CalvaTo;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class SpeakerLocations
{
    /// <summary>
    /// Every enum value, in declaration order.
    /// </summary>
    public static readonly SpeakerLocation[] All = Enum.GetValues<SpeakerLocation>();
    /// <summary>
    /// Locations without a case here, such as Left, Right and Lower, are shown by their enum name.
    /// </summary>
    public static string Label(SpeakerLocation location) => location switch
    {
        SpeakerLocation.Original => "Original",
        SpeakerLocation.FrontStereoPair => "Front Stereo Pair",
        SpeakerLocation.FrontLeft => "Front Left",
        SpeakerLocation.RearLeft => "Rear Left",
        SpeakerLocation.FrontRight => "Front Right",
        SpeakerLocation.RearRight => "Rear Right",
        SpeakerLocation.RearStereoPair => "Rear Stereo Pair",
        _ => location.ToString()
    };
    /// <summary>
    /// Stereo pairs get Stereo, left-side and right-side locations get Left or Right, and
    /// everything else, including Original and Lower, gets Mono.
    /// </summary>
    public static DefaultMixRoute Mix(SpeakerLocation location) => location switch
    {
        SpeakerLocation.FrontStereoPair or SpeakerLocation.RearStereoPair => DefaultMixRoute.Stereo,
        SpeakerLocation.FrontLeft or SpeakerLocation.Left or SpeakerLocation.RearLeft => DefaultMixRoute.Left,
        SpeakerLocation.Right or SpeakerLocation.FrontRight or SpeakerLocation.RearRight => DefaultMixRoute.Right,
        _ => DefaultMixRoute.Mono
    };
    /// <summary>
    /// A positive balance scales the left side by (100 − balance)/100, and a negative balance
    /// scales the right side. Rear locations scale ownLevel by rearLevel, and Lower scales it by
    /// verticalLevel. For example, RearLeft with ownLevel 100, rearLevel 80 and balance 50 gives 80
    /// × 0.5 = 40. RearStereoPair gets no balance here. The result is truncated, then clamped to
    /// 0–100.
    /// </summary>
    public static int GainPercent(SpeakerLocation location, int rearLevel, int balance, int verticalLevel, int ownLevel = 100)
    {
        float left = balance > 0 ? (100 - balance) / 100f : 1f;
        float right = balance < 0 ? (100 + balance) / 100f : 1f;
        float value = ownLevel;
        if (location is SpeakerLocation.RearLeft or SpeakerLocation.RearRight or SpeakerLocation.RearStereoPair)
            value = ownLevel * rearLevel / 100f;
        if (location == SpeakerLocation.Lower) value = ownLevel * verticalLevel / 100f;
        if (location is SpeakerLocation.FrontLeft or SpeakerLocation.Left or SpeakerLocation.RearLeft) value *= left;
        if (location is SpeakerLocation.FrontRight or SpeakerLocation.Right or SpeakerLocation.RearRight) value *= right;
        return Math.Clamp((int)value, 0, 100);
    }
    /// <summary>
    /// The base level comes from the row ID rather than the location: rows "rear-left" and
    /// "rear-right" take rearLevel as is, "under" takes verticalLevel, and others take ownLevel.
    /// The side comes from the location, and for Original it comes from the row ID. For example,
    /// Original on "rear-right" with rearLevel 60 and balance −50 gives 30.
    /// </summary>
    public static int RowGainPercent(string rowId, SpeakerLocation location, int rearLevel, int balance, int verticalLevel, int ownLevel = 100)
    {
        float left = balance > 0 ? (100 - balance) / 100f : 1f;
        float right = balance < 0 ? (100 + balance) / 100f : 1f;
        float value = rowId is "rear-left" or "rear-right" ? rearLevel
            : rowId == "under" ? verticalLevel : ownLevel;
        int side = location is SpeakerLocation.FrontLeft or SpeakerLocation.Left or SpeakerLocation.RearLeft ? -1
            : location is SpeakerLocation.Right or SpeakerLocation.FrontRight or SpeakerLocation.RearRight ? 1
            : location == SpeakerLocation.Original ? (rowId == "rear-left" ? -1 : rowId == "rear-right" ? 1 : 0) : 0;
        if (side < 0) value *= left;
        if (side > 0) value *= right;
        return Math.Clamp((int)value, 0, 100);
    }
    /// <summary>
    /// Only a Rear Stereo Pair gets per-channel bias, with balance clamped to ±100. A balance of 50
    /// gives (0.5, 1).
    /// </summary>
    public static (float Left, float Right) ChannelBias(SpeakerLocation location, int balance)
    {
        if (location != SpeakerLocation.RearStereoPair) return (1, 1);
        balance = Math.Clamp(balance, -100, 100);
        return (balance > 0 ? (100 - balance) / 100f : 1, balance < 0 ? (100 + balance) / 100f : 1);
    }
    /// <summary>
    /// An all-Original list, or an empty one, encodes as null.
    /// </summary>
    public static string? Encode(IReadOnlyList<SpeakerLocation> rows) => rows.All(x => x == SpeakerLocation.Original) ? null : string.Join(",", rows);
    /// <summary>
    /// Always returns count entries. Missing, blank or unparseable entries stay at the enum's zero
    /// value, and extra entries are ignored. IsDefined rejects numeric strings that parse but match
    /// no member.
    /// </summary>
    public static SpeakerLocation[] Decode(string? text, int count)
    {
        var result = new SpeakerLocation[count];
        var values = (text ?? "").Split(',').Select(v => v.Trim()).ToArray();
        for (int i = 0; i < count && i < values.Length; i++)
            if (Enum.TryParse(values[i], out SpeakerLocation value) && Enum.IsDefined(value)) result[i] = value;
        return result;
    }
    /// <summary>
    /// Original is ignored, so any number of rows may stay Original. Only the first problem is
    /// reported, checking duplicates first, then the front pair, then the rear pair.
    /// </summary>
    public static string? Conflict(IEnumerable<SpeakerLocation> routed)
    {
        var values = routed.Where(x => x != SpeakerLocation.Original).ToList();
        if (values.GroupBy(x => x).FirstOrDefault(g => g.Count() > 1) is { } duplicate)
        {
            return "Two outputs are set to " + Label(duplicate.Key) + ". Each Location can be used once.";
        }
        if (values.Contains(SpeakerLocation.FrontStereoPair) &&
            values.Any(x => x is SpeakerLocation.FrontLeft or SpeakerLocation.FrontRight))
        {
            return "Front Stereo Pair already covers Front Left and Front Right. Use either the pair or the separate front speakers.";
        }
        if (values.Contains(SpeakerLocation.RearStereoPair) &&
            values.Any(x => x is SpeakerLocation.RearLeft or SpeakerLocation.RearRight))
        {
            return "Rear Stereo Pair already covers Rear Left and Rear Right. Use either the pair or the separate rear speakers.";
        }
        return null;
    }
    public static string? RoutedConflict(IEnumerable<PhysicalOutputSetting> routed)
    {
        var rows = routed.ToList();
        var ordinary = Conflict(rows.Select(x => x.Location));
        if (ordinary != null) return ordinary;
        if (!rows.Any(x => x.Location == SpeakerLocation.RearStereoPair)) return null;
        // A row with ID "rear-left" or "rear-right" still on Original keeps its default rear
        // speaker, which a Rear Stereo Pair already covers. "rear-left" is reported as channel 02
        // and "rear-right" as 03.
        var rear = rows.FirstOrDefault(x => x.Location == SpeakerLocation.Original &&
            x.Id is "rear-left" or "rear-right");
        return rear == null ? null :
            $"Rear Stereo Pair already plays rear left and right, but Channel {(rear.Id == "rear-left" ? "02" : "03")} still plays its default rear speaker too. " +
            $"Set Channel {(rear.Id == "rear-left" ? "02" : "03")}'s device to NONE, or choose a different Location for it.";
    }
}
