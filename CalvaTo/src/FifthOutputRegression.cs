/*
 * Runs a regression of the five-output layout and writes a PASS line per check to
 * fifth-regression-results.txt, returning 0, or adds a FAIL line with the exception and returns 1.
 * It round-trips legacy settings plus a fifth output through SettingsStore, then round-trips
 * MainForm's private calibration snapshot type through JSON by reflection, then checks
 * CalibratedDelayProvider's silence padding. Checks run in order, and the first failure skips the
 * rest.
 */
using System.Text.Json;
using NAudio.Wave;

namespace CalvaTo;

internal static class FifthOutputRegression
{
    internal static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        try
        {
            var original = new UserSettings
            {
                MasterLevel=87,RearLevel=64,VerticalLevel=43,RearBalance=-12,
                OutputBuffer=20,LeftDelay=17,RightDelay=23,VerticalDelay=67,
                SourceDeviceId="old-front",LeftDeviceId="old-left",RightDeviceId="old-right",
                UnderseatDeviceId="old-lower",CalibrationSaved=true
            };
            // Settings holding only legacy fields are mapped to outputs and serialized here as the
            // baseline that the reloaded first four outputs must match in JSON.
            var legacyOutputs=SpeakerLayouts.FromSettings(original);
            string serializedOriginal=JsonSerializer.Serialize(legacyOutputs);
            var fifth=new PhysicalOutputSetting{Id="additional-1",Name="Fifth",EndpointId="fifth-device",
                GainPercent=37,DelayMs=83,Muted=true,Enabled=true,DefaultMix=DefaultMixRoute.Stereo};
            // Carries the same legacy values as original, plus a version-2 Outputs list that
            // appends the fifth output after the legacy ones.
            var updated=new UserSettings
            {
                LayoutVersion=2,
                Outputs=[..legacyOutputs,fifth],
                MasterLevel=original.MasterLevel,RearLevel=original.RearLevel,
                VerticalLevel=original.VerticalLevel,RearBalance=original.RearBalance,
                OutputBuffer=original.OutputBuffer,LeftDelay=original.LeftDelay,
                RightDelay=original.RightDelay,VerticalDelay=original.VerticalDelay,
                SourceDeviceId=original.SourceDeviceId,LeftDeviceId=original.LeftDeviceId,
                RightDeviceId=original.RightDeviceId,UnderseatDeviceId=original.UnderseatDeviceId,
                CalibrationSaved=true
            };
            string path=Path.Combine(directory,"five-settings.json");
            SettingsStore.SaveTo(path,updated);
            var reloaded=SettingsStore.LoadFrom(path);
            var reloadedOutputs=SpeakerLayouts.FromSettings(reloaded);
            Check(reloadedOutputs.Count==5,"five-output settings round trip",checks);
            // Comparing JSON means every serialized property of the first four outputs, in order,
            // must survive the save and load.
            Check(JsonSerializer.Serialize(reloadedOutputs.Take(4))==serializedOriginal,
                "original four output identities, gain, delay, mute and source role unchanged",checks);
            Check(reloadedOutputs[4].EndpointId=="fifth-device" &&
                  reloadedOutputs[4].GainPercent==37 &&
                  reloadedOutputs[4].DelayMs==83 && reloadedOutputs[4].Muted,
                "independent fifth device/level/delay/mute persist",checks);
            Check(reloaded.CaptureSourceDeviceId==null,
                "old settings retain legacy Front-as-source mode",checks);

            // CalibrationSnapshot is a non-public nested type, so it is reached by reflection; a
            // missing type or property ends in the catch as an exception rather than as a false
            // check.
            var snapshotType=typeof(MainForm).GetNestedType("CalibrationSnapshot",
                System.Reflection.BindingFlags.NonPublic)!;
            var oldCalibrationJson=JsonSerializer.Serialize(new {
                MasterLevel=87,RearLevel=64,RearBalance=-12,VerticalLevel=43,
                OutputBuffer=20,LeftDelay=17,RightDelay=23,VerticalDelay=67,
                SourceDeviceId="old-front",LeftDeviceId="old-left",
                RightDeviceId="old-right",UnderseatDeviceId="old-lower"});
            var oldCalibration=JsonSerializer.Deserialize(oldCalibrationJson,snapshotType)!;
            Check(snapshotType.GetProperty("Fifth")!.GetValue(oldCalibration)==null &&
                  snapshotType.GetProperty("CaptureSourceDeviceId")!.GetValue(oldCalibration)==null,
                "legacy calibration files do not manufacture fifth or separate-source settings",checks);
            using var oldJson=JsonDocument.Parse(JsonSerializer.Serialize(oldCalibration,snapshotType));
            using var originalJson=JsonDocument.Parse(oldCalibrationJson);
            // Each legacy field must reappear with the same text; GetProperty throws if the
            // re-serialized snapshot dropped a field, which also ends in the catch.
            Check(originalJson.RootElement.EnumerateObject().All(p=>oldJson.RootElement
                .GetProperty(p.Name).ToString()==p.Value.ToString()),
                "all legacy calibration fields survive unchanged",checks);
            // [..^1] cuts the legacy JSON's closing brace, so a Fifth object and
            // CaptureSourceDeviceId can be appended before the object is closed again.
            var newCalibrationJson=oldCalibrationJson[..^1]+
                ",\"Fifth\":{\"EndpointId\":\"fifth-device\",\"GainPercent\":37,\"DelayMs\":83," +
                "\"Muted\":true,\"Enabled\":true,\"Mix\":0}" +
                ",\"CaptureSourceDeviceId\":\"separate-source\"}";
            using var newJson=JsonDocument.Parse(JsonSerializer.Serialize(
                JsonSerializer.Deserialize(newCalibrationJson,snapshotType),snapshotType));
            var fifthJson=newJson.RootElement.GetProperty("Fifth");
            Check(fifthJson.GetProperty("GainPercent").GetInt32()==37 &&
                  fifthJson.GetProperty("DelayMs").GetInt32()==83 &&
                  fifthJson.GetProperty("Muted").GetBoolean() &&
                  fifthJson.GetProperty("EndpointId").GetString()=="fifth-device",
                "calibration snapshot includes fifth controls",checks);
            Check(newJson.RootElement.GetProperty("CaptureSourceDeviceId").GetString()=="separate-source",
                "explicit stereo capture selection persists in calibration",checks);

            // ReadFully makes reads past the queued samples return zero-filled bytes rather than a
            // short count.
            var single=new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(1000,2))
            {ReadFully=true};
            float[] input={0.3f,0.7f,0.2f,0.6f,0.1f,0.5f,0.4f,0.8f};
            // Eight floats make four stereo frames; BlockCopy keeps their exact bits, so the exact
            // float comparisons below hold.
            byte[] inputBytes=new byte[input.Length*4]; Buffer.BlockCopy(input,0,inputBytes,0,inputBytes.Length);
            single.AddSamples(inputBytes,0,inputBytes.Length);
            var delay=new CalibratedDelayProvider(single,3);
            byte[] first=new byte[16],second=new byte[16];
            delay.Read(first,0,first.Length); delay.Read(second,0,second.Length);
            // Each 16-byte read holds two float stereo frames. The check expects two silent
            // frames, then one more silent frame, then the first input frame 0.3/0.7 at byte
            // offsets 8 and 12, so three silent frames across the two reads.
            bool delayPass=first.All(b=>b==0) && second.Take(8).All(b=>b==0) &&
                BitConverter.ToSingle(second,8)==0.3f && BitConverter.ToSingle(second,12)==0.7f;
            Check(delayPass,"sample delay preserves exact L/R frame ordering across reads",checks);
            File.WriteAllLines(Path.Combine(directory,"fifth-regression-results.txt"),checks);
            return 0;
        }
        catch(Exception ex)
        {
            checks.Add("FAIL: "+ex);
            File.WriteAllLines(Path.Combine(directory,"fifth-regression-results.txt"),checks);
            return 1;
        }
    }
    private static void Check(bool pass,string label,List<string> checks)
    {
        if(!pass) throw new Exception(label);
        checks.Add("PASS: "+label);
    }
}
