/*
 * Defines two diagnostic modes, a tone or a click, as an enum.
 */
namespace CalvaTo;

internal enum DiagnosticMode { Tone, Click }
