/*
 * Decodes a directory of timpani WAV files once into 48 kHz mono float samples and plays them
 * through one shared WinMM output that a background thread feeds with 10 ms stereo PCM16 buffers.
 * Callers get a per-body handle from TryCreate, steer it with SetMix and Strike, and release it
 * with Dispose. Every handle shares the one engine, whose Gate lock guards the client and voice
 * state that the mixer reads. The engine shuts itself down shortly after its last handle is
 * disposed, and the next TryCreate builds a new engine over the same decoded library. Status text
 * from any thread is queued and reaches a log only when a caller pumps it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using RoR2;
namespace Timpanist
{
    /// <summary>
    /// A per-caller handle onto the shared engine. Each instance holds one ClientState slot, and
    /// the engine closes only once every handle has been disposed and ClientCount is back to zero.
    /// </summary>
    public sealed class CustomPcmOutput : IDisposable
    {
        private const int Rate = 48000;
        /// <summary>
        /// 480 frames at 48000 Hz is 10 ms per buffer, so three queued buffers hold about 30 ms of
        /// audio ahead of the device.
        /// </summary>
        private const int Frames = 480;
        private const int BufferCount = 3;
        /// <summary>
        /// These are fixed slot counts: at most 8 handles and 16 strike voices shared by all of
        /// them.
        /// </summary>
        private const int MaxClients = 8;
        private const int MaxStrikes = 16;
        /// <summary>
        /// The limits are 5 MiB per WAV, 96 MiB of WAV for the whole library, 24,000,000 decoded
        /// frames in total (500 s at 48 kHz) and 1,152,000 frames per sample (24 s at 48 kHz).
        /// </summary>
        private const int MaxFileBytes = 5242880;
        private const int MaxLibraryBytes = 100663296;
        private const int MaxDecodedFrames = 24000000;
        private const int MaxSampleFrames = 1152000;
        /// <summary>
        /// This is process-wide state guarded by the global lock. The decoded library outlives any
        /// engine, so later engines reuse it. The current engine is cleared by its worker when it
        /// finishes.
        /// </summary>
        private static Library library;
        private static Engine shared;
        private static bool unsupportedReported;
        /// <summary>
        /// These throttle library loading: a failing directory is retried at most every 5 s, and an
        /// identical error text is logged only once in a row.
        /// </summary>
        private static long nextLibraryTry;
        private static string lastLibraryError;
        private readonly Engine engine;
        private readonly ClientState state;
        private readonly Action<string> logger;
        /// <summary>
        /// Set by Dispose; after that, every public method returns without doing anything.
        /// </summary>
        private bool disposed;
        private CustomPcmOutput(Engine engine, ClientState state, Action<string> logger)
        {
            this.engine = engine;
            this.state = state;
            this.logger = logger;
        }
        /// <summary>
        /// Ready is set by the worker only after it opens the device, so a handle that TryCreate
        /// has just returned can still report false for a short time.
        /// </summary>
        public bool Available
        {
            get { return !disposed && engine.Ready && !engine.Failed; }
        }
        /// <summary>
        /// Returns null instead of throwing when the platform is not Windows, during the 5 s wait
        /// after a failed load, while the current engine is closing or failed, when all slots are
        /// taken, or when starting a new engine throws. Most of these paths queue a message.
        /// </summary>
        public static CustomPcmOutput TryCreate(string directory, Action<string> logger)
        {
            // Flushes messages queued since the last call, such as worker status, before any other
            // work.
            PumpMessages(logger);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // This is reported once per process, so repeated attempts on other platforms stay
                // quiet.
                if (!unsupportedReported)
                {
                    unsupportedReported = true;
                    Message("Custom timpani PCM requires Windows; no native explosion fallback.");
                    PumpMessages(logger);
                }
                return null;
            }
            // Serialises library loading and engine creation with the worker's final clearing of
            // shared.
            lock (global)
            {
                try
                {
                    if (library == null)
                    {
                        if (DateTime.UtcNow.Ticks < nextLibraryTry) return null;
                        try
                        {
                            library = Library.Load(directory);
                            lastLibraryError = null;
                        }
                        catch (Exception caught)
                        {
                            nextLibraryTry = DateTime.UtcNow.AddSeconds(5).Ticks;
                            string error = caught.GetType().Name + ": " + caught.Message;
                            if (error != lastLibraryError)
                            {
                                Message("Custom timpani WAV library unavailable: " + error);
                                lastLibraryError = error;
                            }
                            return null;
                        }
                    }
                    // An engine that is shutting down accepts no clients. Callers get null until
                    // its worker finishes cleanup and clears shared; the next call then creates a
                    // fresh engine.
                    if (shared != null && (shared.Closing || shared.Failed)) return null;
                    // The client is added before Start, so ClientCount is already 1 when the
                    // worker first runs its idle-shutdown check.
                    bool created = shared == null;
                    if (created) shared = new Engine(library);
                    var client = shared.Add();
                    // Add also fails when slots are still held by disposed clients whose audio has
                    // not faded yet, because Render frees those slots only afterwards.
                    if (client == null)
                    {
                        Message("Custom timpani client limit reached (8); this body remains silent.");
                        return null;
                    }
                    var output = new CustomPcmOutput(shared, client, logger);
                    if (created)
                    {
                        try
                        {
                            shared.Start();
                        }
                        catch
                        {
                            // Dropping the unstarted engine lets the next call build a new one.
                            // The rethrown exception reaches the outer catch, which queues it and
                            // returns null.
                            shared = null;
                            throw;
                        }
                    }
                    return output;
                }
                catch (Exception caught)
                {
                    Message("Custom timpani audio unavailable: " + caught.GetType().Name + ": " + caught.Message);
                    return null;
                }
            }
        }
        /// <summary>
        /// Lets the holder of a handle flush queued messages through the logger it was created
        /// with.
        /// </summary>
        public void PumpLogs()
        {
            PumpMessages(logger);
        }
        /// <summary>
        /// Delivers at most 16 messages per call. Each is dequeued under the lock, but the logger
        /// runs outside it, so logging never holds messageGate. A logger exception discards that
        /// message. A null logger leaves the queue untouched.
        /// </summary>
        public static void PumpMessages(Action<string> logger)
        {
            if (logger == null) return;
            for (int i = 0; i < 16; i++)
            {
                string text;
                lock (messageGate)
                {
                    if (messages.Count == 0) break;
                    text = messages.Dequeue();
                }
                try
                {
                    logger(text);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// The queue is capped at 32 entries; later messages are dropped until a pump drains it.
        /// </summary>
        private static void Message(string text)
        {
            lock (messageGate)
            {
                if (messages.Count < 32) messages.Enqueue(text);
            }
        }
        /// <summary>
        /// Non-finite input maps to min, so a NaN gain becomes silence and a NaN pan becomes full
        /// left.
        /// </summary>
        private static float Clamp(float x, float min, float max)
        {
            if (float.IsNaN(x) || float.IsInfinity(x)) return min;
            return Math.Max(min, Math.Min(max, x));
        }
        /// <summary>
        /// Only sets targets: Render ramps the current gains and the loop envelopes toward them
        /// frame by frame.
        /// </summary>
        public void SetMix(float gain, float pan, bool audible, bool leftRoll, int leftTuning, bool rightRoll, int rightTuning, float rollGain)
        {
            if (disposed) return;
            lock (engine.Gate)
            {
                // A disposed client keeps its slot until it has faded out, but it no longer
                // accepts changes.
                if (!state.Active) return;
                state.Audible = audible;
                gain = audible ? Clamp(gain, 0f, 1f) : 0f;
                pan = Clamp(pan, -1f, 1f);
                // This is equal-power panning. Pan 0 gives about 0.707 of the gain per side; pan 1
                // gives L = 0 and R = gain. Going inaudible forces both targets to 0.
                state.TargetL = gain * (float)Math.Sqrt((1f - pan) * 0.5);
                state.TargetR = gain * (float)Math.Sqrt((1f + pan) * 0.5);
                // Tunings are clamped to 0..2 to index the low, mid and high entries.
                int left = Math.Max(0, Math.Min(2, leftTuning));
                int right = Math.Max(0, Math.Min(2, rightTuning));
                // A paired recording is used only when both sides roll. Pairs is indexed [left
                // tuning, right tuning], and an entry is null when that split file was not loaded.
                Sample pair = leftRoll && rightRoll ? engine.Bank.Pairs[left, right] : null;
                // Logged once per client, the first time an audible double roll has no paired
                // file.
                if (audible && leftRoll && rightRoll && pair == null && !state.PairWarning)
                {
                    state.PairWarning = true;
                    Message("Paired roll WAV missing; mixing the two individual continuous roll recordings.");
                }
                // The loop slots are 0 for the left roll, 1 for the right roll and 2 for the pair.
                // A loaded pair replaces both individual loops. Changing Wanted makes Render fade
                // the old sample out before the new one starts from its beginning.
                state.Loops[0].Wanted = audible && leftRoll && pair == null ? engine.Bank.Rolls[0, left] : null;
                state.Loops[1].Wanted = audible && rightRoll && pair == null ? engine.Bank.Rolls[1, right] : null;
                state.Loops[2].Wanted = audible ? pair : null;
                // One roll gain applies to all three loop slots.
                foreach (var loop in state.Loops) loop.Level = Clamp(rollGain, 0f, 1f);
                // Going inaudible also starts the 10 ms stop fade on this client's strikes. The
                // loops fade because Wanted is now null.
                if (!audible)
                {
                    foreach (var strike in engine.Strikes)
                    {
                        if (strike.Owner == state) strike.Stopping = true;
                    }
                }
            }
        }
        public void Strike(bool right, int tuning, float gain)
        {
            if (disposed) return;
            lock (engine.Gate)
            {
                // Strikes are ignored while the client is inaudible or disposed, or while the
                // engine has failed or is closing.
                if (!state.Active || !state.Audible || engine.Failed || engine.Closing) return;
                StrikeVoice voice = null;
                // The first free voice is used. With all 16 busy the strike is dropped, and
                // playing voices are never taken over.
                foreach (var candidate in engine.Strikes)
                {
                    if (candidate.Owner == null)
                    {
                        voice = candidate;
                        break;
                    }
                }
                if (voice == null) return;
                int side = right ? 1 : 0;
                int pitch = Math.Max(0, Math.Min(2, tuning));
                var variants = engine.Bank.Strikes[side, pitch].Variants;
                // Takes rotate per side and tuning for each client: with three takes, successive
                // strikes use variants 0, 1, 2, 0 and so on.
                int variant = state.Variant[side, pitch];
                state.Variant[side, pitch] = (variant + 1) % variants.Length;
                voice.Owner = state;
                voice.Sample = variants[variant];
                voice.Position = 0;
                voice.Level = Clamp(gain, 0f, 1f);
                // Starting the envelope at 0 gives the strike its attack ramp in Render. Level
                // stays fixed for the strike's lifetime.
                voice.Envelope = 0f;
                voice.Stopping = false;
            }
        }
        /// <summary>
        /// Releases the handle only logically. Render frees the slot later, once this client's
        /// gains and loops have faded to zero.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (engine.Gate)
            {
                if (!state.Active) return;
                state.Active = false;
                state.Audible = false;
                state.TargetL = state.TargetR = 0f;
                foreach (var loop in state.Loops) loop.Wanted = null;
                foreach (var strike in engine.Strikes)
                {
                    if (strike.Owner == state) strike.Stopping = true;
                }
                // When the last client leaves, CloseAfter records the time in milliseconds. The
                // worker shuts down if ClientCount is still zero 60 ms later.
                engine.ClientCount--;
                if (engine.ClientCount == 0) engine.CloseAfter = Environment.TickCount;
            }
        }
        /// <summary>
        /// global guards library, shared and the retry fields; messageGate guards only the message
        /// queue, which any thread may touch.
        /// </summary>
        private static readonly object global = new object();
        private static readonly object messageGate = new object();
        private static readonly Queue<string> messages = new Queue<string>();
        /// <summary>
        /// One looping roll. Sample is what currently plays and Wanted is what the caller asked
        /// for. Envelope ramps toward Level only while the two match.
        /// </summary>
        private sealed class LoopVoice
        {
            public Sample Sample;
            public Sample Wanted;
            public int Position;
            public float Envelope;
            public float Level;
        }
        /// <summary>
        /// Mix state for one handle, written under Gate by callers and read by Render. SetMix sets
        /// the target gains and Render ramps the current gains toward them. Variant holds the next
        /// strike take per side and tuning.
        /// </summary>
        private sealed class ClientState
        {
            public bool Audible;
            public bool PairWarning;
            public float TargetL;
            public float TargetR;
            public float CurrentL;
            public float CurrentR;
            public bool Active = true;
            public readonly int[,] Variant = new int[2, 3];
            public readonly LoopVoice[] Loops = { new LoopVoice(), new LoopVoice(), new LoopVoice() };
        }
        /// <summary>
        /// A pooled strike voice; a null Owner marks it free. The strike is panned by its owner's
        /// current gains, so later pan changes move strikes that are already sounding.
        /// </summary>
        private sealed class StrikeVoice
        {
            public ClientState Owner;
            public Sample Sample;
            public int Position;
            public float Envelope;
            public float Level;
            public bool Stopping;
        }
        /// <summary>
        /// Mono 48 kHz samples in the range -1 to 1.
        /// </summary>
        private sealed class Sample
        {
            public readonly float[] Data;
            public Sample(float[] data)
            {
                Data = data;
            }
        }
        private sealed class StrikeSet
        {
            public readonly Sample[] Variants;
            public StrikeSet(Sample[] variants)
            {
                Variants = variants;
            }
        }
        /// <summary>
        /// The decoded sample bank. Strikes and Rolls are indexed [side, tuning], and Pairs is
        /// indexed [left tuning, right tuning].
        /// </summary>
        private sealed class Library
        {
            public long SourceBytes;
            public int DecodedSourceFrames;
            public int StrikeCount;
            public int IndividualRollCount;
            public int PairCount;
            public readonly StrikeSet[,] Strikes = new StrikeSet[2, 3];
            public readonly Sample[,] Rolls = new Sample[2, 3];
            public readonly Sample[,] Pairs = new Sample[3, 3];
            private static readonly string[] tuning = { "low", "mid", "high" };
            /// <summary>
            /// Reads the twelve required files first (left and right, each at low, mid and high,
            /// with one strike and one roll each). It then tries up to five extra strike takes per
            /// side and tuning, and up to nine split roll pairs. Byte and frame totals pass through
            /// every read by ref, so the library-wide limits cover all files. A bad required file
            /// throws out of Load; a bad optional file is skipped.
            /// </summary>
            public static Library Load(string directory)
            {
                var result = new Library();
                long sourceBytes = 0;
                int decodedFrames = 0;
                int pairCount = 0;
                int strikeCount = 0;
                for (int side = 0; side < 2; side++)
                {
                    for (int pitch = 0; pitch < 3; pitch++)
                    {
                        string prefix = (side == 0 ? "left" : "right") + "-" + tuning[pitch];
                        // Each StrikeSet starts with only the required take; the second pass
                        // rebuilds it with any extra takes appended.
                        result.Strikes[side, pitch] = new StrikeSet(new[] { Read(Path.Combine(directory, prefix + "-strike.wav"), false, ref sourceBytes, ref decodedFrames) });
                        result.Rolls[side, pitch] = Read(Path.Combine(directory, prefix + "-roll.wav"), true, ref sourceBytes, ref decodedFrames);
                    }
                }
                for (int side = 0; side < 2; side++)
                {
                    for (int pitch = 0; pitch < 3; pitch++)
                    {
                        string prefix = (side == 0 ? "left" : "right") + "-" + tuning[pitch];
                        var takes = new List<Sample>(result.Strikes[side, pitch].Variants);
                        for (int take = 2; take <= 6; take++)
                        {
                            // Take numbers are two digits, so the names run from -strike-02 to
                            // -strike-06. Gaps are allowed because each take is checked on its
                            // own.
                            var extra = Optional(Path.Combine(directory, prefix + "-strike-" + take.ToString("00") + ".wav"), false, ref sourceBytes, ref decodedFrames);
                            if (extra != null) takes.Add(extra);
                        }
                        result.Strikes[side, pitch] = new StrikeSet(takes.ToArray());
                        strikeCount += takes.Count;
                    }
                }
                for (int left = 0; left < 3; left++)
                {
                    for (int right = 0; right < 3; right++)
                    {
                        // Pair names use numeric tunings from 0 (low) to 2 (high); for example,
                        // split-0-2-roll.wav is left low with right high.
                        result.Pairs[left, right] = Optional(Path.Combine(directory, "split-" + left.ToString() + "-" + right.ToString() + "-roll.wav"), true, ref sourceBytes, ref decodedFrames);
                        if (result.Pairs[left, right] != null) pairCount++;
                    }
                }
                result.SourceBytes = sourceBytes;
                result.DecodedSourceFrames = decodedFrames;
                result.StrikeCount = strikeCount;
                // This is a constant because all six rolls are required, and Load would already
                // have thrown if one failed.
                result.IndividualRollCount = 6;
                result.PairCount = pairCount;
                Message("Loaded timpani PCM library once: " + strikeCount.ToString() + " strike takes, 6 individual rolls, " + pairCount.ToString() + " paired rolls; " + sourceBytes.ToString() + " WAV bytes.");
                return result;
            }
            /// <summary>
            /// A missing optional file returns null silently. A file that exists but fails to read
            /// has its counted bytes and frames restored, so it uses none of the limits, and a
            /// message names it.
            /// </summary>
            private static Sample Optional(string path, bool loop, ref long sourceBytes, ref int decodedFrames)
            {
                if (!File.Exists(path)) return null;
                long previousBytes = sourceBytes;
                int previousFrames = decodedFrames;
                try
                {
                    return Read(path, loop, ref sourceBytes, ref decodedFrames);
                }
                catch (Exception caught)
                {
                    sourceBytes = previousBytes;
                    decodedFrames = previousFrames;
                    Message("Optional timpani WAV skipped: " + Path.GetFileName(path) + ": " + caught.Message);
                    return null;
                }
            }
            private static Sample Read(string path, bool loop, ref long sourceBytes, ref int decodedFrames)
            {
                var info = new FileInfo(path);
                if (!info.Exists) throw new FileNotFoundException("Required timpani WAV missing", path);
                // The size is checked before the file is opened; 44 bytes is the canonical minimal
                // PCM WAV header.
                if (info.Length < 44 || info.Length > MaxFileBytes || (sourceBytes += info.Length) > MaxLibraryBytes)
                    throw new InvalidDataException("Audio library/file byte limit");
                int sampleRate = 0;
                int channels = 0;
                int bits = 0;
                int format = 0;
                byte[] pcm = null;
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Expected RIFF WAV: " + path);
                    uint riffLength = reader.ReadUInt32();
                    // The declared RIFF length plus its 8-byte header must fit within the file,
                    // and chunks are walked only up to that end.
                    if (new string(reader.ReadChars(4)) != "WAVE" || (long)(riffLength + 8UL) > reader.BaseStream.Length)
                        throw new InvalidDataException("Invalid WAVE length");
                    long end = riffLength + 8L;
                    // Each chunk has a 4-byte id and a 4-byte size, and an odd-sized chunk is
                    // followed by one pad byte. The seek after each chunk skips that pad byte, any
                    // unread fmt bytes, and any unknown chunk.
                    while (reader.BaseStream.Position + 8 <= end)
                    {
                        string id = new string(reader.ReadChars(4));
                        uint size = reader.ReadUInt32();
                        long next = reader.BaseStream.Position + size;
                        if (next > end || size > MaxFileBytes) throw new InvalidDataException("Invalid WAVE chunk");
                        if (id == "fmt ")
                        {
                            if (size < 16) throw new InvalidDataException("Short WAVE format");
                            format = reader.ReadUInt16();
                            channels = reader.ReadUInt16();
                            sampleRate = reader.ReadInt32();
                            // The byte-rate field is read only to advance the reader past it.
                            reader.ReadInt32();
                            ushort blockAlign = reader.ReadUInt16();
                            bits = reader.ReadUInt16();
                            // A block alignment of channels times 2 ties the layout to 16-bit
                            // frames before the bit depth itself is checked below.
                            if (blockAlign != channels * 2) throw new InvalidDataException("WAVE PCM block alignment");
                        }
                        else if (id == "data")
                        {
                            if (pcm != null) throw new InvalidDataException("Multiple WAVE data chunks unsupported");
                            pcm = reader.ReadBytes((int)size);
                            if (pcm.Length != (int)size) throw new EndOfStreamException();
                        }
                        reader.BaseStream.Position = next + (size & 1);
                    }
                }
                // Only uncompressed PCM (format 1) at 16 bits, with one or two channels and a rate
                // of 8 to 96 kHz, is accepted. The data must also be a whole number of frames.
                if (format != 1 || (channels != 1 && channels != 2) || bits != 16 || sampleRate < 8000 || sampleRate > 96000 || pcm == null || pcm.Length % (channels * 2) != 0)
                    throw new InvalidDataException("Expected mono/stereo PCM16 WAV, 8-96kHz: " + path);
                int sourceFrames = pcm.Length / (channels * 2);
                // This is the length after conversion to 48 kHz: 44,100 frames at 44.1 kHz become
                // 48,000. Under 2,400 frames (50 ms), over 24 s, or past the library's decoded
                // total is rejected.
                int frames = (int)Math.Round(sourceFrames * (double)Rate / sampleRate);
                if (frames < 2400 || frames > MaxSampleFrames || (decodedFrames += frames) > MaxDecodedFrames)
                    throw new InvalidDataException("Audio duration/decoded-memory limit");
                var data = new float[frames];
                // Resamples by linear interpolation and averages the channels to mono. At 44.1
                // kHz, output frame 1 falls at source position 0.91875, so it takes frame 0 plus
                // 0.91875 of the step to frame 1. Indices are clamped to the last source frame, so
                // the final outputs never read past the data.
                for (int i = 0; i < frames; i++)
                {
                    double position = (double)i * sampleRate / Rate;
                    int first = Math.Min(sourceFrames - 1, (int)position);
                    int second = Math.Min(sourceFrames - 1, first + 1);
                    float fraction = (float)(position - first);
                    float a = 0f;
                    float b = 0f;
                    for (int channel = 0; channel < channels; channel++)
                    {
                        a += BitConverter.ToInt16(pcm, (first * channels + channel) * 2) / 32768f;
                        b += BitConverter.ToInt16(pcm, (second * channels + channel) * 2) / 32768f;
                    }
                    data[i] = (a + (b - a) * fraction) / channels;
                }
                // A loop is shortened by fade frames, and its first fade frames are crossfaded
                // with the removed tail using a raised cosine. With 48,000 frames, fade is 240 and
                // the loop keeps 47,760 frames. looped[0] is almost all data[47760], the frame
                // that followed the loop's last frame, and looped[239] is exactly data[239].
                if (loop)
                {
                    int fade = Math.Min(240, frames / 8);
                    var looped = new float[frames - fade];
                    for (int i = 0; i < looped.Length; i++)
                    {
                        float weight = i < fade ? (float)(0.5 - 0.5 * Math.Cos(Math.PI * (i + 1) / fade)) : 1f;
                        looped[i] = i < fade ? data[frames - fade + i] * (1f - weight) + data[i] * weight : data[i];
                    }
                    data = looped;
                }
                return new Sample(data);
            }
        }
        /// <summary>
        /// Owns the mixer and the device. Clients and strike voices are changed under Gate by
        /// caller threads and read under Gate by Render on the worker thread. Ready, Failed and
        /// Closing are volatile, so they can be read without the lock.
        /// </summary>
        private sealed class Engine
        {
            public readonly Library Bank;
            public volatile bool Ready;
            public volatile bool Failed;
            public volatile bool Closing;
            /// <summary>
            /// ClientCount counts live handles, not occupied slots: Dispose lowers it at once,
            /// while Render frees the slot later.
            /// </summary>
            public int ClientCount;
            public int CloseAfter;
            private Thread worker;
            private IntPtr device;
            public readonly object Gate = new object();
            public readonly StrikeVoice[] Strikes = new StrikeVoice[MaxStrikes];
            private readonly ClientState[] clients = new ClientState[MaxClients];
            private readonly NativeBuffer[] buffers = new NativeBuffer[BufferCount];
            /// <summary>
            /// Interleaved stereo scratch for one buffer, copied into the native block after each
            /// render.
            /// </summary>
            private readonly short[] output = new short[Frames * 2];
            public Engine(Library bank)
            {
                Bank = bank;
                for (int i = 0; i < Strikes.Length; i++) Strikes[i] = new StrikeVoice();
            }
            /// <summary>
            /// Takes the first empty slot. It returns null when the engine is closing or failed, or
            /// when every slot is occupied.
            /// </summary>
            public ClientState Add()
            {
                lock (Gate)
                {
                    if (Closing || Failed) return null;
                    for (int i = 0; i < clients.Length; i++)
                    {
                        if (clients[i] == null)
                        {
                            var client = new ClientState();
                            clients[i] = client;
                            ClientCount++;
                            return client;
                        }
                    }
                    return null;
                }
            }
            /// <summary>
            /// Returns at once, and the device is opened on the worker, so an open failure shows up
            /// through Failed and a queued message rather than as an exception here.
            /// </summary>
            public void Start()
            {
                worker = new Thread(Work) { IsBackground = true, Name = "Timpanist PCM output" };
                worker.Start();
            }
            /// <summary>
            /// Opens the default device through WAVE_MAPPER (uint.MaxValue) with no callback, so
            /// completion is found by polling each header's flags. It cycles through the buffers in
            /// a fixed ring, rendering into each one when it was never submitted or the device has
            /// finished it, and otherwise sleeps 2 ms. Any exception ends the loop, and the finally
            /// block always runs cleanup.
            /// </summary>
            private void Work()
            {
                try
                {
                    var format = new WaveFormat { Format = 1, Channels = 2, SamplesPerSecond = Rate, BytesPerSecond = Rate * 4, BlockAlign = 4, Bits = 16, ExtraSize = 0 };
                    IntPtr opened;
                    Check(Native.waveOutOpen(out opened, uint.MaxValue, ref format, UIntPtr.Zero, UIntPtr.Zero, 0), "open");
                    device = opened;
                    for (int i = 0; i < buffers.Length; i++)
                    {
                        buffers[i] = new NativeBuffer();
                        buffers[i].Prepare(device);
                    }
                    Ready = true;
                    Message("Custom timpani WinMM PCM ready: 48 kHz stereo, three 10 ms buffers; owned volume/pan, independent of Wwise SFX bus.");
                    int current = 0;
                    while (true)
                    {
                        lock (Gate)
                        {
                            // This is the idle shutdown. Closing is set under Gate, so Add cannot
                            // add a client after this decision.
                            if (ClientCount == 0 && Environment.TickCount - CloseAfter >= 60)
                            {
                                Closing = true;
                                break;
                            }
                        }
                        var buffer = buffers[current];
                        // Blocks are played in submission order, so only the next buffer in the
                        // ring needs checking. Only Render runs under Gate; the copy and the write
                        // happen outside the lock.
                        if (!buffer.Submitted || buffer.Done)
                        {
                            lock (Gate) Render();
                            Marshal.Copy(output, 0, buffer.Data, output.Length);
                            // A nonzero result throws here, which marks the engine failed and
                            // shuts it down.
                            Check(Native.waveOutWrite(device, buffer.Header, (uint)NativeBuffer.HeaderSize), "write");
                            buffer.Submitted = true;
                            current = (current + 1) % buffers.Length;
                        }
                        else Thread.Sleep(2);
                    }
                }
                catch (Exception caught)
                {
                    Failed = true;
                    Closing = true;
                    Message("Custom timpani PCM stopped: " + caught.GetType().Name + ": " + caught.Message);
                }
                finally
                {
                    // Cleanup can fail while the device still holds buffers. It is retried with
                    // waits that grow from 200 ms to a 2 s cap until it succeeds. shared is
                    // cleared only afterwards, so TryCreate keeps returning null until the device
                    // and its buffers are released.
                    Ready = false;
                    Closing = true;
                    int retries = 0;
                    while (!Cleanup())
                    {
                        if (retries == 0) Message("PCM cleanup retained native resources for retry; new output waits for successful cleanup.");
                        retries = Math.Min(19, retries + 1);
                        Thread.Sleep(100 + retries * 100);
                    }
                    lock (global)
                    {
                        // shared is cleared only if it still points to this engine.
                        if (shared == this) shared = null;
                    }
                    Message("Custom timpani PCM device and all native buffers closed.");
                }
            }
            /// <summary>
            /// Resets the device, which hands back the queued buffers, then unprepares each header
            /// and closes the device. A failing step returns false with device still set, so the
            /// next attempt starts again from the reset; buffers already unprepared are skipped.
            /// Native memory is freed only after the device is closed, or when it was never opened.
            /// </summary>
            private bool Cleanup()
            {
                if (device != IntPtr.Zero)
                {
                    uint result;
                    try
                    {
                        result = Native.waveOutReset(device);
                    }
                    catch
                    {
                        return false;
                    }
                    if (result != 0) return false;
                    foreach (var buffer in buffers)
                    {
                        if (buffer != null && !buffer.Unprepare(device)) return false;
                    }
                    try
                    {
                        if (Native.waveOutClose(device) != 0) return false;
                    }
                    catch
                    {
                        return false;
                    }
                    device = IntPtr.Zero;
                }
                foreach (var buffer in buffers)
                {
                    if (buffer != null) buffer.Free();
                }
                return true;
            }
            /// <summary>
            /// Steps x toward target by at most step without overshooting; every per-frame ramp
            /// uses it.
            /// </summary>
            private static float Move(float x, float target, float step)
            {
                if (x < target) return Math.Min(target, x + step);
                return Math.Max(target, x - step);
            }
            /// <summary>
            /// Fills output with 480 stereo frames. In each frame, client gains step 1/720 toward
            /// their targets (15 ms from 0 to 1) and loop envelopes step 1/960 (20 ms). Strike
            /// envelopes rise over 96 frames (2 ms), or fall over 480 frames (10 ms) when stopping.
            /// Afterwards, slots held by disposed clients that have gone silent are freed.
            /// </summary>
            private void Render()
            {
                for (int frame = 0; frame < Frames; frame++)
                {
                    float left = 0f;
                    float right = 0f;
                    foreach (var client in clients)
                    {
                        if (client == null) continue;
                        client.CurrentL = Move(client.CurrentL, client.TargetL, 0.0013888889f);
                        client.CurrentR = Move(client.CurrentR, client.TargetR, 0.0013888889f);
                        foreach (var loop in client.Loops)
                        {
                            // A slot only switches from silence: a new Wanted waits until the
                            // previous Sample has faded to 0 and been cleared, then starts at
                            // position 0.
                            if (loop.Sample == null && loop.Wanted != null)
                            {
                                loop.Sample = loop.Wanted;
                                loop.Position = 0;
                            }
                            loop.Envelope = Move(loop.Envelope, loop.Sample != null && loop.Sample == loop.Wanted ? loop.Level : 0f, 0.0010416667f);
                            if (loop.Sample == null) continue;
                            float value = loop.Sample.Data[loop.Position++] * loop.Envelope;
                            if (loop.Position >= loop.Sample.Data.Length) loop.Position = 0;
                            left += value * client.CurrentL;
                            right += value * client.CurrentR;
                            // Once faded, the old sample is dropped, and the next frame picks up
                            // Wanted if one is set.
                            if (loop.Envelope <= 0f && loop.Sample != loop.Wanted)
                            {
                                loop.Sample = null;
                                loop.Position = 0;
                            }
                        }
                    }
                    foreach (var voice in Strikes)
                    {
                        var owner = voice.Owner;
                        if (owner == null) continue;
                        // The attack step is 1/(48000 × 0.002) = 1/96 per frame, and the release
                        // step is 1/480.
                        voice.Envelope = Move(voice.Envelope, voice.Stopping ? 0 : 1, 1f / (Rate * (voice.Stopping ? 0.01f : 0.002f)));
                        int remaining = voice.Sample.Data.Length - voice.Position;
                        // A linear fade over the last 240 frames (5 ms) brings every take to zero
                        // gain at its end; with 120 frames left, the gain is 0.5.
                        float tail = Math.Min(1f, remaining / 240f);
                        float value = voice.Sample.Data[voice.Position++] * voice.Level * voice.Envelope * tail;
                        left += value * owner.CurrentL;
                        right += value * owner.CurrentR;
                        // The voice returns to the pool after its last frame, or once a stop fade
                        // reaches zero.
                        if (voice.Position >= voice.Sample.Data.Length || (voice.Stopping && voice.Envelope <= 0f))
                        {
                            voice.Owner = null;
                            voice.Sample = null;
                        }
                    }
                    // tanh soft-clips the sum. A sum of 1.0 gives tanh(0.75) ≈ 0.635, about
                    // 20,800, and no sum can exceed ±32,760, so the short cast never wraps.
                    output[frame * 2] = (short)(Math.Tanh(left * 0.75f) * 32760d);
                    output[frame * 2 + 1] = (short)(Math.Tanh(right * 0.75f) * 32760d);
                }
                // A disposed client's slot is freed only after its current gains have ramped to 0
                // and all its loops have faded and cleared.
                for (int i = 0; i < clients.Length; i++)
                {
                    var client = clients[i];
                    if (client == null || client.Active || client.CurrentL > 0f || client.CurrentR > 0f) continue;
                    bool playing = false;
                    foreach (var loop in client.Loops)
                    {
                        if (loop.Sample != null)
                        {
                            playing = true;
                            break;
                        }
                    }
                    if (!playing) clients[i] = null;
                }
            }
            /// <summary>
            /// Turns any nonzero MMRESULT into an exception, which ends the worker loop.
            /// </summary>
            private static void Check(uint result, string operation)
            {
                if (result != 0) throw new InvalidOperationException("waveOut " + operation + " MMRESULT=" + result.ToString());
            }
        }
        /// <summary>
        /// Holds one unmanaged header and one 10 ms block (480 frames × 4 bytes) for waveOut. Both
        /// come from the global heap, so their addresses stay fixed while the device uses them.
        /// </summary>
        private sealed class NativeBuffer
        {
            public static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));
            private static readonly int FlagsOffset = Marshal.OffsetOf(typeof(WaveHeader), "Flags").ToInt32();
            public IntPtr Header;
            public IntPtr Data;
            public bool Submitted;
            private bool prepared;
            /// <summary>
            /// Reads dwFlags straight from unmanaged memory, where the device updates it; the value
            /// 1 is WHDR_DONE.
            /// </summary>
            public bool Done
            {
                get { return (Marshal.ReadInt32(Header, FlagsOffset) & 1) != 0; }
            }
            /// <summary>
            /// Memory is allocated before preparing, so if preparing throws, the pointers are still
            /// held here and Cleanup's Free releases them.
            /// </summary>
            public void Prepare(IntPtr device)
            {
                Data = Marshal.AllocHGlobal(Frames * 4);
                Header = Marshal.AllocHGlobal(HeaderSize);
                Marshal.StructureToPtr(new WaveHeader { Data = Data, Length = Frames * 4 }, Header, false);
                uint result = Native.waveOutPrepareHeader(device, Header, (uint)HeaderSize);
                if (result != 0) throw new InvalidOperationException("waveOut prepare MMRESULT=" + result.ToString());
                prepared = true;
            }
            /// <summary>
            /// Succeeds at once for a header that is not prepared, so a retried Cleanup can run its
            /// whole loop again.
            /// </summary>
            public bool Unprepare(IntPtr device)
            {
                if (!prepared) return true;
                uint result;
                try
                {
                    result = Native.waveOutUnprepareHeader(device, Header, (uint)HeaderSize);
                }
                catch
                {
                    return false;
                }
                if (result != 0) return false;
                prepared = false;
                return true;
            }
            /// <summary>
            /// A second call does nothing, because each pointer is zeroed after it is freed.
            /// </summary>
            public void Free()
            {
                if (Header != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Header);
                    Header = IntPtr.Zero;
                }
                if (Data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Data);
                    Data = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// WinMM entry points; each one returns an MMRESULT, where 0 means success.
        /// </summary>
        private static class Native
        {
            [DllImport("winmm.dll", EntryPoint = "waveOutOpen", ExactSpelling = true)]
            internal static extern uint waveOutOpen(out IntPtr output, uint device, ref WaveFormat format, UIntPtr callback, UIntPtr instance, uint flags);
            [DllImport("winmm.dll", EntryPoint = "waveOutPrepareHeader", ExactSpelling = true)]
            internal static extern uint waveOutPrepareHeader(IntPtr output, IntPtr header, uint bytes);
            [DllImport("winmm.dll", EntryPoint = "waveOutWrite", ExactSpelling = true)]
            internal static extern uint waveOutWrite(IntPtr output, IntPtr header, uint bytes);
            [DllImport("winmm.dll", EntryPoint = "waveOutReset", ExactSpelling = true)]
            internal static extern uint waveOutReset(IntPtr output);
            [DllImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader", ExactSpelling = true)]
            internal static extern uint waveOutUnprepareHeader(IntPtr output, IntPtr header, uint bytes);
            [DllImport("winmm.dll", EntryPoint = "waveOutClose", ExactSpelling = true)]
            internal static extern uint waveOutClose(IntPtr output);
        }
        /// <summary>
        /// Mirrors WAVEFORMATEX; Pack = 2 keeps it at 18 bytes with no padding after the last
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat
        {
            public ushort Format;
            public ushort Channels;
            public uint SamplesPerSecond;
            public uint BytesPerSecond;
            public ushort BlockAlign;
            public ushort Bits;
            public ushort ExtraSize;
        }
        /// <summary>
        /// Mirrors WAVEHDR in default sequential layout. NativeBuffer locates Flags by its field
        /// name, so that name must stay unchanged.
        /// </summary>
        private struct WaveHeader
        {
            public IntPtr Data;
            public uint Length;
            public uint Recorded;
            public UIntPtr User;
            public uint Flags;
            public uint Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }
    }
    public sealed class DevelopmentHarness : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Logs, for the command's sender body, its authority, secondary stock, the controller's
        /// visual mask, the body state name, grounding and positions, without changing anything. A
        /// sender without a controller gets a short notice instead.
        /// </summary>
        [ConCommand(commandName = "timpanist_probe", flags = ConVarFlags.None, helpText = "Read-only Timpanist state, skill stocks and motor diagnostics.")]
        private static void Probe(ConCommandArgs args)
        {
            CharacterBody body = args.senderBody;
            TimpanistController controller = body ? body.GetComponent<TimpanistController>() : null;
            if (!controller)
            {
                Plugin.Log("No Timpanist sender body");
                return;
            }
            Plugin.Log(string.Format("TIMP 0.3.2 authority={0} secondaryStock={1} rollMask={2} bodyState={3} grounded={4} position={5} foot={6}",
                body.hasEffectiveAuthority, body.skillLocator.secondary.stock, controller.VisualMask, controller.BodyMachine.state.GetType().Name,
                body.characterMotor.isGrounded, body.transform.position, body.footPosition));
        }
    }
}
