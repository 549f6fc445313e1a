/*
 * Describes one car's resolved event inventory as a serialisable contract: a schema tag, bank
 * dependencies with hashes, and per-event behaviour and parameter metadata. Validate checks this
 * whole graph and returns readable issue strings. It stops early only when an inventory is missing
 * or event GUIDs are empty or repeated. RuntimeEvent.CanOperate is a separate per-event readiness
 * test that Validate does not call. It requires a resolved event, verified behaviour, no
 * unresolved items, and every parameter either automatic or verified.
 */
using System.Linq;

namespace DropFlip.Compatibility;

/// <summary>
/// Normalised evidence emitted after resolving an event in the exact FMOD bank.
/// </summary>
public sealed class EventRuntimeContract {
	public string Schema { get; set; } = "calvato.event-runtime/1";
	public string CarId { get; set; } = "";
	public List<RuntimeDependency> Dependencies { get; set; } = [];
	public List<RuntimeEvent> Events { get; set; } = [];

	/// <summary>
	/// Returns an empty array when every check passes. Otherwise each entry names one failure, and
	/// event-level entries are prefixed with the event GUID, so several problems in one event are
	/// listed separately.
	/// </summary>
	public string[] Validate() {
		var issues = new List<string>();
		if (Schema != "calvato.event-runtime/1" ||
		    string.IsNullOrWhiteSpace(CarId)) {
			issues.Add("Unsupported or unidentified runtime contract");
		}
		// Null lists end validation at once because every later check enumerates them. Any schema
		// issue already collected is dropped from this early result.
		if (Dependencies is null ||
		    Events is null) {
			return ["Missing runtime inventory or dependencies"];
		}
		// GUIDs identify events, so they must be non-empty and unique. An inventory holding the
		// GUIDs A and A fails here, and none of the per-event checks run.
		if (Events.Count == 0 ||
		    Events.Any(static e => e is null || e.Id == Guid.Empty) ||
		    Events.Select(static e => e.Id).Distinct().Count() != Events.Count) {
			return ["Empty or duplicate event GUID inventory"];
		}
		// Each dependency needs a non-blank hash string and a path that Path.IsPathFullyQualified
		// accepts. The hash content itself is not checked.
		if (Dependencies.Any(static d => d is null ||
		                                 string.IsNullOrWhiteSpace(d.Path) ||
		                                 !Path.IsPathFullyQualified(d.Path) ||
		                                 string.IsNullOrWhiteSpace(d.Sha256))) {
			issues.Add("Invalid dependency identity");
		}
		foreach (var ev in Events) {
			if (ev.Parameters is null ||
			    ev.Behaviour is null ||
			    ev.Unresolved is null ||
			    ev.DependencyPaths is null) {
				issues.Add($"{ev.Id}: missing behaviour metadata");
				continue;
			}
			// Every path an event lists must match a declared dependency path, compared ordinally
			// and case-insensitively.
			if (ev.DependencyPaths.Any(p => !Dependencies.Any(d => string.Equals(d.Path, p, StringComparison.OrdinalIgnoreCase)))) {
				issues.Add($"{ev.Id}: undeclared dependency");
			}
			if (ev.SpatialRole is not ("SharedDefault" or "MovableSpatial" or "AutomaticPositional")) {
				issues.Add($"{ev.Id}: unsupported Spatial classification");
			}
			if (ev.Parameters.Any(static p => p is null ||
			                                  string.IsNullOrWhiteSpace(p.Name) ||
			                                  !float.IsFinite(p.Minimum) ||
			                                  !float.IsFinite(p.Maximum) ||
			                                  !float.IsFinite(p.Default) ||
			                                  p.Minimum > p.Maximum ||
			                                  p.Default < p.Minimum ||
			                                  p.Default > p.Maximum) ||
			    ev.Parameters.Select(static p => p.Name).Distinct().Count() != ev.Parameters.Count) {
				issues.Add($"{ev.Id}: invalid parameters");
			}
			// The only accepted fallback is "PreserveNative" with FallbackVerified false. A
			// contract that claims a verified fallback is reported.
			if (ev.Fallback != "PreserveNative" || ev.FallbackVerified) {
				issues.Add($"{ev.Id}: native fallback must remain explicitly unverified until live acceptance");
			}
			// Behaviour rules are checked only when the behaviour is marked verified. Unverified
			// behaviour with its default "Unresolved" values passes here but keeps CanOperate
			// false.
			if (ev.Behaviour.Verified) {
				if (ev.Behaviour.Kind is not ("Continuous" or "OneShot" or "StateDriven") ||
				    string.IsNullOrWhiteSpace(ev.Behaviour.Evidence)) {
					issues.Add($"{ev.Id}: unsupported or unevidenced behaviour");
				}
				if (ev.Behaviour.Activation is not ("Session" or "Gate" or "Trigger") ||
				    ev.Behaviour.Retrigger is not ("IgnoreWhilePlaying" or "Restart") ||
				    ev.Behaviour.Stop is not ("Immediate" or "AllowFadeout") ||
				    ev.Behaviour.Restart is not ("Never" or "WhileActive")) {
					issues.Add($"{ev.Id}: unsupported behaviour rule");
				}
				// A one-shot must be triggered explicitly and must never restart, so Kind OneShot
				// with Activation Gate or Restart WhileActive is rejected.
				if (ev.Behaviour.Kind == "OneShot" &&
				    (ev.Behaviour.Activation != "Trigger" || ev.Behaviour.Restart != "Never")) {
					issues.Add($"{ev.Id}: one-shot needs explicit triggers, never loop recovery");
				}
				// Gate and Trigger activations read a control, so they need a ControlKey. Session
				// activation does not.
				if (ev.Behaviour.Activation != "Session" &&
				    string.IsNullOrWhiteSpace(ev.Behaviour.ControlKey)) {
					issues.Add($"{ev.Id}: missing activation source");
				}
				// Threshold must be finite, cooldown non-negative, and freshness between 1 and
				// 10,000 ms inclusive. The defaults 0.5, 100 and 500 pass.
				if (!double.IsFinite(ev.Behaviour.Threshold) ||
				    ev.Behaviour.CooldownMs < 0 ||
				    ev.Behaviour.FreshnessMs is < 1 or > 10_000) {
					issues.Add($"{ev.Id}: invalid timing rule");
				}
			}
			foreach (var p in ev.Parameters) {
				if (p.Source is not ("Unresolved" or "FmodAutomatic" or "AuthoredDefault" or "Input")) {
					issues.Add($"{ev.Id}: unsupported control source");
				}
				// A null slot does not match the pattern and passes. Only negative values are
				// reported.
				if (p.NativeEventSlot is < 0) {
					issues.Add($"{ev.Id}: invalid native event slot");
				}
				// An Input-sourced parameter needs verification, an input key, evidence, and
				// meaning and units that are no longer "UNRESOLVED".
				if (p.Source == "Input" &&
				    (!p.Verified ||
				     string.IsNullOrWhiteSpace(p.InputKey) ||
				     string.IsNullOrWhiteSpace(p.Evidence) ||
				     p.Meaning == "UNRESOLVED" ||
				     p.Units == "UNRESOLVED")) {
					issues.Add($"{ev.Id}: input binding lacks evidenced meaning/units/source");
				}
				// The curve string is only checked for parseability, and the parsed curve is
				// discarded.
				if (p.Curve is not null && !AudioParameterCurve.TryParse(p.Curve, out _)) {
					issues.Add($"{ev.Id}: unsupported control transform");
				}
			}
		}
		return issues.ToArray();
	}
}

