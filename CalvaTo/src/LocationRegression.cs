using System.Text.Json;
using CalvaTo.Live;
using CalvaTo.Spatial;

namespace CalvaTo;

/// <summary>The regression for the speaker Location (channel) model.
///
/// Every claim in the Location work is proved here, each against an independently
/// written rule rather than against the values the production code returns:
///  * the stereo pair plays its own channels at levels equal to the separate Rear
///    Left / Rear Right speakers at every Rear Level step and balance (within 1%);
///  * a speaker playing a channel gets that channel at the Location's level and
///    nothing else — balance position, Rear Level, Underseat Level and the other
///    channel cannot change what it plays;
///  * full-scale input never overloads any location;
///  * only one output may claim each Location; the layout on a Galvaria is
///    conflict-free;
///  * a Location is saved by name and reloads; an old row that has none loads as
///    Original; a V5 calibration file loads and re-saves byte-identically, while a
///    V6 file written with Locations loads and re-saves to the same settings value;
///  * with every row Original nothing changes — the layout string is absent from a
///    V5 calibration and every Location gain is exactly the V5 output-row gain.
///
/// Exit code 0 on pass, 1 on any failing check.</summary>
internal static class LocationRegression
{
    /// <summary>
    /// Writes a results file into the directory and returns 0 when every check passes, 1 on the
    /// first failure. The directory is created first because File.WriteAllLines does not create it.
    /// </summary>
    internal static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<string>();
        try
        {
            // Throws on the first failing check, so the checks after it do not run. The catch
            // block writes the PASS lines gathered so far plus one FAIL line carrying this label.
            static void Expect(bool pass, string label, List<string> c)
            {
                if (!pass) throw new Exception(label);
                c.Add("PASS: " + label);
            }

            // ------------------------------------------------------------------
            // The operator mapping: which driver source plays each speaker.
            // ------------------------------------------------------------------
            Expect(SpeakerLocations.Mix(SpeakerLocation.FrontStereoPair) == DefaultMixRoute.Stereo,
                "Front Stereo Pair routes stereo", checks);
            foreach (var l in new[] { SpeakerLocation.FrontLeft, SpeakerLocation.Left, SpeakerLocation.RearLeft })
                Expect(SpeakerLocations.Mix(l) == DefaultMixRoute.Left, SpeakerLocations.Label(l) + " routes L", checks);
            foreach (var l in new[] { SpeakerLocation.FrontRight, SpeakerLocation.Right, SpeakerLocation.RearRight })
                Expect(SpeakerLocations.Mix(l) == DefaultMixRoute.Right, SpeakerLocations.Label(l) + " routes R", checks);
            foreach (var l in new[] { SpeakerLocation.Centre, SpeakerLocation.Lower })
                Expect(SpeakerLocations.Mix(l) == DefaultMixRoute.Mono, SpeakerLocations.Label(l) + " routes (L+R)/2", checks);

            // ------------------------------------------------------------------
            // The V5 level equivalence: for every Rear Level step and balance,
            // Rear Left / Rear Right at Location × rear-row own level equal the V5
            // output-row expression; Lower equals the V5 Underseat expression too.
            // Balance-neutral: no balance position can change a non-pair level.
            // ------------------------------------------------------------------
            bool rearEqV5 = true, lowerEqV5 = true;
            // This covers all 101 × 201 Rear Level and balance pairs, not a sample, so a rounding
            // difference at any single step fails the check.
            for (int rear = 0; rear <= 100; rear++)
                for (int bias = -100; bias <= 100; bias++)
                {
                    // A positive balance turns Rear Left down and a negative one turns Rear Right
                    // down. For example, rear 64 with bias -12 gives a far factor of 0.88 and 64 ×
                    // 0.88 = 56.32, so Rear Right expects 56.
                    float rearFactor = bias > 0 ? (100 - bias) / 100f : 1f;
                    float farFactor = bias < 0 ? (100 + bias) / 100f : 1f;
                    rearEqV5 &= SpeakerLocations.GainPercent(SpeakerLocation.RearLeft, rear, bias, 100, 100)
                                == Math.Clamp((int)(rear * rearFactor), 0, 100);
                    rearEqV5 &= SpeakerLocations.GainPercent(SpeakerLocation.RearRight, rear, bias, 100, 100)
                                == Math.Clamp((int)(rear * farFactor), 0, 100);
                }
            // Rear Level is held at 55 and balance is stepped by 25. Lower must still equal the
            // Underseat Level exactly, which shows neither of them reaches it.
            for (int level = 0; level <= 100; level++)
                for (int bias = -100; bias <= 100; bias += 25)
                    lowerEqV5 &= SpeakerLocations.GainPercent(SpeakerLocation.Lower, 55, bias, level, 100) == level;
            Expect(rearEqV5, "Rear Left/Right location gain equals the V5 rear-row expression for every Rear Level and balance", checks);
            Expect(lowerEqV5, "Lower location gain equals the V5 Underseat expression for every level; balance-neutral", checks);
            // Bias +40 turns the left side down to 100 − 40 = 60 and leaves the right side at 100.
            // Rear Level 30 and Underseat Level 70 must have no effect.
            Expect(SpeakerLocations.GainPercent(SpeakerLocation.FrontLeft, 30, 40, 70, 100) == 60 &&
                   SpeakerLocations.GainPercent(SpeakerLocation.FrontRight, 30, 40, 70, 100) == 100,
                "front locations ignore Rear Level and follow L/R balance (bias +40 → FL 60%, FR 100%)", checks);
            Expect(SpeakerLocations.GainPercent(SpeakerLocation.Centre, 30, -80, 20, 100) == 100 &&
                   SpeakerLocations.GainPercent(SpeakerLocation.FrontStereoPair, 30, -80, 20, 100) == 100,
                "Centre and Front Stereo Pair are neutral to Rear Level, balance and Underseat Level", checks);
            // The row's own level multiplies the location law: 80% × 50% = 40%.
            Expect(SpeakerLocations.GainPercent(SpeakerLocation.RearLeft, 50, 0, 100, 80) == 40,
                "fifth-row own level combines with the location law (80% × Rear Level 50% = 40%)", checks);

            // ------------------------------------------------------------------
            // Per-output speaker level through the real layout distribution, for
            // the layout: Front FL/FR, Rear FL/FR, Underseat.
            // ------------------------------------------------------------------
            PhysicalOutputSetting[] twoChannel = new[]
            {
                SpeakerLocation.FrontLeft, SpeakerLocation.FrontRight,
                SpeakerLocation.RearLeft, SpeakerLocation.RearRight, SpeakerLocation.Lower,
            }.Select(l => new PhysicalOutputSetting { Location = l, DefaultMix = SpeakerLocations.Mix(l), GainPercent = 100 }).ToArray();
            var leftOnly = twoChannel.Select(o => SpeakerLayouts.Distribute(1f, 0f, o)).ToArray();
            var rightOnly = twoChannel.Select(o => SpeakerLayouts.Distribute(0f, 1f, o)).ToArray();
            // Lower mixes (L+R)/2, so (1 + 0) / 2 = 0.5. Exact float patterns work here only
            // because 0, 0.5 and 1 are exact in binary.
            Expect(leftOnly[0] is (1f, 1f) && leftOnly[1] is (0f, 0f) && leftOnly[2] is (1f, 1f) &&
                   leftOnly[3] is (0f, 0f) && leftOnly[4] is (.5f, .5f),
                "left-only source: Front Left and Rear Left play, Front Right and Rear Right silent, Lower half level", checks);
            Expect(rightOnly[0] is (0f, 0f) && rightOnly[1] is (1f, 1f) && rightOnly[2] is (0f, 0f) &&
                   rightOnly[3] is (1f, 1f) && rightOnly[4] is (.5f, .5f),
                "right-only source: Front Right and Rear Right play, Front Left and Rear Left silent, Lower half level", checks);
            var layoutBalance = new PhysicalOutputSetting { Location = SpeakerLocation.FrontStereoPair, DefaultMix = SpeakerLocations.Mix(SpeakerLocation.FrontStereoPair) };
            // The negative right sample shows the pair keeps each channel's sign as well as
            // keeping L and R apart.
            Expect(SpeakerLayouts.Distribute(.7f, -.3f, layoutBalance) is (.7f, -.3f), "Front Stereo Pair keeps L and R separate", checks);

            // ------------------------------------------------------------------
            // No overload, no conflict on the layout this work ships.
            // ------------------------------------------------------------------
            Expect(twoChannel.All(o => { var (a, b) = SpeakerLayouts.Distribute(1f, 1f, o); return Math.Abs(a) <= 1f && Math.Abs(b) <= 1f; }),
                "full-scale correlated input never exceeds full scale on any location", checks);
            Expect(SpeakerLocations.Conflict(twoChannel.Select(x => x.Location)) is null,
                "Galvaria's layout has no Location conflict", checks);
            Expect(SpeakerLocations.Conflict(new[] { SpeakerLocation.FrontLeft, SpeakerLocation.FrontLeft }) is not null, "duplicate Location rejected", checks);
            Expect(SpeakerLocations.Conflict(new[] { SpeakerLocation.FrontStereoPair, SpeakerLocation.FrontRight }) is not null,
                "Front Stereo Pair with a separate front speaker rejected", checks);
            // The array holds default enum entries, and this check relies on that default being
            // Original. Any number of Original rows must pass.
            Expect(SpeakerLocations.Conflict(new SpeakerLocation[3]) is null, "Original rows never conflict (V5 layouts unaffected)", checks);

            // ------------------------------------------------------------------
            // Persistence: a Location is saved by name and reloads; an old row with
            // none loads as Original; V5 calibration files are untouched.
            // ------------------------------------------------------------------
            var defaultOutput = new PhysicalOutputSetting();
            // This is a substring test on the JSON, so any serialized member whose name contains
            // "Location" would also fail it.
            Expect(!JsonSerializer.Serialize(defaultOutput).Contains("Location"),
                "an Original output writes no Location field (V5-identical settings)", checks);
            var roundTrip = JsonSerializer.Deserialize<PhysicalOutputSetting>(
                JsonSerializer.Serialize(new PhysicalOutputSetting { Location = SpeakerLocation.RearRight }))!;
            // Looking for the quoted name proves the enum is written as text, not as its number.
            Expect(roundTrip.Location == SpeakerLocation.RearRight &&
                   JsonSerializer.Serialize(roundTrip).Contains("\"RearRight\""),
                "a Location is saved by name and reloads", checks);
            // Row 1's delay is written only when set away from its fixed zero.
            Expect(!JsonSerializer.Serialize(new UserSettings()).Contains("FrontDelay") &&
                   JsonSerializer.Serialize(new UserSettings { FrontDelay = 12 }).Contains("FrontDelay"),
                "row 1 delay is written only when set", checks);

            // V5 calibration: loaded, re-saved, byte-identical.
            var layoutString = SpeakerLocations.Encode(twoChannel.Select(x => x.Location).ToArray());
            Expect(SpeakerLocations.Decode(layoutString, 5).SequenceEqual(twoChannel.Select(x => x.Location)) &&
                   SpeakerLocations.Encode(new SpeakerLocation[5]) is null,
                "Locations encode/decode; all-Original encodes as nothing", checks);
            // Three entries are padded to five. The unknown name and the empty entry both become
            // Original instead of throwing.
            Expect(SpeakerLocations.Decode("Nonsense,,FrontLeft", 5).SequenceEqual(
                new[] { SpeakerLocation.Original, SpeakerLocation.Original, SpeakerLocation.FrontLeft, SpeakerLocation.Original, SpeakerLocation.Original }),
                "unknown or missing Location entries load as Original", checks);

            // If the nested type is renamed or made public, this returns null. The Deserialize
            // call below then throws, which is reported as a FAIL.
            var snapshotType = typeof(MainForm).GetNestedType("CalibrationSnapshot", System.Reflection.BindingFlags.NonPublic)!;
            // The raw literal's indentation is stripped up to the closing quotes, but its line
            // breaks remain.
            const string v5 = """
                {"MasterLevel":87,"RearLevel":64,"RearBalance":-12,"VerticalLevel":43,
                "OutputBuffer":20,"LeftDelay":17,"RightDelay":23,"VerticalDelay":67,
                "SourceDeviceId":"f","LeftDeviceId":"l","RightDeviceId":"r","UnderseatDeviceId":"u",
                "Fifth":null,"CaptureSourceDeviceId":null}
                """;
            // Stripping every space only works because no value in the sample contains a space.
            // Byte identity also depends on the serializer keeping the declared member order.
            Expect(JsonSerializer.Serialize(JsonSerializer.Deserialize(v5, snapshotType)!, snapshotType) ==
                   v5.Replace("\n", "").Replace("\r", "").Replace(" ", ""),
                "a V5 calibration file loads and re-saves byte-identically (no V6 fields added)", checks);
            // A V6 calibration that includes Locations loads and re-saves equal.
            var v6 = v5.TrimEnd('}') + $",\"FrontDelay\":40,\"Locations\":\"{layoutString}\"}}";
            var loadedV6 = JsonSerializer.Deserialize(v6, snapshotType)!;
            var resavedV6 = JsonSerializer.Serialize(loadedV6, snapshotType);
            // Two separate deserializations are compared, so Equals must compare by value.
            // Reference equality would fail here.
            Expect(resavedV6.Contains("\"FrontDelay\":40") && resavedV6.Contains(layoutString) &&
                   JsonSerializer.Deserialize(resavedV6, snapshotType)!.Equals(loadedV6),
                "a V6 calibration with Locations and row 1 delay round-trips (value equality kept)", checks);

            // ------------------------------------------------------------------
            // Rear Stereo Pair (V6.2): persistence, the level rules, the
            // per-channel balance, and refusals in plain English without opening
            // the route. Every identity and value already persisted keeps its
            // number: Rear Stereo Pair is appended last.
            // ------------------------------------------------------------------
            var rearPair = SpeakerLocation.RearStereoPair;
            // Saved Locations are looked up by number and list position, so a new Location must go
            // at the end. Inserting one earlier would shift every later entry.
            Expect(SpeakerLocations.All.Last() == rearPair && SpeakerLocation.RearStereoPair == rearPair &&
                   SpeakerLocations.All.Take(10).SequenceEqual(new[]
                   {
                       SpeakerLocation.Original, SpeakerLocation.FrontStereoPair, SpeakerLocation.FrontLeft, SpeakerLocation.Left,
                       SpeakerLocation.RearLeft, SpeakerLocation.Centre, SpeakerLocation.Right, SpeakerLocation.FrontRight,
                       SpeakerLocation.RearRight, SpeakerLocation.Lower
                   }),
                "Rear Stereo Pair is appended last; every V6 Location keeps its number and list position", checks);
            Expect(SpeakerLocations.Label(rearPair) == "Rear Stereo Pair", "Rear Stereo Pair label", checks);
            Expect(SpeakerLocations.Mix(rearPair) == DefaultMixRoute.Stereo, "Rear Stereo Pair routes stereo", checks);

            // It follows the saved Rear Level across the whole range, and
            // neither balance nor Underseat Level reaches it.
            bool pairIsRearLevel = true;
            // This covers all 101 levels × 21 balances × 3 Underseat Levels. The pair's overall
            // gain must equal the level in every case.
            for (var level = 0; level <= 100; level++)
                for (int biasOneKind = -100; biasOneKind <= 100; biasOneKind += 10)
                    for (var underseat = 0; underseat <= 100; underseat += 50)
                        pairIsRearLevel &= SpeakerLocations.GainPercent(rearPair, level, biasOneKind, underseat, 100) == level;
            Expect(pairIsRearLevel,
                "Rear Stereo Pair overall gain = Rear Level for every level (balance is per channel; Underseat Level not used)", checks);
            Expect(SpeakerLocations.GainPercent(rearPair, 50, 0, 100, 80) == 40,
                "Rear Stereo Pair on the fifth row: own level 80% x Rear Level 50% = 40%", checks);

            // The balance is per channel, and it turns a side down — left balance
            // turns the right side down, right balance turns the left side down.
            Expect(SpeakerLocations.ChannelBias(rearPair, 0) is (1f, 1f) &&
                   SpeakerLocations.ChannelBias(rearPair, 40) is (.6f, 1f) &&
                   SpeakerLocations.ChannelBias(rearPair, -25) is (1f, .75f) &&
                   SpeakerLocations.ChannelBias(rearPair, 999) is (0f, 1f) &&
                   SpeakerLocations.ChannelBias(rearPair, -999) is (1f, 0f),
                "Rear Stereo Pair balance per channel: right turns the left side down, left turns the right side down (clamped)", checks);
            Expect(SpeakerLocations.All.Where(l => l != rearPair).All(l => SpeakerLocations.ChannelBias(l, 60) is (1f, 1f) && SpeakerLocations.ChannelBias(l, -60) is (1f, 1f)),
                "every other Location (Front Stereo Pair included) has no per-channel balance, as in V6", checks);

            // Through the real layout distribution: a pair output keeps L and R
            // separate and applies the balance per channel; a Front Stereo Pair
            // output and a stereo Original output are unchanged by the balance.
            var pairOutput = new PhysicalOutputSetting { Location = rearPair, DefaultMix = SpeakerLocations.Mix(rearPair), GainPercent = 80, Balance = 30 };
            // The expected values are: left 0.5 × 0.8 × (1 − 0.30) = 0.28, and right −0.25 × 0.8 =
            // −0.2, since a positive balance leaves the right side untouched.
            var (left, right) = SpeakerLayouts.Distribute(.5f, -.25f, pairOutput);
            Expect(Math.Abs(left - (.5f * 80 / 100f * 0.7f)) < 1e-6 && Math.Abs(right - (-.25f * 80 / 100f * 1f)) < 1e-6,
                "Rear Stereo Pair keeps L and R separate and applies balance per channel through the real Distribute", checks);

            // The levels equal a separate Rear Left / Rear Right speaker at every
            // Rear Level step and balance (within 1%).
            bool pairEqualsSeparateRear = true;
            for (var level = 0; level <= 100; level += 5)
                for (var biasStep = -100; biasStep <= 100; biasStep += 5)
                {
                    // The pair's overall gain ignores balance, so the balance reaches the sound
                    // only through the Balance field inside Distribute.
                    var output = new PhysicalOutputSetting { Location = rearPair, DefaultMix = DefaultMixRoute.Stereo, GainPercent = SpeakerLocations.GainPercent(rearPair, level, biasStep, 100, 100), Balance = biasStep };
                    var (lo, ro) = SpeakerLayouts.Distribute(1f, 1f, output);
                    // The 1-point tolerance covers truncation in the separate-speaker law. For
                    // example, level 55 at bias +10 gives 49.5 on the pair but 49 on Rear Left.
                    // The extra 0.0001 absorbs float error.
                    pairEqualsSeparateRear &= Math.Abs(lo * 100f - SpeakerLocations.GainPercent(SpeakerLocation.RearLeft, level, biasStep, 100, 100)) <= 1.0001f &&
                                              Math.Abs(ro * 100f - SpeakerLocations.GainPercent(SpeakerLocation.RearRight, level, biasStep, 100, 100)) <= 1.0001f;
                }
            Expect(pairEqualsSeparateRear,
                "Rear Stereo Pair left/right levels equal separate Rear Left / Rear Right speakers (within 1%) for every Rear Level and balance", checks);

            // The runtime balance value never moves Front Stereo Pair or an
            // Original stereo row: balance is per channel only on Rear Stereo Pair.
            var frontPair = new PhysicalOutputSetting { Location = SpeakerLocation.FrontStereoPair, DefaultMix = DefaultMixRoute.Stereo, GainPercent = 100, Balance = 70 };
            var originalRow = new PhysicalOutputSetting { DefaultMix = DefaultMixRoute.Stereo, GainPercent = 100, Balance = -70 };
            Expect(SpeakerLayouts.Distribute(.7f, -.3f, frontPair) is (.7f, -.3f) &&
                   SpeakerLayouts.Distribute(.7f, -.3f, originalRow) is (.7f, -.3f),
                "the runtime balance value changes nothing for Front Stereo Pair or an Original stereo row", checks);
            // Bias −100 turns the right side fully down. The left side must still stay at or below
            // 1.
            var (poL, poR) = SpeakerLayouts.Distribute(1f, 1f, new PhysicalOutputSetting { Location = rearPair, DefaultMix = DefaultMixRoute.Stereo, GainPercent = 100, Balance = -100 });
            Expect(poL <= 1f && poR <= 1f, "Rear Stereo Pair never exceeds full scale", checks);

            // Conflicts, in plain English. A pair claims both rear speakers, so no
            // other output may take either.
            Expect(SpeakerLocations.Conflict(new[] { rearPair, SpeakerLocation.RearLeft }) == "Rear Stereo Pair already covers Rear Left and Rear Right. Use either the pair or the separate rear speakers." &&
                   SpeakerLocations.Conflict(new[] { SpeakerLocation.RearRight, rearPair }) is not null,
                "Rear Stereo Pair with a separate rear speaker rejected (plain English)", checks);
            Expect(SpeakerLocations.Conflict(new[] { rearPair, rearPair }) == "Two outputs are set to Rear Stereo Pair. Each Location can be used once.",
                "Rear Stereo Pair twice rejected", checks);
            Expect(SpeakerLocations.Conflict(new[] { SpeakerLocation.FrontStereoPair, rearPair, SpeakerLocation.Lower }) is null,
                "Front Stereo Pair + Rear Stereo Pair + Lower is a valid layout", checks);

            // Routed: a pair on a routed row needs a DAC wired to every default
            // rear speaker, and the pair's own DAC is never asked.
            var onRearTwo = SpeakerLocations.RoutedConflict(new[] { Out("rear-left", rearPair), Out("rear-right", SpeakerLocation.Original) });
            Expect(onRearTwo is not null && onRearTwo.Contains("Channel 03") && onRearTwo.Contains("NONE"),
                "routed: Rear Stereo Pair with Channel 03 still on its default rear speaker rejected, naming Channel 03", checks);
            Expect(SpeakerLocations.RoutedConflict(new[] { Out("additional-1", rearPair), Out("rear-left", SpeakerLocation.Original) })?.Contains("Channel 02") ?? false,
                "routed: the pair on the fifth row with Channel 02 on its default rear speaker rejected", checks);
            Expect(SpeakerLocations.RoutedConflict(new[] { Out("rear-left", rearPair), Out("under", SpeakerLocation.Original) }) is null,
                "routed: Rear Stereo Pair on Channel 02 with Channel 03 off (not routed) is valid", checks);
            // Without a Rear Stereo Pair, the routed check must return exactly the same string as
            // Conflict, including null.
            Expect(SpeakerLocations.RoutedConflict(new[] { Out("rear-left", SpeakerLocation.Original), Out("rear-right", SpeakerLocation.Original), Out("additional-1", SpeakerLocation.RearLeft) }) is null &&
                   SpeakerLocations.RoutedConflict(new[] { Out("rear-left", SpeakerLocation.FrontLeft), Out("rear-right", SpeakerLocation.FrontLeft) }) == SpeakerLocations.Conflict(new[] { SpeakerLocation.FrontLeft, SpeakerLocation.FrontLeft }),
                "routed check gives exactly the V6 answer for layouts without a Rear Stereo Pair", checks);

            // Persistence: saved by name, loaded on every row, balance never saved.
            var reloaded = JsonSerializer.Deserialize<PhysicalOutputSetting>(
                JsonSerializer.Serialize(new PhysicalOutputSetting { Location = rearPair, Balance = 40 }))!;
            Expect(reloaded.Location == rearPair && JsonSerializer.Serialize(reloaded).Contains("\"RearStereoPair\"") &&
                   !JsonSerializer.Serialize(reloaded).Contains("Balance"),
                "Rear Stereo Pair is saved by name and reloads; the runtime balance is never saved", checks);
            var layout = new[] { SpeakerLocation.Original, rearPair, SpeakerLocation.Original, SpeakerLocation.Original, SpeakerLocation.Original };
            // Once any row is non-Original, every row is written by name, Original included.
            var encoded = SpeakerLocations.Encode(layout);
            Expect(encoded == "Original,RearStereoPair,Original,Original,Original" && SpeakerLocations.Decode(encoded, 5).SequenceEqual(layout),
                "Rear Stereo Pair encode/decode round trip (calibration files)", checks);
            // A shorter list pads with Original, and the pair is accepted on a row other than the
            // usual rear rows.
            Expect(SpeakerLocations.Decode("Original,Lower,RearStereoPair", 5)[2] == rearPair, "Rear Stereo Pair decodes on any row", checks);

            // Spatial: supported, and a pair never names a separate rear speaker.
            Expect(SpatialRoutes.Supports("RearStereoPair"), "Spatial supports Rear Stereo Pair", checks);
            // Row 2 has no device, so it produces no route. That is why three routes come back
            // from four rows.
            var spatial = SpatialRoutes.FromRows(new[]
            {
                new SpatialRowAssignment(0, "Original", "front", 0, 1), new SpatialRowAssignment(1, "RearStereoPair", "z313", 0, 1),
                new SpatialRowAssignment(2, "Original", null, 0, 1), new SpatialRowAssignment(3, "Original", "under", 0, 1)
            });
            var pairRoute = spatial.Single(r => r.DeviceId == "z313");
            Expect(pairRoute.LeftBus == SpatialBus.RearLeft && !pairRoute.LeftFromSourceRight && pairRoute.RightBus == SpatialBus.RearRight && pairRoute.RightFromSourceRight,
                "Spatial: the pair's left side plays the Rear Left bus (source L), its right side the Rear Right bus (source R)", checks);
            Expect(pairRoute.Delay == SpatialDelaySource.RearLeft && spatial.Length == 3,
                "Spatial: the pair on Channel 02 uses Channel 02's delay; Channel 03 (NONE) is skipped", checks);
            var scales = new SpatialControlSnapshot(100, 80, 40, 100, 0, 0, 0).Scales();
            // The expected scales are 0.8 × 0.6 = 0.48 on the left bus and 0.8 on the right bus.
            Expect(Math.Abs(SpatialRoutes.Scale(scales, pairRoute.LeftBus) - .8f * .6f) < 1e-6 &&
                   Math.Abs(SpatialRoutes.Scale(scales, pairRoute.RightBus) - .8f) < 1e-6,
                "Spatial: balance is per channel on the pair (V6's own Rear Left / Rear Right bus scales)", checks);
            // Refuses catches only InvalidOperationException. Any other exception escapes to the
            // outer catch and fails the whole run.
            Expect(Refuses(() => SpatialRoutes.FromRows(new[] { new SpatialRowAssignment(1, "RearStereoPair", "z313", 0, 1), new SpatialRowAssignment(2, "Original", "jbl", 0, 1) }), out var spatialOutput) && spatialOutput.Contains("Output 3") && spatialOutput.Contains("NONE"),
                "Spatial: the pair with Channel 03 still on its default rear speaker refused in plain English", checks);
            Expect(Refuses(() => SpatialRoutes.FromRows(new[] { new SpatialRowAssignment(1, "RearStereoPair", "z313", 0, 1), new SpatialRowAssignment(4, "RearLeft", "jbl", 0, 1) }), out _),
                "Spatial: the pair with a separate Rear Left speaker refused", checks);

            // The same file name is used on pass and fail, so each run overwrites the previous
            // result.
            File.WriteAllLines(Path.Combine(directory, "location-regression-results.txt"), checks);
            return 0;
        }
        catch (Exception exception)
        {
            // The message is the failing check's label, or the text of an unexpected exception.
            checks.Add("FAIL: " + exception.Message);
            File.WriteAllLines(Path.Combine(directory, "location-regression-results.txt"), checks);
            return 1;
        }
    }

    internal static PhysicalOutputSetting Out(string id, SpeakerLocation location) =>
        new() { Id = id, Location = location };

    /// <summary>
    /// Returns false with an empty message when the build succeeds.
    /// </summary>
    internal static bool Refuses(Func<object> build, out string message)
    {
        try { build(); message = ""; return false; }
        catch (InvalidOperationException exception) { message = exception.Message; return true; }
    }
}
