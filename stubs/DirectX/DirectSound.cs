// Stand-in for Managed DirectX 9 (DirectSound): no rendering or audio output.
// Buffers parse the WAV (RIFF/fmt/data) and keep play state and position by the clock; capture yields silence.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound
{
    public enum CooperativeLevel { Normal = 1, Priority = 2, Exclusive = 3, WritePrimary = 4 }
    [Flags] public enum BufferPlayFlags { Default = 0, Looping = 1 }
    public enum Mode3D { Normal = 0, HeadRelative = 1, Disable = 2 }
    [Flags] public enum LockFlag { None = 0, FromWriteCursor = 1, EntireBuffer = 2 }
    public enum WaveFormatTag : short { Pcm = 1, IeeeFloat = 3 }

    public struct WaveFormat
    {
        public WaveFormatTag FormatTag { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSecond { get; set; }
        public int AverageBytesPerSecond { get; set; }
        public short BlockAlign { get; set; }
        public short BitsPerSample { get; set; }
    }

    public class Device : IDisposable
    {
        /// <summary>
        /// Creates nothing: unlike DirectSound, no playback device is opened, so no buffer is ever
        /// heard.
        /// </summary>
        public Device() { }
        /// <summary>
        /// Empty body: the owner and level are ignored, where DirectSound sets the device's
        /// cooperative level for that window.
        /// </summary>
        public void SetCooperativeLevel(Control owner, CooperativeLevel level) { }
        public void Dispose() { }
    }

    public class BufferDescription
    {
        public BufferDescription() { }
        public WaveFormat Format { get; set; }
        public int BufferBytes { get; set; }
        public bool Control3D { get; set; }
        public bool ControlVolume { get; set; }
        public bool ControlFrequency { get; set; }
        public bool ControlEffects { get; set; }
    }

    public struct BufferCaps { public int BufferBytes { get; internal set; } }
    public struct BufferStatus
    {
        public bool Playing { get; internal set; }
        public bool Looping { get; internal set; }
    }

    public abstract class Buffer : IDisposable
    {
        public bool Disposed { get; private set; }
        public virtual void Dispose() { Disposed = true; }
    }

    /// <summary>A sound buffer over a WAV file's samples; playing advances the position by the clock.</summary>
    public class SecondaryBuffer : Buffer
    {
        readonly byte[] data;
        readonly Stopwatch clock = new Stopwatch();
        int startPosition; bool playing, looping;

        public SecondaryBuffer(string fileName, BufferDescription desc, Device parent) : this(File.ReadAllBytes(fileName.Replace('\\', '/')), desc) { }
        public SecondaryBuffer(Stream source, BufferDescription desc, Device parent) : this(ReadAll(source), desc) { }

        /// <summary>
        /// desc is ignored here: its BufferBytes and control flags change nothing, whereas
        /// DirectSound sizes the buffer and enables its volume, frequency, 3D and effects controls
        /// from it.
        /// </summary>
        SecondaryBuffer(byte[] wav, BufferDescription desc)
        {
            Wav.Parse(wav, out WaveFormat format, out data);
            Format = format;
            Frequency = format.SamplesPerSecond;
        }

        SecondaryBuffer(SecondaryBuffer from) { data = from.data; Format = from.Format; Frequency = from.Frequency; Volume = from.Volume; }

        static byte[] ReadAll(Stream s)
        {
            MemoryStream ms = new MemoryStream();
            if (s.CanSeek && s.Position == s.Length) s.Position = 0;   // a stream just written is read from its start
            s.CopyTo(ms);
            return ms.ToArray();
        }

        public WaveFormat Format { get; }
        public BufferCaps Caps => new BufferCaps { BufferBytes = data.Length };
        public int Volume { get; set; }
        /// <summary>
        /// Any value is stored and drives PlayPosition, so 0 freezes the cursor here, unlike
        /// DirectSound, where a frequency of 0 means the buffer's original rate.
        /// </summary>
        public int Frequency { get; set; }

        /// <summary>Play cursor in bytes: where play started plus the time since, at the set frequency.</summary>
        internal int PlayPosition
        {
            get
            {
                if (!playing) return startPosition;
                // The position comes from the clock, not from hardware. At Frequency 22050 and
                // BlockAlign 4, half a second adds 11025 frames, that is 44100 bytes.
                long advanced = (long)(clock.Elapsed.TotalSeconds * Frequency) * Math.Max((short)1, Format.BlockAlign);
                long pos = startPosition + advanced;
                if (data.Length == 0) return 0;
                if (looping) return (int)(pos % data.Length);
                if (pos >= data.Length) { playing = false; clock.Reset(); startPosition = 0; return 0; }
                return (int)pos;
            }
        }

        public BufferStatus Status
        {
            get { int unused = PlayPosition; return new BufferStatus { Playing = playing, Looping = playing && looping }; }
        }

        public void Play(int priority, BufferPlayFlags flags)
        {
            if (playing) { startPosition = PlayPosition; if (!playing) startPosition = 0; }
            looping = (flags & BufferPlayFlags.Looping) != 0;
            playing = true;
            clock.Restart();
        }

        public void Stop()
        {
            if (playing) startPosition = PlayPosition;
            playing = false;
            clock.Reset();
        }

        public void SetCurrentPosition(int newPosition)
        {
            startPosition = Math.Max(0, Math.Min(newPosition, data.Length));
            if (playing) clock.Restart();
        }

        public SecondaryBuffer Clone(Device parent) => new SecondaryBuffer(this);

        object[] effects = new object[0];
        /// <summary>Creates one effect object per description (by its standard effect GUID).</summary>
        public void SetEffects(EffectDescription[] effectDescriptions)
        {
            effects = new object[effectDescriptions.Length];
            for (int i = 0; i < effects.Length; i++)
            {
                Guid g = effectDescriptions[i].GuidEffectClass;
                // These objects only hold parameters and no audio is processed. A GUID outside
                // these eight stores null without any error.
                effects[i] = g == DSoundHelper.StandardChorusGuid ? new ChorusEffect()
                    : g == DSoundHelper.StandardCompressorGuid ? new CompressorEffect()
                    : g == DSoundHelper.StandardDistortionGuid ? new DistortionEffect()
                    : g == DSoundHelper.StandardEchoGuid ? new EchoEffect()
                    : g == DSoundHelper.StandardFlangerGuid ? new FlangerEffect()
                    : g == DSoundHelper.StandardGargleGuid ? new GargleEffect()
                    : g == DSoundHelper.StandardParamEqGuid ? new ParamEqEffect()
                    : g == DSoundHelper.StandardWavesReverbGuid ? (object)new WavesReverbEffect() : null;
            }
        }
        public object GetEffects(int index) => effects[index];
    }

    internal static class Wav
    {
        /// <summary>Reads the fmt and data chunks of a RIFF WAVE file.</summary>
        public static void Parse(byte[] b, out WaveFormat format, out byte[] data)
        {
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
                throw new InvalidDataException("not a RIFF WAVE file");
            format = new WaveFormat(); data = null;
            bool fmt = false;
            for (int o = 12; o + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, o, 4);
                int size = BitConverter.ToInt32(b, o + 4);
                int body = o + 8;
                size = Math.Min(size, b.Length - body);
                if (id == "fmt ")
                {
                    format.FormatTag = (WaveFormatTag)BitConverter.ToInt16(b, body);
                    format.Channels = BitConverter.ToInt16(b, body + 2);
                    format.SamplesPerSecond = BitConverter.ToInt32(b, body + 4);
                    format.AverageBytesPerSecond = BitConverter.ToInt32(b, body + 8);
                    format.BlockAlign = BitConverter.ToInt16(b, body + 12);
                    format.BitsPerSample = BitConverter.ToInt16(b, body + 14);
                    fmt = true;
                }
                else if (id == "data")
                {
                    data = new byte[size];
                    System.Buffer.BlockCopy(b, body, data, 0, size);
                }
                o = body + size + (size & 1);
            }
            if (!fmt || data == null) throw new InvalidDataException("WAV file without fmt or data chunk");
        }
    }

    public struct Buffer3DSettings
    {
        public Mode3D Mode { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
    }

    public class Buffer3D : IDisposable
    {
        /// <summary>
        /// lpDSBuffer is ignored and nothing is placed in 3D space, whereas DirectSound applies
        /// these settings to that buffer's sound.
        /// </summary>
        public Buffer3D(SecondaryBuffer lpDSBuffer) { AllParameters = new Buffer3DSettings(); }
        public Buffer3DSettings AllParameters { get; set; }
        public void Dispose() { }
    }

    // Effect parameters: data kept with animations (no DSP runs).
    public struct EffectDescription { public Guid GuidEffectClass { get; set; } }
    public struct EffectsChorus { public float WetDryMix, Depth, Feedback, Frequency, Delay; public int Waveform, Phase; }
    public struct EffectsFlanger { public float WetDryMix, Depth, Feedback, Frequency, Delay; public int Waveform, Phase; }
    public struct EffectsCompressor { public float Gain, Attack, Release, Threshold, Ratio, Predelay; }
    public struct EffectsDistortion { public float Gain, Edge, PostEqCenterFrequency, PostEqBandwidth, PreLowpassCutoff; }
    public struct EffectsEcho { public float WetDryMix, Feedback, LeftDelay, RightDelay; public int PanDelay; }
    public struct EffectsGargle { public int RateHz, WaveShape; }
    public struct EffectsParamEq { public float Center, Bandwidth, Gain; }
    public struct EffectsWavesReverb { public float InGain, ReverbMix, ReverbTime, HighFrequencyRtRatio; }
    // Effect objects of a buffer (GetEffects): they hold the parameters given to them.
    public class ChorusEffect { public EffectsChorus AllParameters { get; set; } }
    public class CompressorEffect { public EffectsCompressor AllParameters { get; set; } }
    public class DistortionEffect { public EffectsDistortion AllParameters { get; set; } }
    public class EchoEffect { public EffectsEcho AllParameters { get; set; } }
    public class FlangerEffect { public EffectsFlanger AllParameters { get; set; } }
    public class GargleEffect { public EffectsGargle AllParameters { get; set; } }
    public class ParamEqEffect { public EffectsParamEq AllParameters { get; set; } }
    public class WavesReverbEffect { public EffectsWavesReverb AllParameters { get; set; } }

    public static class DSoundHelper
    {
        public static readonly Guid StandardChorusGuid = new Guid("efe6629c-81f7-4281-bd91-c9d604a95af6");
        public static readonly Guid StandardCompressorGuid = new Guid("ef011f79-4000-406d-87af-bffb3fc39d57");
        public static readonly Guid StandardDistortionGuid = new Guid("ef114c90-cd1d-484e-96e5-09cfaf912a21");
        public static readonly Guid StandardEchoGuid = new Guid("ef3e932c-d40b-4f51-8ccf-3f98f1b29d5d");
        public static readonly Guid StandardFlangerGuid = new Guid("efca3d92-dfd8-4672-a603-7420894bad98");
        public static readonly Guid StandardGargleGuid = new Guid("dafd8210-5711-4b91-9fe3-f75b7ae279bf");
        public static readonly Guid StandardParamEqGuid = new Guid("120ced89-3bf4-4173-a132-3cb406cf3231");
        public static readonly Guid StandardWavesReverbGuid = new Guid("87fc0268-9a55-4360-95aa-004a1d9de26c");
    }

    // Recording: a capture device with no input; buffers fill with silence as time passes.
    public class Capture : IDisposable
    {
        public Capture() { }
        public void Dispose() { }
    }

    public class CaptureBufferDescription
    {
        public int BufferBytes { get; set; }
        public WaveFormat Format { get; set; }
    }

    public class CaptureBuffer : IDisposable
    {
        readonly int size; readonly WaveFormat format;
        readonly Stopwatch clock = new Stopwatch();
        public CaptureBuffer(CaptureBufferDescription desc, Capture parent) { size = desc.BufferBytes; format = desc.Format; }
        public bool Capturing { get; private set; }
        internal Notify Notify;
        /// <summary>
        /// looping is ignored: the position keeps wrapping around the buffer, where DirectSound,
        /// when started without looping, stops capturing at the buffer's end.
        /// </summary>
        public void Start(bool looping) { Capturing = true; clock.Start(); Notify?.Run(this); }
        public void Stop() { Capturing = false; clock.Stop(); }

        /// <summary>Bytes captured so far (by the clock), as ring positions.</summary>
        public void GetCurrentPosition(out int capturePosition, out int readPosition)
        {
            long bytes = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
            if (format.BlockAlign > 0) bytes -= bytes % format.BlockAlign;
            capturePosition = readPosition = size > 0 ? (int)(bytes % size) : 0;
        }
        internal long Captured => (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
        internal int Size => size;

        /// <summary>
        /// bufferStartingLocation and flags are ignored, and no recorded sound is returned: 8-bit
        /// byte reads give 128 and every other read gives zeros.
        /// </summary>
        public Array Read(int bufferStartingLocation, Type returnedDataType, LockFlag flags, params int[] ranks)
        {
            int count = 1; foreach (int r in ranks) count *= r;
            Array a = Array.CreateInstance(returnedDataType, count);
            if (format.BitsPerSample == 8 && returnedDataType == typeof(byte))
                for (int i = 0; i < count; i++) a.SetValue((byte)128, i);   // 8-bit PCM silence
            return a;
        }
        public void Dispose() { Stop(); }
    }

    public struct BufferPositionNotify
    {
        public int Offset { get; set; }
        public IntPtr EventNotifyHandle { get; set; }
    }

    /// <summary>Signals the given events as the capture position passes their offsets.</summary>
    public class Notify : IDisposable
    {
        readonly CaptureBuffer buffer;
        BufferPositionNotify[] positions = new BufferPositionNotify[0];
        System.Threading.Timer timer;
        long lastBytes;

        public Notify(CaptureBuffer buffer) { this.buffer = buffer; buffer.Notify = this; if (buffer.Capturing) Run(buffer); }

        public void SetNotificationPositions(BufferPositionNotify[] positionArray, int numberOfElements)
        {
            positions = new BufferPositionNotify[numberOfElements];
            Array.Copy(positionArray, positions, numberOfElements);
        }

        internal void Run(CaptureBuffer b)
        {
            if (timer == null) timer = new System.Threading.Timer(_ => Tick(), null, 50, 50);
        }

        /// <summary>
        /// The timer polls every 50 ms, so each position signals at most once per tick even if the
        /// ring passed it more often. Example: Size 1000, Offset 200, lastBytes 950 and now 1300
        /// give k 0. The pass at 200 is not after 950, so it is skipped; the next pass at 1200
        /// signals.
        /// </summary>
        void Tick()
        {
            if (!buffer.Capturing || buffer.Size <= 0) return;
            long now = buffer.Captured;
            foreach (BufferPositionNotify p in positions)
            {
                // an offset is passed when a multiple of the ring plus the offset lies in (lastBytes, now]
                long k = (lastBytes - p.Offset) / buffer.Size;
                for (long pass = k * buffer.Size + p.Offset; pass <= now; pass += buffer.Size)
                    if (pass > lastBytes) { Signal(p.EventNotifyHandle); break; }
            }
            lastBytes = now;
        }

        static void Signal(IntPtr handle)
        {
            if (handle == IntPtr.Zero) return;
            using (var e = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset))
            {
                var own = e.SafeWaitHandle;
                e.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, false);
                try { e.Set(); } catch (Exception) { }
                e.SafeWaitHandle = own;
            }
        }

        public void Dispose() { timer?.Dispose(); timer = null; }
    }
}
