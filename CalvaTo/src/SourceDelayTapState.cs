/*
 * Defines three tap states for source delay: alive, missing, or stopped.
 */
namespace CalvaTo;

internal enum SourceDelayTapState { Alive, Missing, Stopped }
