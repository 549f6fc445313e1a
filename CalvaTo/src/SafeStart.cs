/*
 * Groups five integer starting constants; Balance is zero and the others are positive.
 */
namespace CalvaTo;

internal static class SafeStart
{
    internal const int Master = 50;
    internal const int OutputLevel = 75;
    internal const int ShakerOpen = 50;
    internal const int FrontRear = 50;
    internal const int Balance = 0;
}
