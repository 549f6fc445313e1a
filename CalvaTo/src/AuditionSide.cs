/*
 * Defines three audition choices: the left side, the right side, or both.
 */
namespace CalvaTo;

internal enum AuditionSide { Left, Right, Both }
