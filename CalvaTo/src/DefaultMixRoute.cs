/*
 * Lists four default mix routes: stereo, left only, right only, or mono.
 */
namespace CalvaTo;

internal enum DefaultMixRoute { Stereo, Left, Right, Mono }
