/*
 * Holds per-object and car-wide acceptance evidence as boolean flags and judges it against a
 * discovered object inventory. CarObjectAcceptanceGate.Evaluate first compares the evidence with
 * the expected car model, runtime hash and asset hashes. It then requires exactly one evidence
 * record per inventory GUID, applies flag requirements by role, and finishes with car-wide checks.
 * It collects every failure reason instead of stopping at the first, so an empty array means each
 * check passed.
 */
namespace DropFlip.Compatibility;

/// <summary>
/// Per-object evidence.
/// </summary>
public sealed class ObjectAcceptance {
	public Guid Id { get; set; }
	public bool Loaded { get; set; }
	public bool Activation { get; set; }
	public bool CorrectBindingsAndUnits { get; set; }
	public bool LifecycleAndTransitions { get; set; }
	public bool MeasuredOutput { get; set; }
	public bool ContentReviewed { get; set; }
	public bool NativeFallbackAudible { get; set; }
	public bool FourCornerPhysicsAndNegativeZ { get; set; }
}

/// <summary>Aggregate car evidence.</summary>
public sealed class CarObjectAcceptance {
	public string Schema { get; set; } = "calvato.car-object-acceptance/1";
	public string CarModel { get; set; } = "";
	public string RuntimeHash { get; set; } = "";
	public Dictionary<string, string> Assets { get; set; } = new();
	public ObjectAcceptance[] Objects { get; set; } = [];
	public bool RequiredObjectsSimultaneous { get; set; }
	public bool NativeExternalOwnership { get; set; }
	public bool GainArchitectureVerified { get; set; }
	public bool PhysicalTopologyAndCalibration { get; set; }
	public bool SourceReadOnly { get; set; }
	public double SustainedSeconds { get; set; }
	public bool QueuesDriftUnderrunsRecoveryAndLatency { get; set; }
}

public static class CarObjectAcceptanceGate {
	/// <summary>
	/// The inventory, car, runtime and assets arguments are the expected values, and evidence is
	/// what gets judged. Evidence is dereferenced directly, but its Assets and Objects may be null.
	/// </summary>
	public static string[] Evaluate(CarObjectAcceptance evidence,
	                               IReadOnlyCollection<ObjectRequirement> inventory,
	                               string car,
	                               string runtime,
	                               IReadOnlyDictionary<string, string> assets) {
		List<string> reasons = [];
		if (inventory.Count == 0 ||
		    inventory.Any(static e => e.Id == Guid.Empty) ||
		    inventory.Select(static e => e.Id).Distinct().Count() != inventory.Count) {
			reasons.Add("Inventory identity is empty or ambiguous");
		}
		if (evidence.Schema != "calvato.car-object-acceptance/1" ||
		    evidence.CarModel != car ||
		    evidence.RuntimeHash != runtime) {
			reasons.Add("Evidence schema, car or runtime mismatch");
		}
		// Asset maps must match exactly: equal counts, and every expected key present with the
		// same hash. An extra asset, a missing asset or a single changed hash all fail.
		if (evidence.Assets is null ||
		    evidence.Assets.Count != assets.Count ||
		    assets.Any(p => !evidence.Assets.TryGetValue(p.Key, out var h) || h != p.Value)) {
			reasons.Add("Evidence dependency identity mismatch");
		}
		var objects = evidence.Objects ?? [];
		// Checks the evidence side: the record count must equal the inventory size, and every
		// record must name an inventory GUID. The loop below catches missing or duplicated GUIDs
		// per inventory entry.
		if (objects.Length != inventory.Count ||
		    objects.Any(e => e is null || !inventory.Any(i => i.Id == e.Id))) {
			reasons.Add("Evidence must account for the entire discovered inventory");
		}
		foreach (var expected in inventory) {
			// Null records are skipped. Two records with the same GUID give a length of 2 and are
			// reported rather than one being picked.
			var matches = objects.Where(e => e is not null && e.Id == expected.Id).ToArray();
			if (matches.Length != 1) {
				reasons.Add($"{expected.Name}: missing or duplicate GUID evidence");
				continue;
			}
			var o = matches[0];
			// SharedDefault objects need only audible native fallback and reviewed content. The
			// loading, binding, lifecycle and output flags below are not checked for them.
			if (expected.Role == "SharedDefault") {
				if (!o.NativeFallbackAudible || !o.ContentReviewed) {
					reasons.Add($"{expected.Name}: native/default orchestration not verified");
				}
				continue;
			}
			if (expected.Role is not ("MovableSpatial" or "AutomaticPositional")) {
				reasons.Add($"{expected.Name}: unknown ownership role");
				continue;
			}
			if (!o.Loaded ||
			    !o.Activation ||
			    !o.CorrectBindingsAndUnits ||
			    !o.LifecycleAndTransitions ||
			    !o.MeasuredOutput ||
			    !o.ContentReviewed) {
				reasons.Add($"{expected.Name}: required object lacks complete loading, semantics, lifecycle, output or content evidence");
			}
			// AutomaticPositional objects also need four-corner physics and negative-Z evidence,
			// on top of the six flags checked above.
			if (expected.Role == "AutomaticPositional" && !o.FourCornerPhysicsAndNegativeZ) {
				reasons.Add($"{expected.Name}: four-corner physics and negative-Z unverified");
			}
		}
		// The car-wide flags are checked once regardless of the per-object results, so each
		// missing one adds its own reason.
		if (!evidence.RequiredObjectsSimultaneous) {
			reasons.Add("Required objects not verified together");
		}
		if (!evidence.NativeExternalOwnership) {
			reasons.Add("Native/external exclusivity and restoration unverified");
		}
		if (!evidence.GainArchitectureVerified) {
			reasons.Add("Normalization, headroom and combined gain unverified");
		}
		if (!evidence.PhysicalTopologyAndCalibration) {
			reasons.Add("Physical topology, independent outputs and calibration unverified");
		}
		if (!evidence.SourceReadOnly) {
			reasons.Add("Source read-only invariant unverified");
		}
		// 7200 seconds is two hours. A value of 7199.5 fails, NaN and infinity fail before the
		// comparison, and a false queue/drift flag fails the same check.
		if (double.IsNaN(evidence.SustainedSeconds) ||
		    double.IsInfinity(evidence.SustainedSeconds) ||
		    evidence.SustainedSeconds < 7200 ||
		    !evidence.QueuesDriftUnderrunsRecoveryAndLatency) {
			reasons.Add("Two-hour minimum timing/queue/drift/recovery evidence missing");
		}
		return reasons.ToArray();
	}
}
