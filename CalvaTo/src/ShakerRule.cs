namespace CalvaTo;

/// <summary>The bass shaker (the extra 5th output). One place holds what
/// "shaker" means and what it may do, so the audio engine, the settings, the
/// control page and the CLI cannot drift apart.</summary>
internal static class ShakerRule
{
	/// <summary>The id of the fifth output.</summary>
	internal const string FifthId = "additional-1";

	/// <summary>The id of the underseat output.</summary>
	internal const string UnderId = "under";

	/// <summary>The level settings the knob drives: one for the 5th speaker,
	/// one for the underseat - chosen by whether the Source is muted.</summary>
	internal const string FifthLevel = "fifthLevelSlider";
	/// <summary>
	/// ResetLevels repeats these field names as literals, so a rename here must be made there too.
	/// </summary>
	internal const string UnderseatLevel = "verticalVolumeSlider";

	/// <summary>Gives the first extra output the fifth id; any later output
	/// that already holds it gets a fresh id instead.</summary>
	internal static void PinFifthId(List<PhysicalOutputSetting> extra)
	{
		// The id check here is case-sensitive, so a first output whose id differs only in case
		// falls through and is rewritten below.
		if (extra.Count == 0 || extra[0].Id == FifthId) return;
		// Later holders of the fifth id are renamed first, so no two outputs share it afterwards.
		// The comparison here ignores case. "N" gives 32 hex digits with no hyphens.
		foreach (var e in extra.Skip(1))
			if (string.Equals(e.Id, FifthId, StringComparison.OrdinalIgnoreCase))
				e.Id = Guid.NewGuid().ToString("N");
		// After this line, the first extra output always carries exactly FifthId.
		extra[0].Id = FifthId;
	}

	/// <summary>True when output <paramref name="s"/> is the shaker for this
	/// Source setting: the fifth output on an underseat position (or a lower
	/// one while the Source plays), or the underseat output on an underseat or
	/// lower position while the Source is muted.</summary>
	internal static bool IsShaker(PhysicalOutputSetting s, bool mutedSource)
		=> s.Id == FifthId
			? s.Location == SpeakerLocation.Original || (!mutedSource && s.Location == SpeakerLocation.Lower)
			: mutedSource && s.Id == UnderId
				&& (s.Location == SpeakerLocation.Original || s.Location == SpeakerLocation.Lower);

	/// <summary>Would the engine actually treat output <paramref name="s"/> as
	/// the bass shaker? Only when it is the shaker and the legacy shaker path
	/// is off.</summary>
	internal static bool Treated(PhysicalOutputSetting s, bool mutedSource)
		=> !AudioRouter.LegacyShaker && IsShaker(s, mutedSource);

	/// <summary>Which level the Mute Source knob drives: the underseat level
	/// when the Source is muted, otherwise the 5th speaker's.</summary>
	internal static string KnobField(bool mutedSource) => mutedSource ? UnderseatLevel : FifthLevel;

	/// <summary>What the knob shows: the level it drives, clamped to 0-100,
	/// or 0 when the shaker is muted while the Source plays.</summary>
	internal static int KnobValue(bool mutedSource, int fifthLevel, int underseatLevel, bool shakerMute = false)
		=> !mutedSource && shakerMute ? 0 : Math.Clamp(mutedSource ? underseatLevel : fifthLevel, 0, 100);

	/// <summary>May output <paramref name="s"/> never keep the process awake?
	/// True for the Source, the shaker, any lower position, the underseat
	/// output, and the fifth output while the Source plays.</summary>
	internal static bool NeverKeepAwake(PhysicalOutputSetting s, bool mutedSource)
		=> s.IsSource || IsShaker(s, mutedSource)
			|| s.Location == SpeakerLocation.Lower || s.Id == UnderId
			|| (!mutedSource && s.Id == FifthId);

	/// <summary>What "Reset levels to default" sets, for the live state. A
	/// muted Source resets the underseat to 50 and leaves the fifth alone;
	/// otherwise the underseat goes to 75 and the fifth to 50.</summary>
	internal static (string Field, int Level)[] ResetLevels(bool mutedSource) => mutedSource
		? [("masterVolumeSlider", 50), ("verticalVolumeSlider", 50), ("balanceSlider", 0), ("rearVolumeSlider", 50)]
		: [("masterVolumeSlider", 50), ("verticalVolumeSlider", 75), ("fifthLevelSlider", 50), ("balanceSlider", 0), ("rearVolumeSlider", 50)];

	/// <summary>The same reset, as the confirmation prompt wants it.</summary>
	internal static string ResetText(bool mutedSource) => mutedSource
		? "Master 50 (this also sets the Windows volume of the Source channel), Bass shaker 50, L/R centre, Front/Rear 50/50."
		: "Master 50 (this also sets the Windows volume of the Source channel), Underseat 75, Bass shaker 50, L/R centre, Front/Rear 50/50.";

	/// <summary>What <c>GET /api/controls</c> carries, keyed by the same ids
	/// the page uses for its sliders and reset button — so the page
	/// stays data-driven.</summary>
	internal static Dictionary<string, object> PageState(bool mutedSource) => new()
	{
		["knob"] = KnobField(mutedSource),
		["knobLabel"] = mutedSource ? "verticalVolumeValue" : "fifthLevelValue",
		["reset"] = ResetLevels(mutedSource).Select(r => new object[] { r.Field, r.Level }).ToArray(),
		["resetText"] = ResetText(mutedSource),
	};
}
