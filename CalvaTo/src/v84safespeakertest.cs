// CalvaTo V8.4 --safe-speaker-test: the first-run speaker level, with fake speakers only.
// No Windows volume level is read or written.
namespace CalvaTo;

internal static class V84SafeSpeakerTest
{
    internal static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        bool pass = true;
        void Check(string n, bool ok, string d = "") { pass &= ok; lines.Add((ok ? "PASS" : "FAIL") + "  " + n + (d == "" ? "" : "  (" + d + ")")); }

        // The remembered-speakers storage is swapped out for an in-memory one.
        var store = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int saves = 0;
        var realLoad = SafeSpeakerLevel.LoadDone;
        var realSave = SafeSpeakerLevel.SaveDone;
        // Load hands out a copy, so the store changes only through SaveDone.
        SafeSpeakerLevel.LoadDone = () => new HashSet<string>(store, StringComparer.OrdinalIgnoreCase);
        SafeSpeakerLevel.SaveDone = d => { store = new HashSet<string>(d, StringComparer.OrdinalIgnoreCase); saves++; };
        // The real storage delegates are restored in finally, so the rest of the process uses real
        // storage.
        try
        {
            // 1. a speaker that has never been used, at 80 %
            var cable = new Fake { Scalar = 0.8f };
            Check("1. New speaker at 80 % is turned down to 50 %", SafeSpeakerLevel.Apply("A", cable) && Math.Abs(cable.Scalar - 0.5f) < 0.001f,
                cable.Scalar.ToString("0.00"));
            // 2. below 50 % is never raised
            var headset = new Fake { Scalar = 0.3f };
            // Writes == 0 shows no write happened at all, not just a write of the same value.
            Check("2. New speaker at 30 % is never raised", !SafeSpeakerLevel.Apply("B", headset) && headset.Scalar == 0.3f && headset.Writes == 0,
                headset.Scalar.ToString("0.00"));
            // 3. exactly 50 % is left alone
            var line5 = new Fake { Scalar = 0.5f };
            // 50 % is the boundary: only levels above it are turned down.
            Check("3. Exactly 50 %: left alone", !SafeSpeakerLevel.Apply("C", line5) && line5.Writes == 0);
            // 4. a remembered speaker is left alone
            cable.Scalar = 0.9f; cable.Writes = 0;
            // B and C count as remembered even though their level was never changed.
            Check("4. Same speaker again (user raised it to 90 %): left alone, once per speaker",
                !SafeSpeakerLevel.Apply("a", cable) && cable.Scalar == 0.9f && cable.Writes == 0);
            // 5. A, B and C are remembered
            Check("5. Remembered: A, B, C stored", store.SetEquals(new[] { "A", "B", "C" }), string.Join(",", store));
            // 6. junk input
            Check("6. Empty device id ignored", !SafeSpeakerLevel.Apply("", new Fake { Scalar = 1f }));
        }
        finally { SafeSpeakerLevel.LoadDone = realLoad; SafeSpeakerLevel.SaveDone = realSave; }

        lines.Insert(0, $"CalvaTo {Program.AppVersion} --safe-speaker-test  {DateTime.Now:yyyy-MM-dd HH:mm:ss}  RESULT: " + (pass ? "PASS" : "FAIL")
            + "\nSilent: fake speakers only; no Windows volume read or written.\n");
        File.WriteAllLines(Path.Combine(outDir, "safe-speaker-test.txt"), lines);
        return pass ? 0 : 1;
    }

    sealed class Fake : IEndpointVolume
    {
        public float Scalar { get; set; }
        public int Writes;
        /// <summary>
        /// Only writes through the interface are counted. The test's own setup through the public
        /// property is not.
        /// </summary>
        float IEndpointVolume.Scalar { get => Scalar; set { Scalar = value; Writes++; } }
        public float Db => 0;
        public bool Mute => false;
        public bool HardwareVolume => false;
        public void Dispose() { }
    }
}
