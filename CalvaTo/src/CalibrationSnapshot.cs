/*
 * Captures the calibration-related user settings as one immutable value that System.Text.Json can
 * serialize. FromSettings builds it from UserSettings. Unset left, right and underseat device IDs
 * become DisabledOutput. The outputs list is folded into a fifth-output calibration and an encoded
 * location string.
 */
using DropFlip;
using CalvaTo.Licensing;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;

namespace CalvaTo;

sealed partial class MainForm : Form
{
    /// <summary>
    /// The trailing parameters have defaults. FrontDelay and Locations are left out of written JSON
    /// when they are 0 or null.
    /// </summary>
    readonly record struct CalibrationSnapshot(
        int MasterLevel,
        int RearLevel,
        int RearBalance,
        int VerticalLevel,
        int OutputBuffer,
        int LeftDelay,
        int RightDelay,
        int VerticalDelay,
        string? SourceDeviceId,
        string? LeftDeviceId,
        string? RightDeviceId,
        string? UnderseatDeviceId,
        FifthCalibration? Fifth = null,
        string? CaptureSourceDeviceId = null,
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        int FrontDelay = 0,
        [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        string? Locations = null)
    {
        /// <summary>
        /// The fifth output is the first entry whose Id is none of the four fixed ids. If there is
        /// no such entry or Outputs is null, From receives null. Locations go to Encode in a fixed
        /// order: front-stereo, rear-left, rear-right, under, then the fifth. Each is default when
        /// its output is missing, so Encode always gets exactly five values.
        /// </summary>
        public static CalibrationSnapshot FromSettings(UserSettings settings) => new(
            settings.MasterLevel,
            settings.RearLevel,
            settings.RearBalance,
            settings.VerticalLevel,
            settings.OutputBuffer,
            settings.LeftDelay,
            settings.RightDelay,
            settings.VerticalDelay,
            settings.SourceDeviceId,
            settings.LeftDeviceId ?? DisabledOutput,
            settings.RightDeviceId ?? DisabledOutput,
            settings.UnderseatDeviceId ?? DisabledOutput,
            FifthCalibration.From(settings.Outputs?.FirstOrDefault(x => x.Id is not ("front-stereo" or "rear-left" or "rear-right" or "under"))),
            settings.CaptureSourceDeviceId,
            settings.FrontDelay,
            SpeakerLocations.Encode(new[] { "front-stereo", "rear-left", "rear-right", "under" }
                .Select(id => settings.Outputs?.FirstOrDefault(x => x.Id == id)?.Location ?? default)
                .Append(settings.Outputs?.FirstOrDefault(x => x.Id is not ("front-stereo" or "rear-left" or "rear-right" or "under"))?.Location ?? default)
                .ToArray()));
    }

    readonly partial record struct FifthCalibration;
}
