/*
 * Gives a type one method that switches its mute for solo on or off.
 */
namespace CalvaTo;

internal interface ISoloMutable
{
    void SetMuteForSolo(bool on);
}
