namespace CalvaTo;

/// <summary>V7.5 system master contract. A fake IEndpointVolume stands
/// in for the source device: a Scalar the test drives like Windows'
/// flyout, settable exactly like the device itself. Proves, without
/// audio hardware: one bidirectional law, TONE at the level Windows
/// applies, no stacking, and a dead endpoint that never throws.</summary>
static class V7SystemMasterTest
{
    /// <summary>Stateful fake for the IEndpointVolume abstraction:
    /// the knob sets Scalar the way SetMasterVolumeLevelScalar would,
    /// Windows moves it the way the flyout would, and Dead turns every
    /// touch into a COMException like an invalidated device.</summary>
    sealed class FakeVolume : IEndpointVolume, IDisposable
    {
        /// <summary>
        /// The test sets these public members directly. Only writes made through the interface pass
        /// Alive and are counted in Sets, so Sets counts the master's writes alone.
        /// </summary>
        public float Scalar { get; set; } = 0.3f;
        public int Sets;
        public bool Dead;

        /// <summary>
        /// This curve is not linear in Scalar, so any gain that used the knob percent would fail
        /// the dB checks. 0.3 gives about -16.7 dB, a gain of about 0.146 rather than 0.3. Zero
        /// maps to -96 dB.
        /// </summary>
        public float Db => Scalar <= 0f
            ? -96.0f
            : (float)(20.0 * Math.Log10(Scalar)) * 1.6f;
        public bool Mute { get; set; }
        public bool HardwareVolume { get; set; }

        void Alive()
        {
            // A failing COM call surfaces as a COMException carrying an HRESULT, and that is what
            // the master has to survive here.
            if (Dead)
                throw new System.Runtime.InteropServices.COMException(
                    "device invalidated", unchecked((int)0x88890004));
        }

        float IEndpointVolume.Scalar
        {
            get { Alive(); return Scalar; }
            set { Alive(); Scalar = value; Sets++; }
        }

        float IEndpointVolume.Db
        {
            get { Alive(); return Db; }
        }

        bool IEndpointVolume.Mute
        {
            get { Alive(); return Mute; }
        }

        bool IEndpointVolume.HardwareVolume
        {
            get { Alive(); return HardwareVolume; }
        }

        public void Dispose()
        {
        }
    }

