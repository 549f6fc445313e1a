/*
 * Holds one audio stem's fixed identity and default position, along with its mutable mix state:
 * current position, level, send amounts, and mute and solo flags.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
namespace CalvaTo;
internal sealed class SpatialStem
{
 public required string Name { get; init; }
 public string EventName { get; init; } = ""; public string Role { get; init; } = ""; public required Color Color { get; init; }
 public required float DefaultX { get; init; } public required float DefaultY { get; init; } public required float DefaultZ { get; init; }
 /// <summary>
 /// Level starts at 100, and both sends start at 0.
 /// </summary>
 public float X { get; set; } public float Y { get; set; } public float Z { get; set; } public int Level { get; set; } = 100; public int SubSend { get; set; } public int VerticalSend { get; set; } public bool IsMuted { get; set; } public bool IsSolo { get; set; }
}
