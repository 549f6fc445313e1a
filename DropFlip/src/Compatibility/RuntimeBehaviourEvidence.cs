namespace DropFlip.Compatibility;

/// <summary>
/// Behaviour evidence gathered from the running game for one car. It applies only while its
/// dependencies still hash the same and its references still match.
/// </summary>
public sealed class RuntimeBehaviourEvidence {
	public string Schema { get; set; } = "calvato.behaviour-evidence/1";
	public string CarId { get; set; } = "";
	public List<RuntimeDependency> Dependencies { get; set; } = [];
	public List<RuntimeDependency> References { get; set; } = [];
	public List<RuntimeEvent> Events { get; set; } = [];
}
