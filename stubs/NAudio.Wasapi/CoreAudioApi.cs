// Stand-in for NAudio.Wasapi's NAudio.CoreAudioApi: device enumerator, devices, endpoint volume,
// the enums, and the session meters. Devices are the stand-in endpoints of Endpoints.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NAudio.Wasapi.StandIn;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum AudioClientShareMode { Shared, Exclusive }

    [Flags]
    public enum AudioClientStreamFlags
    {
        None = 0,
        CrossProcess = 0x00010000,
        Loopback = 0x00020000,
        EventCallback = 0x00040000,
        NoPersist = 0x00080000,
        SrcDefaultQuality = 0x08000000,
        AutoConvertPcm = unchecked((int)0x80000000)
    }

    [Flags]
    public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

    [Flags]
    public enum EEndpointHardwareSupport { Volume = 1, Mute = 2, Meter = 4 }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            new MMDeviceCollection(Endpoints.All
                .Where(e => (dataFlow == DataFlow.All || e.Flow == dataFlow) && (e.State & dwStateMask) != 0)
                .Select(e => new MMDevice(e)).ToList());

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var found = Endpoints.All.FirstOrDefault(e => e.Flow == dataFlow && e.IsDefault && e.State == DeviceState.Active)
                ?? throw new System.Runtime.InteropServices.COMException("Element not found.", unchecked((int)0x80070490));
            return new MMDevice(found);
        }

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            Endpoints.All.Any(e => e.Flow == dataFlow && e.IsDefault && e.State == DeviceState.Active);

        public MMDevice GetDevice(string id) => new MMDevice(Endpoints.Find(id));

        public void Dispose() { }
    }

    public sealed class MMDeviceCollection : IEnumerable<MMDevice>
    {
        readonly List<MMDevice> devices;
        internal MMDeviceCollection(List<MMDevice> devices) => this.devices = devices;
        public int Count => devices.Count;
        public MMDevice this[int index] => devices[index];
        public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MMDevice : IDisposable
    {
        internal readonly Endpoint Endpoint;
        AudioEndpointVolume? volume;

        internal MMDevice(Endpoint endpoint) => Endpoint = endpoint;

        public string ID => Endpoint.Id;
        public string FriendlyName => Endpoint.Name;
        public string DeviceFriendlyName => Endpoint.Name;
        public DeviceState State => Endpoint.State;
        public DataFlow DataFlow => Endpoint.Flow;
        public AudioEndpointVolume AudioEndpointVolume => volume ??= new AudioEndpointVolume(Endpoint);
        /// <summary>A new client on every read, as each read activates one.</summary>
        public AudioClient AudioClient => new AudioClient(Endpoint);
        public AudioSessionManager AudioSessionManager => new AudioSessionManager(Endpoint);
        public override string ToString() => FriendlyName;
        public void Dispose() { }
    }

    public sealed class AudioEndpointVolume : IDisposable
    {
        const float MinDb = -96f;
        readonly Endpoint endpoint;
        internal AudioEndpointVolume(Endpoint endpoint) => this.endpoint = endpoint;

        /// <summary>The stand-in endpoints have software volume only.</summary>
        public EEndpointHardwareSupport HardwareSupport => 0;
        public bool Mute { get => endpoint.Mute; set => endpoint.Mute = value; }
        public float MasterVolumeLevelScalar { get => endpoint.Scalar; set => endpoint.Scalar = value; }

        /// <summary>The level in dB: 20·log10 of the scalar, floored at -96 dB.</summary>
        public float MasterVolumeLevel
        {
            get => endpoint.Scalar <= 0f ? MinDb : Math.Max(MinDb, (float)(20 * Math.Log10(endpoint.Scalar)));
            set => endpoint.Scalar = value <= MinDb ? 0f : (float)Math.Pow(10, value / 20.0);
        }

        public void Dispose() { }
    }

    /// <summary>The sessions that play on an endpoint: the stand-in's players in this process.</summary>
    public sealed class AudioSessionManager
    {
        readonly Endpoint endpoint;
        List<AudioSessionControl> sessions = new List<AudioSessionControl>();
        internal AudioSessionManager(Endpoint endpoint) { this.endpoint = endpoint; RefreshSessions(); }

        public void RefreshSessions() =>
            sessions = NAudio.Wave.WasapiOut.Playing(endpoint).Select(p => new AudioSessionControl(p)).ToList();

        public SessionCollection Sessions => new SessionCollection(sessions);
    }

    public sealed class SessionCollection
    {
        readonly List<AudioSessionControl> sessions;
        internal SessionCollection(List<AudioSessionControl> sessions) => this.sessions = sessions;
        public int Count => sessions.Count;
        public AudioSessionControl this[int index] => sessions[index];
    }

    public sealed class AudioSessionControl
    {
        internal AudioSessionControl(NAudio.Wave.WasapiOut player) => AudioMeterInformation = new AudioMeterInformation(player);
        public uint GetProcessID => (uint)Process.GetCurrentProcess().Id;
        public AudioMeterInformation AudioMeterInformation { get; }
    }

    public sealed class AudioMeterInformation
    {
        readonly NAudio.Wave.WasapiOut player;
        internal AudioMeterInformation(NAudio.Wave.WasapiOut player) => this.player = player;
        /// <summary>The peak of the player's last written block, 0..1.</summary>
        public float MasterPeakValue => player.LastPeak;
    }
}
