namespace DropFlip.Domain;

/// <summary>
/// The steps a Session moves through, from no car to a handoff.
/// </summary>
public enum WorkflowState
{
    NoCar = 0,
    CarSelected,
    Scanning,
    ScanComplete,
    LowConfidence,
    ProfileValid,
    ProfileCreated,
    PreviewConfigured,
    HandoffReady,
    Cancelled,
    Failed
}