public sealed class RuntimeDependency {
	public string Path { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public string Kind { get; set; } = "Bank";
}

public sealed class RuntimeEvent {
	public Guid Id { get; set; }
	/// <summary>
	/// Canonical hyphenated GUID text: 32 hex digits grouped 8-4-4-4-12.
	/// </summary>
	public string Key => Id.ToString("D");
	public string Name { get; set; } = "";
	public string Path { get; set; } = "";
	public string Bank { get; set; } = "";
	public bool Resolved { get; set; }
	public int? AuthoredLengthMs { get; set; }
	public bool? Is3D { get; set; }
	public string ControlScope { get; set; } = "Native";
	public string[] DependencyPaths { get; set; } = [];
	public string AuthoredLifecycle { get; set; } = "Unknown";
	public string SpatialRole { get; set; } = "SharedDefault";
	public string AutomaticStrategy { get; set; } = "None";
	public string Fallback { get; set; } = "PreserveNative";
	public bool FallbackVerified { get; set; }
	public List<string> Unresolved { get; set; } = [];
	public RuntimeBehaviour Behaviour { get; set; } = new();
	public RuntimeBehaviour Audition { get; set; } = new();
	public List<RuntimeParameter> Parameters { get; set; } = [];
	/// <summary>
	/// The pattern reads as Source is ("Input" or "AuthoredDefault"). So FmodAutomatic always
	/// qualifies, verified Input or AuthoredDefault parameters qualify, and Unresolved never does.
	/// </summary>
	public bool CanOperate => Resolved &&
	                          Behaviour.Verified &&
	                          Unresolved.Count == 0 &&
	                          Parameters.All(static p => p.Source == "FmodAutomatic" || (p.Verified && p.Source is "Input" or "AuthoredDefault"));
}

public sealed class RuntimeParameter {
	public string Name { get; set; } = "";
	public string Type { get; set; } = "";
	public string Meaning { get; set; } = "UNRESOLVED";
	public string Units { get; set; } = "UNRESOLVED";
	public float Minimum { get; set; }
	public float Maximum { get; set; }
	public float Default { get; set; }
	public string Source { get; set; } = "Unresolved";
	public string InputKey { get; set; } = "";
	public string? Curve { get; set; }
	public string? AuthoredTransform { get; set; }
	public bool Verified { get; set; }
	public string Evidence { get; set; } = "";
	public int? NativeEventSlot { get; set; }
}

public sealed class RuntimeBehaviour {
	public bool Verified { get; set; }
	public string Kind { get; set; } = "Unresolved";
	public string Evidence { get; set; } = "";
	public string Activation { get; set; } = "Unresolved";
	public string ControlKey { get; set; } = "";
	public string StopControlKey { get; set; } = "";
	public double Threshold { get; set; } = .5;
	public string Retrigger { get; set; } = "Unresolved";
	public string Stop { get; set; } = "Immediate";
	public string Restart { get; set; } = "Never";
	public int CooldownMs { get; set; } = 100;
	public int FreshnessMs { get; set; } = 500;
}
