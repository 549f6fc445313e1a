/*
 * Plays every resolved Movable Spatial event of a car at the same time. Each event gets its own
 * FmodAuditionPlayer, whose routed PCM blocks are copied into one buffered provider per route.
 * Those buffers are summed by one mixer per route, and route i goes to devices[i] when that device
 * is present. Play must run before MixedOutput, and Update must be called repeatedly to advance
 * the players and to apply calibration changes from the spatial control owner. Stop tears down the
 * outputs, voices, mixers, session and owner, in that order, and Play calls it first.
 */
using DropFlip.Audio;
using DropFlip.Domain;
using DropFlip.Services;
using CalvaTo.Live;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CalvaTo;

sealed class GroupAuditionPlayer : IDisposable
{
    readonly MMDevice?[] devices;
    readonly SpatialRoute[] routes;
    SpatialControlOwner? owner; PreviewSession? session; MixingSampleProvider[] mixers = [];
    /// <summary>
    /// Keyed by SoundEvent.Id, so Configure and Parameter can reach a running voice by event.
    /// </summary>
    readonly Dictionary<Guid, (SoundEvent Sound, FmodAuditionPlayer Player)> voices = [];
    readonly List<WasapiOut> outputs = [];
    readonly List<string> failures = [];
    /// <summary>
    /// Used until Play stores the normalized controls passed in, and replaced whenever the control
    /// owner reports a newer snapshot.
    /// </summary>
    SpatialControlSnapshot calibration = new(100, 100, 0, 100, 0, 0, 0);
    /// <summary>
    /// Receives the route index, the buffer, the offset and the sample count after every read of a
    /// route's mixed output.
    /// </summary>
    internal Action<int, float[], int, int>? OutputObserved;

    public GroupAuditionPlayer(params MMDevice?[] devices):this(SpatialRoutes.Legacy(),devices) { }
    internal GroupAuditionPlayer(SpatialRoute[] routes,MMDevice?[] devices) { this.routes=routes; this.devices=devices; }
    internal int Started => voices.Count;
    internal IReadOnlyCollection<Guid> StartedIds => voices.Keys;
    internal IReadOnlyList<string> Failures => failures;
    internal bool IsPlaying => voices.Values.Any(v=>v.Player.IsPlaying);
    internal long Frames => voices.Values.Sum(v=>v.Player.Frames);
    internal int Signalling => voices.Values.Count(v=>v.Player.RecentSignal);
    internal bool HasOutputs => devices.Any(d=>d!=null);
    internal object SourceDiagnostics() => voices.Values.Select(v=>new{v.Sound.Name,v.Player.State,Peak=v.Player.SourcePeak,Bad=v.Player.SourceNonfinite,Rpm=v.Player.ParameterReadback("rpms")}).ToArray();

