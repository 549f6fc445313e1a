// Stand-in for the FMOD Studio engine (the native fmod64.dll and fmodstudio64.dll and their C#
// wrapper, namespaces FMOD and FMOD.Studio), which cannot be had here. Only the members DropFlip
// calls, written from those calls.
//
// Banks are this stand-in's own format, since real banks are a closed format: a JSON text file
// {"plugins":[names], "events":[{"id","path","oneShot","is3D","lengthMs","channels",
// "parameters":[{"name","minimum","maximum","default","type"}]}]}. An event without "path" fails
// getPath. A file that is not such JSON loads as ERR_FORMAT; a listed plugin that was not
// registered with registerDSP loads as ERR_PLUGIN_MISSING.
//
// Each initialized system runs a mixer thread paced by wall-clock time at 48 kHz, in blocks of 512
// frames. Every playing instance synthesizes its own PCM (a tone whose pitch comes from the event
// GUID and whose pitch and level follow its game-controlled parameters; one-shots decay over their
// length and then stop) and passes it through its channel group's DSP chain, tail to head, where
// DSP read callbacks see it. The fader at the head applies the instance volume. NOSOUND output
// mixes the same way; no output device is opened either way. 3D attributes are kept but not
// rendered: there is no panning or distance attenuation.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_FORMAT,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_DSP_INUSE,
        ERR_EVENT_NOTFOUND,
        ERR_EVENT_ALREADY_LOADED,
        ERR_PLUGIN_MISSING,
        ERR_STUDIO_NOT_LOADED,
        ERR_NOT_INITIALIZED,
        ERR_INITIALIZED,
    }

    public enum OUTPUTTYPE { AUTODETECT, NOSOUND }

    [Flags]
    public enum INITFLAGS : uint { NORMAL = 0 }

    public struct VECTOR { public float x, y, z; }

    public struct ATTRIBUTES_3D { public VECTOR position, velocity, forward, up; }

    public struct DSP_STATE { public IntPtr instance; }

    /// <summary>
    /// Buffers are interleaved float; length is in frames.
    /// </summary>
    public delegate RESULT DSP_READCALLBACK(ref DSP_STATE dsp_state, IntPtr inbuffer, IntPtr outbuffer, uint length, int inchannels, ref int outchannels);

    public struct DSP_DESCRIPTION
    {
        public uint pluginsdkversion;
        public char[] name;
        public uint version;
        public int numinputbuffers;
        public int numoutputbuffers;
        public DSP_READCALLBACK read;
    }

    /// <summary>
    /// Positions for ChannelGroup.addDSP: TAIL is the input end of the chain.
    /// </summary>
    public static class CHANNELCONTROL_DSP_INDEX
    {
        public const int TAIL = -2;
    }

    public abstract class HandleBase
    {
        static long next;
        readonly IntPtr raw = new(Interlocked.Increment(ref next));
        public IntPtr getRaw() => raw;
    }

    /// <summary>
    /// The core system: output type, software format, DSPs and the mixer thread.
    /// </summary>
    public sealed class System : HandleBase
    {
        internal const int Rate = 48000;
        const int Block = 512;
        internal readonly object Sync = new();
        internal readonly List<Studio.EventInstance> Voices = new();
        readonly Dictionary<string, DSP_DESCRIPTION> plugins = new(StringComparer.Ordinal);
        OUTPUTTYPE output;
        Thread? mixer;
        volatile bool running;

        internal System() { }

        public RESULT setOutput(OUTPUTTYPE output) { if (running) return RESULT.ERR_INITIALIZED; this.output = output; return RESULT.OK; }

        public RESULT getSoftwareFormat(out int samplerate, out int speakerchannels, out int numrawspeakers)
        {
            samplerate = Rate; speakerchannels = 2; numrawspeakers = 0;
            return RESULT.OK;
        }

        public RESULT createDSP(ref DSP_DESCRIPTION description, out DSP dsp)
        {
            dsp = new DSP(this, description.read);
            return RESULT.OK;
        }

        /// <summary>
        /// Registers a plugin under its description name, so banks that list it can load.
        /// </summary>
        public RESULT registerDSP(ref DSP_DESCRIPTION description, out uint handle)
        {
            var name = new string(description.name ?? []).TrimEnd('\0');
            lock (Sync) { plugins[name] = description; handle = (uint)plugins.Count; }
            return name.Length == 0 ? RESULT.ERR_INVALID_PARAM : RESULT.OK;
        }

        internal bool HasPlugin(string name) { lock (Sync) return plugins.ContainsKey(name); }

        internal void Start()
        {
            running = true;
            mixer = new Thread(Mix) { IsBackground = true, Name = "FMOD stand-in mixer (" + output + ")" };
            mixer.Start();
        }

        internal void Shutdown()
        {
            running = false;
            if (mixer is not null && mixer != Thread.CurrentThread) mixer.Join();
            mixer = null;
            lock (Sync) Voices.Clear();
        }

        /// <summary>
        /// Renders as many whole blocks as wall-clock time allows since the mixer started.
        /// </summary>
        void Mix()
        {
            var clock = Stopwatch.StartNew();
            long mixed = 0;
            while (running)
            {
                var due = (long)(clock.Elapsed.TotalSeconds * Rate);
                while (running && due - mixed >= Block)
                {
                    lock (Sync) foreach (var voice in Voices.ToArray()) voice.Render(Block);
                    mixed += Block;
                }
                Thread.Sleep(4);
            }
        }
    }

    public sealed class DSP : HandleBase
    {
        internal readonly System Owner;
        internal readonly DSP_READCALLBACK? Read;
        internal ChannelGroup? Group;
        internal bool Released;

        internal DSP(System owner, DSP_READCALLBACK? read) { Owner = owner; Read = read; }

        public RESULT release()
        {
            lock (Owner.Sync)
            {
                if (Released) return RESULT.ERR_INVALID_HANDLE;
                Group?.Chain.Remove(this); Group = null; Released = true;
            }
            return RESULT.OK;
        }
    }

    /// <summary>
    /// An instance's DSP chain. Index 0 is the head (the fader, toward the output); the signal
    /// enters at the tail.
    /// </summary>
    public sealed class ChannelGroup : HandleBase
    {
        internal readonly System Owner;
        internal readonly List<DSP> Chain = new();

        internal ChannelGroup(System owner) { Owner = owner; Chain.Add(new DSP(owner, null)); }

        public RESULT getNumDSPs(out int numdsps) { lock (Owner.Sync) numdsps = Chain.Count; return RESULT.OK; }

        public RESULT getDSP(int index, out DSP dsp)
        {
            lock (Owner.Sync)
            {
                dsp = index >= 0 && index < Chain.Count ? Chain[index] : null!;
                return dsp is null ? RESULT.ERR_INVALID_PARAM : RESULT.OK;
            }
        }

        public RESULT addDSP(int index, DSP dsp)
        {
            lock (Owner.Sync)
            {
                if (dsp is null || dsp.Released || dsp.Owner != Owner) return RESULT.ERR_INVALID_HANDLE;
                if (dsp.Group is not null) return RESULT.ERR_DSP_INUSE;
                if (index == CHANNELCONTROL_DSP_INDEX.TAIL) index = Chain.Count;
                if (index < 0 || index > Chain.Count) return RESULT.ERR_INVALID_PARAM;
                Chain.Insert(index, dsp); dsp.Group = this;
            }
            return RESULT.OK;
        }

        public RESULT removeDSP(DSP dsp)
        {
            lock (Owner.Sync)
            {
                if (dsp is null || dsp.Group != this) return RESULT.ERR_INVALID_PARAM;
                Chain.Remove(dsp); dsp.Group = null;
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Runs one block through the chain from tail to head. A DSP without a read callback is the
        /// fader and scales by the instance volume.
        /// </summary>
        internal unsafe void Process(float[] block, int frames, int channels, float volume)
        {
            var spare = new float[block.Length];
            for (var i = Chain.Count - 1; i >= 0; i--)
            {
                var dsp = Chain[i];
                if (dsp.Read is null) { for (var s = 0; s < block.Length; s++) block[s] *= volume; continue; }
                var state = new DSP_STATE { instance = dsp.getRaw() };
                var outChannels = channels;
                RESULT result;
                fixed (float* input = block, output = spare)
                    try { result = dsp.Read(ref state, (IntPtr)input, (IntPtr)output, (uint)frames, channels, ref outChannels); }
                    catch (Exception) { result = RESULT.ERR_INVALID_PARAM; }
                // A DSP that fails or changes the layout is bypassed.
                if (result == RESULT.OK && outChannels == channels) (block, spare) = (spare, block);
            }
        }
    }
}

namespace FMOD.Studio
{
    [Flags]
    public enum INITFLAGS : uint { NORMAL = 0 }

    [Flags]
    public enum LOAD_BANK_FLAGS : uint { NORMAL = 0 }

    public enum PARAMETER_TYPE { GAME_CONTROLLED, AUTOMATIC_DISTANCE, AUTOMATIC_EVENT_CONE_ANGLE }

    public enum PLAYBACK_STATE { PLAYING, STARTING, STOPPING, STOPPED }

    public enum STOP_MODE { IMMEDIATE }

    public struct PARAMETER_DESCRIPTION
    {
        public string name;
        public float minimum;
        public float maximum;
        public float defaultValue;
        public PARAMETER_TYPE type;
    }

    public sealed class System : HandleBase
    {
        static readonly JsonSerializerOptions Format = new() { PropertyNameCaseInsensitive = true };
        readonly FMOD.System core = new();
        internal readonly List<Bank> Banks = new();
        internal ATTRIBUTES_3D Listener;
        bool initialized, released;

        System() { }

        internal object Sync => core.Sync;

        public static RESULT create(out System system) { system = new System(); return RESULT.OK; }

        public RESULT getLowLevelSystem(out FMOD.System system) { system = core; return released ? RESULT.ERR_INVALID_HANDLE : RESULT.OK; }

        public RESULT initialize(int maxchannels, INITFLAGS studioflags, FMOD.INITFLAGS flags, IntPtr extradriverdata)
        {
            if (released) return RESULT.ERR_INVALID_HANDLE;
            if (initialized) return RESULT.ERR_INITIALIZED;
            if (maxchannels <= 0) return RESULT.ERR_INVALID_PARAM;
            initialized = true; core.Start();
            return RESULT.OK;
        }

        public RESULT loadBankFile(string filename, LOAD_BANK_FLAGS flags, out Bank bank)
        {
            bank = null!;
            if (!initialized || released) return RESULT.ERR_NOT_INITIALIZED;
            var path = Path.GetFullPath(filename);
            if (!File.Exists(path)) return RESULT.ERR_FILE_NOTFOUND;
            BankFile? file;
            try { file = JsonSerializer.Deserialize<BankFile>(File.ReadAllText(path), Format); }
            catch (JsonException) { return RESULT.ERR_FORMAT; }
            if (file?.Events is null || file.Events.Any(e => e is null || e.Id == Guid.Empty || e.Channels is < 1 or > 8 || e.LengthMs < 0 || e.Parameters.Any(p => p is null || string.IsNullOrEmpty(p.Name) || !Enum.TryParse<PARAMETER_TYPE>(p.Type, out _) || !(p.Minimum <= p.Default && p.Default <= p.Maximum))))
                return RESULT.ERR_FORMAT;
            if (file.Plugins.Any(p => !core.HasPlugin(p))) return RESULT.ERR_PLUGIN_MISSING;
            lock (Sync)
            {
                if (Banks.Any(b => b.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return RESULT.ERR_EVENT_ALREADY_LOADED;
                var loaded = new Bank(this, path);
                loaded.Events.AddRange(file.Events.Select(e => new EventDescription(loaded, e)));
                Banks.Add(bank = loaded);
            }
            return RESULT.OK;
        }

        public RESULT flushSampleLoading() => initialized && !released ? RESULT.OK : RESULT.ERR_NOT_INITIALIZED;

        public RESULT getEventByID(Guid id, out EventDescription description)
        {
            lock (Sync) description = Banks.SelectMany(b => b.Events).FirstOrDefault(e => e.Entry.Id == id)!;
            return description is null ? RESULT.ERR_EVENT_NOTFOUND : RESULT.OK;
        }

        public RESULT setListenerAttributes(int listener, ATTRIBUTES_3D attributes)
        {
            if (listener != 0) return RESULT.ERR_INVALID_PARAM;
            lock (Sync) Listener = attributes;
            return RESULT.OK;
        }

        /// <summary>
        /// Carries out pending starts: a started instance begins to play, and gets its channel group,
        /// at the next update.
        /// </summary>
        public RESULT update()
        {
            if (!initialized || released) return RESULT.ERR_NOT_INITIALIZED;
            lock (Sync)
                foreach (var instance in Banks.SelectMany(b => b.Events).SelectMany(e => e.Instances).Where(i => i.State == PLAYBACK_STATE.STARTING))
                {
                    instance.Group ??= new ChannelGroup(core);
                    instance.State = PLAYBACK_STATE.PLAYING; instance.Position = 0;
                    if (!core.Voices.Contains(instance)) core.Voices.Add(instance);
                }
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (released) return RESULT.ERR_INVALID_HANDLE;
            released = true; core.Shutdown();
            lock (Sync) Banks.Clear();
            return RESULT.OK;
        }

        internal FMOD.System Core => core;
    }

    public sealed class Bank : HandleBase
    {
        internal readonly System Owner;
        internal readonly string Path;
        internal readonly List<EventDescription> Events = new();

        internal Bank(System owner, string path) { Owner = owner; Path = path; }

        public RESULT getEventList(out EventDescription[] array)
        {
            lock (Owner.Sync) array = Events.ToArray();
            return RESULT.OK;
        }

        public RESULT loadSampleData() => RESULT.OK;

        /// <summary>
        /// Unloading stops every instance of the bank's events.
        /// </summary>
        public RESULT unload()
        {
            lock (Owner.Sync)
            {
                if (!Owner.Banks.Remove(this)) return RESULT.ERR_INVALID_HANDLE;
                foreach (var instance in Events.SelectMany(e => e.Instances).ToArray()) instance.stop(STOP_MODE.IMMEDIATE);
            }
            return RESULT.OK;
        }
    }

    public sealed class EventDescription : HandleBase
    {
        internal readonly Bank Bank;
        internal readonly EventEntry Entry;
        internal readonly List<EventInstance> Instances = new();
        /// <summary>
        /// Pitch and timbre come from the GUID, so every event sounds different.
        /// </summary>
        internal readonly double Frequency, Overtone;

        internal EventDescription(Bank bank, EventEntry entry)
        {
            Bank = bank; Entry = entry;
            var bytes = entry.Id.ToByteArray();
            Frequency = 70 + ((bytes[0] | (bytes[1] << 8)) % 400);
            Overtone = bytes[2] / 255.0;
        }

        public RESULT getID(out Guid id) { id = Entry.Id; return RESULT.OK; }

        public RESULT getPath(out string path)
        {
            path = Entry.Path ?? "";
            return Entry.Path is null ? RESULT.ERR_EVENT_NOTFOUND : RESULT.OK;
        }

        public RESULT isOneshot(out bool oneshot) { oneshot = Entry.OneShot; return RESULT.OK; }

        public RESULT is3D(out bool is3D) { is3D = Entry.Is3D; return RESULT.OK; }

        public RESULT getLength(out int length) { length = Entry.LengthMs; return RESULT.OK; }

        public RESULT getParameterCount(out int count) { count = Entry.Parameters.Count; return RESULT.OK; }

        public RESULT getParameterByIndex(int index, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = default;
            if (index < 0 || index >= Entry.Parameters.Count) return RESULT.ERR_INVALID_PARAM;
            var p = Entry.Parameters[index];
            parameter = new PARAMETER_DESCRIPTION { name = p.Name, minimum = p.Minimum, maximum = p.Maximum, defaultValue = p.Default, type = (PARAMETER_TYPE)Enum.Parse(typeof(PARAMETER_TYPE), p.Type) };
            return RESULT.OK;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            lock (Bank.Owner.Sync)
            {
                instance = null!;
                if (!Bank.Owner.Banks.Contains(Bank)) return RESULT.ERR_STUDIO_NOT_LOADED;
                instance = new EventInstance(this);
                Instances.Add(instance);
            }
            return RESULT.OK;
        }
    }

    public sealed class EventInstance : HandleBase
    {
        readonly EventDescription description;
        readonly Dictionary<string, float> values;
        ATTRIBUTES_3D attributes;
        float volume = 1;
        bool paused, released;
        double phase;
        internal PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        internal ChannelGroup? Group;
        internal long Position;

        internal EventInstance(EventDescription description)
        {
            this.description = description;
            values = description.Entry.Parameters.ToDictionary(p => p.Name, p => p.Default, StringComparer.Ordinal);
        }

        object Sync => description.Bank.Owner.Sync;

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) { lock (Sync) this.attributes = attributes; return Valid; }

        public RESULT setVolume(float volume)
        {
            if (!float.IsNaN(volume) && !float.IsInfinity(volume) && volume >= 0) { lock (Sync) this.volume = volume; return Valid; }
            return RESULT.ERR_INVALID_PARAM;
        }

        /// <summary>
        /// Game-controlled parameters only; the value is kept as given and clamped when played.
        /// </summary>
        public RESULT setParameterValue(string name, float value)
        {
            var parameter = description.Entry.Parameters.FirstOrDefault(p => p.Name == name);
            if (parameter is null) return RESULT.ERR_EVENT_NOTFOUND;
            if (parameter.Type != nameof(PARAMETER_TYPE.GAME_CONTROLLED) || float.IsNaN(value) || float.IsInfinity(value)) return RESULT.ERR_INVALID_PARAM;
            lock (Sync) values[name] = value;
            return Valid;
        }

        public RESULT getParameterValue(string name, out float value)
        {
            lock (Sync) if (values.TryGetValue(name, out value)) return Valid;
            return RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT setPaused(bool paused) { lock (Sync) this.paused = paused; return Valid; }

        public RESULT start()
        {
            lock (Sync)
            {
                if (released || !description.Bank.Owner.Banks.Contains(description.Bank)) return RESULT.ERR_INVALID_HANDLE;
                State = PLAYBACK_STATE.STARTING;
            }
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            lock (Sync) { State = PLAYBACK_STATE.STOPPED; description.Bank.Owner.Core.Voices.Remove(this); }
            return Valid;
        }

        public RESULT release()
        {
            lock (Sync)
            {
                if (released) return RESULT.ERR_INVALID_HANDLE;
                stop(STOP_MODE.IMMEDIATE); released = true; description.Instances.Remove(this);
            }
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state) { lock (Sync) state = State; return Valid; }

        /// <summary>
        /// Available once a started instance has been through an update.
        /// </summary>
        public RESULT getChannelGroup(out ChannelGroup group)
        {
            lock (Sync) group = Group!;
            return released ? RESULT.ERR_INVALID_HANDLE : group is null ? RESULT.ERR_STUDIO_NOT_LOADED : RESULT.OK;
        }

        RESULT Valid => released ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;

        /// <summary>
        /// Called by the mixer under the system lock. The mean position of the game-controlled
        /// parameters in their ranges raises pitch and level.
        /// </summary>
        internal void Render(int frames)
        {
            if (paused || State != PLAYBACK_STATE.PLAYING || Group is null) return;
            var entry = description.Entry;
            var lengthFrames = (long)entry.LengthMs * FMOD.System.Rate / 1000;
            if (entry.OneShot) frames = (int)Math.Min(frames, Math.Max(0, lengthFrames - Position));
            if (frames > 0)
            {
                var controlled = entry.Parameters.Where(p => p.Type == nameof(PARAMETER_TYPE.GAME_CONTROLLED)).ToArray();
                var drive = controlled.Length == 0 ? .5 : controlled.Average(p => p.Maximum > p.Minimum ? (Math.Min(p.Maximum, Math.Max(p.Minimum, values[p.Name])) - p.Minimum) / (double)(p.Maximum - p.Minimum) : .5);
                var step = 2 * Math.PI * description.Frequency * (1 + drive) / FMOD.System.Rate;
                var level = (.2 + .5 * drive) / (1 + description.Overtone);
                var channels = entry.Channels;
                var block = new float[frames * channels];
                for (var f = 0; f < frames; f++, phase += step)
                {
                    var envelope = entry.OneShot && lengthFrames > 0 ? Math.Exp(-3.0 * (Position + f) / lengthFrames) : 1;
                    for (var c = 0; c < channels; c++)
                        block[(f * channels) + c] = (float)(level * envelope * (Math.Sin(phase + (c * .35)) + (description.Overtone * Math.Sin(2 * (phase + (c * .35))))));
                }
                Position += frames;
                Group.Process(block, frames, channels, volume);
            }
            if (entry.OneShot && Position >= lengthFrames) stop(STOP_MODE.IMMEDIATE);
        }
    }

    internal sealed class BankFile
    {
        public List<string> Plugins { get; set; } = new();
        public List<EventEntry>? Events { get; set; }
    }

    internal sealed class EventEntry
    {
        public Guid Id { get; set; }
        public string? Path { get; set; }
        public bool OneShot { get; set; }
        public bool Is3D { get; set; }
        public int LengthMs { get; set; }
        public int Channels { get; set; } = 2;
        public List<ParameterEntry> Parameters { get; set; } = new();
    }

    internal sealed class ParameterEntry
    {
        public string Name { get; set; } = "";
        public float Minimum { get; set; }
        public float Maximum { get; set; }
        public float Default { get; set; }
        public string Type { get; set; } = nameof(PARAMETER_TYPE.GAME_CONTROLLED);
    }
}
