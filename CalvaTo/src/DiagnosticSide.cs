/*
 * Lists the sides a diagnostic can target: left, right, or both.
 */
namespace CalvaTo;

internal enum DiagnosticSide { Left, Right, Both }