    internal void Play(CarProfile car, Func<SoundEvent, IReadOnlyDictionary<string,float>> parameters,
        SpatialControlSnapshot controls)
    {
        Stop(); failures.Clear(); calibration = controls.Normalize();
        try
        {
            // The control channel is acquired only when at least one output device exists; without
            // it, Update never changes calibration.
            if (HasOutputs) owner = new SpatialControlChannel().Acquire(calibration);
            session = new PreviewSession(true);
            foreach (var sound in car.Events.Where(e => e.Resolved && e.Role == SoundRole.MovableSpatial))
            {
                var player = new FmodAuditionPlayer(session, routes);
                BufferedWaveProvider[]? buffers = null;
                // The callback is attached before Play, but the buffers are created after it, so
                // blocks that arrive while buffers is null are dropped. Each float becomes 4
                // bytes, so a 512-sample block adds 2048 bytes to its route's buffer.
                player.RoutedPcm = (blocks,_) =>
                {
                    if (buffers is null) return;
                    for (int i = 0; i < routes.Length; i++)
                    {
                        var bytes=new byte[blocks[i].Length*4];
                        Buffer.BlockCopy(blocks[i],0,bytes,0,bytes.Length);
                        buffers[i].AddSamples(bytes,0,bytes.Length);
                    }
                };
                try
                {
                    player.Play(car, sound, parameters(sound), calibration);
                    int rate=player.SampleRate;
                    // The first event that starts fixes the mixers at stereo IEEE float with its
                    // sample rate. A later event at a different rate throws into the catch below
                    // and is recorded as a failure.
                    if (mixers.Length==0) mixers=[.. Enumerable.Range(0,routes.Length).Select(_=>new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(rate,2)){ReadFully=true})];
                    else if (mixers[0].WaveFormat.SampleRate!=rate) throw new InvalidOperationException("Event uses a different preview sample rate.");
                    // Each buffer holds half a second. Overflow discards new data rather than
                    // blocking, and ReadFully keeps the mixers fed with silence when a voice lags.
                    buffers=[.. Enumerable.Range(0,routes.Length).Select(_=>new BufferedWaveProvider(mixers[0].WaveFormat){BufferDuration=TimeSpan.FromSeconds(.5),DiscardOnBufferOverflow=true,ReadFully=true})];
                    for(int i=0;i<routes.Length;i++) mixers[i].AddMixerInput(buffers[i].ToSampleProvider());
                    // A duplicate event Id makes Add throw, which lands in the same catch as any
                    // other start failure.
                    voices.Add(sound.Id, (sound, player));
                }
                catch (Exception ex)
                {
                    player.Dispose();
                    failures.Add($"{sound.Name}: {ex.Message}");
                }
            }
            // The outer catch stops everything that has started and rethrows, so a failed Play
            // leaves nothing running.
            if (voices.Count == 0) throw new InvalidOperationException("No selected Movable Spatial sounds could start. " +
                string.Join("; ", failures));
            // Devices and routes pair by index; a null device skips its route, and entries beyond
            // the shorter array are ignored. Each device gets a shared-mode, event-driven output
            // with 40 ms latency.
            for (int i=0;i<devices.Length&&i<routes.Length;i++)
            { var device=devices[i];
              if (device is not null) { var output=new WasapiOut(device,AudioClientShareMode.Shared,true,40); output.Init(new SampleToWaveProvider(MixedOutput(i))); outputs.Add(output); output.Play(); }}
        }
        catch { Stop(); throw; }
    }
    /// <summary>
    /// The voice count is captured when this is called, and mixers must already be filled by Play,
    /// or the route index is out of range.
    /// </summary>
    internal ISampleProvider MixedOutput(int route=0)=>new ObservedMix(new BoundedMix(mixers[route],voices.Count),route,this);
    private sealed class ObservedMix(ISampleProvider source,int route,GroupAuditionPlayer parent):ISampleProvider
    { public WaveFormat WaveFormat=>source.WaveFormat; public int Read(float[] buffer,int offset,int count){int n=source.Read(buffer,offset,count);parent.OutputObserved?.Invoke(route,buffer,offset,n);return n;}}
    internal sealed class BoundedMix(ISampleProvider source,int count):ISampleProvider
    { public WaveFormat WaveFormat=>source.WaveFormat;
      public int Read(float[] buffer,int offset,int length){ int n=source.Read(buffer,offset,length);
          // Every event retains a client-side source gain of 1.0. The group auditioner has one shared
          // device pair, so its summing bus is bounded by scaling the dry mix once per output sample.
          float scale=1f/Math.Max(1,count);for(int i=offset;i<offset+n;i++)buffer[i]=Math.Clamp(buffer[i]*scale,-1,1);return n;} }

    internal void Update()
    {
        foreach (var v in voices.Values) v.Player.Update();
        // Only a new snapshot from the owner is pushed to every voice, paired with that voice's
        // own event.
        if (owner is not null && owner.TryRead(out var next)) { calibration=next; foreach (var v in voices.Values) v.Player.SetCalibration(calibration,v.Sound); }
    }

    internal void Configure(SoundEvent sound)
    {
        // Ids that did not start, or that failed, are ignored here and in Parameter.
        if (voices.TryGetValue(sound.Id, out var voice)) voice.Player.Configure(sound);
    }

    internal void Parameter(Guid id, string name, float value)
    {
        if (voices.TryGetValue(id, out var voice)) voice.Player.Parameter(name, value);
    }

    internal void Stop()
    {
        // Outputs are disposed first, so the devices stop pulling samples before the players
        // behind them are disposed. A repeated call finds empty collections and null fields.
        foreach (var o in outputs) o.Dispose(); outputs.Clear();
        foreach (var v in voices.Values) v.Player.Dispose(); voices.Clear();
        mixers=[]; session?.Dispose(); session=null; owner?.Dispose(); owner=null;
    }

    public void Dispose()
    {
        Stop();
    }
}
