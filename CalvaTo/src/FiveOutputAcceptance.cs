/*
 * Runs a hardware acceptance pass that needs one name-matched source render endpoint and exactly
 * five other active ones. A test tone plays on the source while, in each of four phases,
 * AudioRouter routes to the five targets and a Recorder loopback-captures the source and every
 * target. Only the fifth target's gain, mute or delay changes between phases. Endpoint state is
 * snapshotted before and after, and the manifest records settings only, so the verdict is left to
 * later PCM analysis.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Diagnostics;
using System.Text.Json;

namespace CalvaTo;

internal static class FiveOutputAcceptance
{
    internal static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        using var enumerator=new MMDeviceEnumerator();
        var devices=enumerator.EnumerateAudioEndPoints(DataFlow.Render,DeviceState.Active).ToArray();
        File.WriteAllText(Path.Combine(directory,"endpoints-before.json"),
            JsonSerializer.Serialize(Snapshot()));
        try
        {
            // Single throws unless exactly one active endpoint matches the name, and sorting by ID
            // keeps each target at the same index in every phase.
            MMDevice source=devices.Single(d=>d.FriendlyName.Contains("Wireless Stereo Headset"));
            MMDevice[] physical=devices.Where(d=>d.ID!=source.ID).OrderBy(d=>d.ID).ToArray();
            if(physical.Length!=5) throw new InvalidOperationException(
                "This bounded fixture needs exactly five distinct active physical target endpoints plus its separate source. No substitutions.");
            // Event-driven shared-mode output at 20 ms latency keeps the test signal playing on
            // the source through all phases, separately from the router.
            using var external=new WasapiOut(source,AudioClientShareMode.Shared,true,20);
            external.Init(new StereoSignal());
            external.Play();
            var playbackPhases=new List<object>();
            foreach(string phase in new[]{"baseline","fifth-half","fifth-muted","fifth-delay"})
            {
                string phaseDir=Path.Combine(directory,phase);
                Directory.CreateDirectory(phaseDir);
                // Index 4 is the fifth target. The baseline gives every target gain 20, no delay
                // and no mute; fifth-half lowers it to 10, fifth-muted mutes it, fifth-delay adds
                // 80 ms, and only it delays in the provider.
                PhysicalOutputSetting[] settings=physical.Select((d,i)=>new PhysicalOutputSetting
                {
                    Id="trial-"+i,Name="Physical "+(i+1),EndpointId=d.ID,
                    GainPercent=i==4 && phase=="fifth-half" ? 10 : 20,
                    DelayMs=i==4 && phase=="fifth-delay" ? 80 : 0,
                    Muted=i==4 && phase=="fifth-muted",DefaultMix=DefaultMixRoute.Stereo,
                    DelayInProvider=i==4
                }).ToArray();
                var clock=Stopwatch.StartNew();
                var recorders=new List<Recorder>();
                using var router=new AudioRouter();
                Exception? failure=null;
                // Failures raised through the router's event are rethrown by the loop below, which
                // polls every 25 ms for 6.5 s.
                router.Failed+=e=>failure=e;
                try
                {
                    recorders.Add(new Recorder(source,Path.Combine(phaseDir,"source"),clock));
                    for(int i=0;i<physical.Length;i++)
                        recorders.Add(new Recorder(physical[i],Path.Combine(phaseDir,"output-"+i),clock));
                    router.SetLevels(100,100,0,100);
                    router.Start(source,settings.Select((x,i)=>new PhysicalOutputTarget(x,physical[i])),
                        20,null,false);
                    long end=clock.ElapsedMilliseconds+6500;
                    while(clock.ElapsedMilliseconds<end)
                    {
                        if(failure!=null) throw failure;
                        Thread.Sleep(25);
                    }
                    router.Stop();
                }
                finally
                {
                    // Stopping again here covers a throw from the wait loop; recorders close in
                    // reverse creation order, and each may rethrow its capture error.
                    router.Stop();
                    foreach(var recorder in recorders.AsEnumerable().Reverse()) recorder.Dispose();
                }
                playbackPhases.Add(new{
                    Phase=phase,
                    Source=source.ID,
                    Outputs=settings.Select(x=>new{x.Id,x.EndpointId,x.GainPercent,x.DelayMs,x.Muted}),
                    CaptureStartMilliseconds=clock.Elapsed.TotalMilliseconds
                });
            }
            external.Stop();
            // ValidPlaybackPassExists only means every phase finished; the verdict text says that
            // execution alone is not a pass.
            File.WriteAllText(Path.Combine(directory,"playback-manifest.json"),JsonSerializer.Serialize(
                new{ValidPlaybackPassExists=true,Phases=playbackPhases,
                   Verdict="Requires captured-PCM analysis; execution alone is not PASS"},
                new JsonSerializerOptions{WriteIndented=true}));
            return 0;
        }
        catch(Exception ex)
        {
            File.WriteAllText(Path.Combine(directory,"failure.txt"),ex.ToString());
            return 1;
        }
        finally
        {
            // Runs on success and on failure, before the endpoints are disposed, so the result can
            // be compared with endpoints-before.json.
            File.WriteAllText(Path.Combine(directory,"endpoints-after.json"),
                JsonSerializer.Serialize(Snapshot()));
            foreach(var d in devices) d.Dispose();
        }
        object Snapshot()=>devices.Select(d=>new{
            d.ID,d.FriendlyName,d.AudioEndpointVolume.MasterVolumeLevelScalar,
            d.AudioEndpointVolume.Mute,MixChannels=d.AudioClient.MixFormat.Channels}).ToArray();
    }
    /// <summary>
    /// Mask bit 0 enables a 431 Hz left tone at 0.006 amplitude and bit 1 a 769 Hz right tone at
    /// 0.009; the default 3 enables both.
    /// </summary>
    private sealed class StereoSignal(int mask=3):WaveProvider32(48000,2)
    {
        private long frame;
        public override int Read(float[] buffer,int offset,int count)
        {
            for(int i=0;i<count;i+=2)
            {
                // Several short events keep the acceptance short while still exercising
                // independent endpoint start/read latency and release beyond one DWM period.
                bool burst=(frame%48000)<19200;
                double t=frame/48000.0;
                buffer[offset+i]=(mask&1)!=0 ? (float)(0.006*Math.Sin(2*Math.PI*431*t)*(burst?1:0)):0f;
                buffer[offset+i+1]=(mask&2)!=0 ?
                    (float)(0.009*Math.Sin(2*Math.PI*769*t)*(burst?1:0)):0f;
                frame++;
            }
            return count;
        }
    }
    /// <summary>
    /// Loopback-captures one endpoint to prefix.wav and appends one JSON line per buffer to
    /// prefix-packets.jsonl, giving the shared-clock time, byte count and running frame total.
    /// </summary>
    private sealed class Recorder:IDisposable
    {
        private readonly WasapiLoopbackCapture capture;
        private readonly WaveFileWriter wav;
        private readonly StreamWriter packets;
        private readonly Stopwatch clock;
        private readonly object gate=new();
        private Exception? error;
        private long frames;
        public Recorder(MMDevice endpoint,string prefix,Stopwatch clock)
        {
            this.clock=clock;
            capture=new WasapiLoopbackCapture(endpoint);
            wav=new WaveFileWriter(prefix+".wav",capture.WaveFormat);
            packets=new StreamWriter(prefix+"-packets.jsonl");
            capture.DataAvailable+=(_,e)=>{
                lock(gate)
                {
                    wav.Write(e.Buffer,0,e.BytesRecorded);
                    // BlockAlign is bytes per frame; for 32-bit float stereo it is 8, so 3840
                    // bytes add 480 frames.
                    frames+=e.BytesRecorded/capture.WaveFormat.BlockAlign;
                    packets.WriteLine(JsonSerializer.Serialize(new{
                        Milliseconds=clock.Elapsed.TotalMilliseconds,e.BytesRecorded,Frames=frames}));
                }
            };
            capture.RecordingStopped+=(_,e)=>error=e.Exception;
            capture.StartRecording();
        }
        public void Dispose()
        {
            capture.StopRecording();
            capture.Dispose();
            // Closing under the data handler's lock keeps closing from interleaving with a write
            // in progress; a stored capture error is rethrown only after both files close.
            lock(gate){wav.Dispose();packets.Dispose();}
            if(error!=null) throw error;
        }
    }
}
