/*
 * A callback that reports a named check as passing or failing, with an optional detail string that
 * defaults to empty.
 */
namespace CalvaTo;

internal delegate void CheckFn(string name, bool ok, string detail = "");