    internal static int Run(string outDir)
    {
        void Pump(int ms)
        {
            // Windows Forms timers are message-loop driven, and the real
            // app runs Application.Run. A bare test thread has none, so
            // the tick would never fire; the loop is pumped here instead.
            long until = Environment.TickCount64 + ms;
            while (Environment.TickCount64 < until)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        int pass = 0, fail = 0;
        void Ok(string name, bool ok, string detail = "")
        {
            lines.Add((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
            if (ok) pass++; else fail++;
        }

        using var host = new System.Windows.Forms.Form { ShowInTaskbar = false, Opacity = 0 };
        var knob = new System.Windows.Forms.TrackBar { Minimum = 0, Maximum = 100, Value = 50 };
        host.Controls.Add(knob);

        // The -1 sentinel tells "never set" apart from null (V6 law) and from 0 (muted).
        float? routerMaster = -1f;  // sentinel
        int gainCalls = 0;
        using var master = new V7SystemMaster(knob,
            g => routerMaster = g,
            () => gainCalls++);

        // Unbound master must keep the V6 law exactly.
        Ok("unbound: V6 law (knob percent, linear)",
            Math.Abs(master.RoutedGain - 0.5f) < 1e-6 && Math.Abs(master.LoopbackGain - 0.5f) < 1e-6,
            "");

        // Bind: the knob takes the source's volume, and writes back nothing
        // that Windows didn't ask us about.
        var fake = new FakeVolume { Scalar = 0.30f };  // 30% in the flyout
        master.Bind(fake);
        Ok("on bind the knob shows Windows' volume (Windows wins, CalvaTo's saved 50 does not overwrite it)",
            knob.Value == 30 && fake.Sets == 0,
            $"knob {knob.Value}, sets {fake.Sets}");
        Ok("software volume: router master is 1 (the loopback copy is already turned down)",
            routerMaster.GetValueOrDefault() == 1f,
            $"{routerMaster}");

        float want = (float)Math.Pow(10.0, fake.Db / 20f);
        Ok("extra-speaker tone gain = the source's level in dB as a linear gain",
            Math.Abs(master.RoutedGain - want) < 1e-6,
            $"{master.RoutedGain:0.0000}");

        // Knob -> endpoint (user turns the source knob).
        knob.Value = 70;
        Pump(50);
        Ok("turning the knob sets Windows' volume",
            Math.Abs(fake.Scalar - 0.70f) < 1e-6 && fake.Sets == 1,
            $"{fake.Scalar}");
        Ok("...and the gains are re-applied live (no restart)",
            gainCalls > 0 && routerMaster.GetValueOrDefault() == 1f);

        // Endpoint -> knob (Windows flyout / keyboard / TV remote).
        Pump(500);                  // past our own-set settle window
        fake.Scalar = 0.22f;
        Pump(300);
        Ok("a Windows volume change made elsewhere moves the knob",
            knob.Value == 22,
            $"knob {knob.Value}");
        Ok("...without CalvaTo writing it back (no fighting)",
            fake.Sets == 1,
            $"sets {fake.Sets}");

        // Sub-step wobble must not nudge Windows (no write every 100 ms).
        fake.Scalar = 0.503f;
        Pump(300);
        Ok("a sub-step change does not nudge Windows",
            fake.Sets == 1 && knob.Value == 50,
            $"knob {knob.Value} sets {fake.Sets}");

        // Mute silences CalvaTo's copies and every tone.
        fake.Mute = true;
        Pump(300);
        Ok("mute silences CalvaTo's copies and extra-speaker tones",
            routerMaster == 0f && master.RoutedGain == 0f,
            $"{routerMaster}");
        fake.Mute = false;
        Pump(300);
        Ok("unmute restores them",
            routerMaster.GetValueOrDefault() == 1f && master.RoutedGain > 0f);

        // Hardware volume: the loopback copy is taken at full level, so
        // CalvaTo applies Windows' dB to its copies itself.
        var hw = new FakeVolume { Scalar = 0.40f, HardwareVolume = true };
        master.Bind(hw);
        // With hardware volume, the router master must equal the dB value as a linear gain, not 1.
        float hwDb = (float)Math.Pow(10.0, hw.Db / 20f);
        Ok("hardware volume: CalvaTo applies the same level to its copies itself",
            routerMaster.HasValue && Math.Abs(routerMaster.Value - hwDb) < 1e-6 && knob.Value == 40,
            $"{routerMaster}");

        // Never throw: the endpoint dies mid-flight (exclusive-mode
        // playback, the board unplugged, the audio service restarting).
        // TONE and the copies keep the last good values, the knob stays
        // usable, and the source comes back on its own within the
        // backoff — CoreAudio is never restarted.
        var dying = new FakeVolume { Scalar = 0.60f };
        FakeVolume? second = null;  // what the next "re-enumeration" hands back
        int reopens = 0;
        master.Bind(dying, () => { reopens++; return second; });
        // This lets a tick run, so the last good gains come from the live device.
        Pump(150);
        float before = master.RoutedGain;
        dying.Dead = true;
        float during = float.NaN;
        bool threw = false;
        try { during = master.RoutedGain; _ = master.LoopbackGain; }
        catch { threw = true; }
        Ok("a dead link never throws: tone and copies keep the last good level",
            !threw && Math.Abs(during - before) < 1e-6,
            threw ? "threw" : $"{during:0.0000} vs {before:0.0000}");

        // While the link is down: the knob still works (user intent kept),
        // the tick keeps retrying, CoreAudio untouched.
        Pump(400);                 // a few backoffs
        Ok("while the device is gone CalvaTo keeps trying to reopen it (no crash)",
            reopens >= 1 && master.Bound,
            $"reopens {reopens}");
        // The move lands while the link is dead, so it is only remembered, not written.
        knob.Value = 35;
        Pump(50);
        second = new FakeVolume { Scalar = 0.60f };
        // 6000 ms outlasts the 5000 ms backoff cap.
        Pump(6000);                // ample for any backoff step (<= 5 s)
        Ok("it reconnects by itself once the device is back",
            reopens >= 2 && second.Sets >= 1,    // >=1: also pushes the knob intent
            $"reopens {reopens}, sets {second.Sets}");
        Ok("...and a knob turn made while it was down reaches Windows",
            Math.Abs(second.Scalar - 0.35f) < 1e-6 && knob.Value == 35,
            $"windows {second.Scalar}, knob {knob.Value}");
        second.Scalar = 0.18f;   // a keyboard/TV adjustment on the live device
        // This waits past the 400 ms window that follows the reconnect's own write.
        Pump(700);
        Ok("...then follows Windows again (keyboard, flyout, TV remote)",
            knob.Value == 18,
            $"knob {knob.Value}");
        knob.Value = 44;
        Pump(50);
        Ok("...and the knob moves the reopened device",
            Math.Abs(second.Scalar - 0.44f) < 1e-6, $"{second.Scalar}");

        // A source that FAILS to open at start (NULL): CalvaTo retries
        // until the device opens, instead of needing a drop-down pick.
        FakeVolume? late = null;
        int lateTries = 0;
        // Binding null with a reopen marks the bind pending, and the tick keeps retrying until the
        // device opens.
        master.Bind(null, () => { lateTries++; return late; });
        Pump(400);
        late = new FakeVolume { Scalar = 0.27f };   // 27% in the flyout
        Pump(6000);
        Ok("a source that fails to open at start is retried until it opens (Codex R1)",
            master.Bound && lateTries >= 2 && knob.Value == 27,
            $"tries {lateTries}, knob {knob.Value}, bound {master.Bound}");
        // ...and once live, the Windows percent reads exactly like any source.
        late.Scalar = 0.31f;
        Pump(700);
        Ok("...then follows Windows",
            knob.Value == 31, $"knob {knob.Value}");

        // Codex R2: a quiet source that dies BEFORE TONE first reads its
        // level must tone at the quiet level, never full blast.
        var deadQuiet = new FakeVolume { Scalar = 0.10f };
        float quietDb = (float)Math.Pow(10.0, deadQuiet.Db / 20f);
        // Apply at bind reads the gain while the device still answers, so the quiet level is what
        // survives its death.
        master.Bind(deadQuiet, null);              // no reconnect
        deadQuiet.Dead = true;                     // dies without one read
        float quietGain = master.RoutedGain;
        Ok("a quiet source that dies before TONE reads its level: TONE uses the quiet level, never full (Codex R2)",
            Math.Abs(quietGain - quietDb) < 1e-6,
            $"{quietGain:0.0000} vs {quietDb:0.0000}");

        // Codex R2: a NEW source that is dead on arrival must not tone at
        // the previous source's level either.
        var ghost = new FakeVolume { Scalar = 0.9f, Dead = true };
        // The first read throws, so the gains keep the zeros set at bind.
        master.Bind(ghost, null);
        float before2 = master.RoutedGain;
        Ok("a new source that is dead from the start: silent, not the previous source's level and not full (Codex R2)",
            before2 == 0f && master.LoopbackGain == 0f,
            $"routed {before2}, loopback {master.LoopbackGain}");

        // Null fits both Bind overloads, so the cast picks the IEndpointVolume one.
        master.Bind((IEndpointVolume?)null);
        Ok("no source device: V6's law again (router override cleared)",
            routerMaster is null && Math.Abs(master.RoutedGain - knob.Value / 100f) < 1e-6);

        // backend law holds without override (pure dB, no double pipe)
        var law = new AudioRouter();
        law.SetLevels(50, 100, 0, 100);
        // Without an override, a first level of 50 gives a master gain of 0.5.
        Ok("router: V6 master law without override",
            Math.Abs(law.MasterGainForTest - 0.5f) < 1e-6);
        law.SetMasterOverride(1.0f);
        law.SetLevels(20, 100, 0, 100);
        // A level of 20 would give 0.2, but the override of 1.0 holds.
        Ok("router: override wins over the knob percent (no double turn-down)",
            Math.Abs(law.MasterGainForTest - 1.0f) < 1e-6);
        law.SetMasterOverride(null);
        Ok("router: clearing the override returns to the knob percent",
            Math.Abs(law.MasterGainForTest - 0.2f) < 1e-6);

        lines.Insert(0, $"V7.5 system master self-test: {pass}/{pass + fail}");
        File.WriteAllLines(Path.Combine(outDir, "system-master-test.txt"), lines);
        // The exit code is 0 only when every check passed.
        return fail == 0 ? 0 : 1;
    }
}
