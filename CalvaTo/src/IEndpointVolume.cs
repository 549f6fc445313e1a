/*
 * Exposes an endpoint's settable scalar level, decibel value, mute and hardware-volume flags.
 */
namespace CalvaTo;

internal interface IEndpointVolume : IDisposable
{
    float Scalar { get; set; }
    float Db { get; }
    bool Mute { get; }
    bool HardwareVolume { get; }
}
