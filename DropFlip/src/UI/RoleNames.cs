using DropFlip.Domain;

namespace DropFlip.UI;

/// <summary>
/// The label each sound role shows in the editor's pills, menus and filter. The filter compares
/// labels, so each role's label is its own.
/// </summary>
internal static class RoleNames {
    public static string Label(SoundRole role) => role switch {
        SoundRole.SharedDefault => "Shared / Default",
        SoundRole.MovableSpatial => "Movable Spatial",
        SoundRole.AutomaticPositional => "Automatic",
        SoundRole.KeepAssetto => "Keep Assetto",
        _ => role.ToString()
    };
}
