/*
 * Separates source delay capture into two kinds: an endpoint or a tap.
 */
namespace CalvaTo;

internal enum SourceDelayCaptureKind { Endpoint, Tap }
