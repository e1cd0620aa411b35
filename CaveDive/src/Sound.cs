/*
 * Plays WAV clips through one stereo 16-bit 44.1 kHz waveOut device. Start opens the device and
 * launches a background pump thread that keeps four unmanaged buffers queued, refilling each one
 * with a mix of every active voice as the driver marks it done. Play and Loop turn a cached,
 * resampled clip into a Voice added to a shared list. Fill and FadeTo read and change those voices
 * under a lock on that list, which is the only coordination between callers and the pump. Stop
 * clears the running flag, and the pump's finally block resets and closes the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace CaveDive;

/// <summary>
/// A small software mixer over waveOut: clips are read from the Sounds folder once, then
/// mixed into a ring of buffers on a background thread.
/// </summary>
internal static class Sound
{
    /// <summary>
    /// Four buffers of 2048 frames keep about 186 ms queued (4 × 2048 / 44100 ≈ 0.186 s), which is
    /// both the latency and the margin before an underrun.
    /// </summary>
    private const int Rate = 44100, BufferFrames = 2048, Buffers = 4;  // 2048 frames ≈ 46.4 ms

    private const int WAVE_MAPPER = -1;
    private const uint WHDR_DONE = 1;

    [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint hwo, int uDeviceID, ref WaveFormat pwfx, nint dwCallback, nint dwInstance, int fdwOpen);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint hwo, nint pwh, int cbwh);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint hwo, nint pwh, int cbwh);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(nint hwo, nint pwh, int cbwh);
    [DllImport("winmm.dll")] private static extern int waveOutReset(nint hwo);
    [DllImport("winmm.dll")] private static extern int waveOutClose(nint hwo);

    /// <summary>
    /// Start sets device, and after that only the pump thread uses it; running is volatile because
    /// the pump polls it from its own thread.
    /// </summary>
    private static nint device;
    private static Thread? thread;
    private static volatile bool running;

    /// <summary>
    /// Clips are cached by name; a null entry records a clip that failed to load so it isn't read
    /// again.
    /// </summary>
    private static readonly Dictionary<string, Clip?> Clips = new();
    private static readonly List<Voice> Voices = new();
    private static float master = 0.6f;

    /// <summary>
    /// Values outside 0 to 1 are clamped; Fill reads master once per buffer, so a change takes
    /// effect within one buffer.
    /// </summary>
    public static double Master { get => master; set => master = (float)Math.Clamp(value, 0, 1); }

    public static void Start()
    {
        // A second Start while the device is running is ignored.
        if (running) return;

        try
        {
            // In stereo 16-bit PCM each frame is 4 bytes, so the block align is 4 and the byte
            // rate is 44100 × 4 = 176400.
            var format = new WaveFormat
            {
                wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate,
                wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = Rate * 4
            };

            // An open failure returns quietly with running still false, so Play then returns 0 and
            // nothing is mixed.
            if (waveOutOpen(out device, WAVE_MAPPER, ref format, 0, 0, 0) != 0) return;
            running = true;
            thread = new Thread(Pump) { IsBackground = true, Name = "Sound", Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }

        // No audio device is a headless session, not a broken one.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            running = false;
            BravoTra.Diagnostics.AppLog.Warn("No sound: the audio device couldn't be opened", e);
        }
    }

    public static void Stop()
    {
        if (!running) return;
        running = false;
        // Waits at most half a second for the pump to leave its loop and close the device.
        thread?.Join(500);
    }

    /// <summary>
    /// A handle on a looped voice, so its gain can be eased later.
    /// </summary>
    public sealed class LoopHandle
    {
        internal Voice? Voice;

        /// <summary>
        /// Eases the loop to <paramref name="gain"/> over <paramref name="seconds"/>.
        /// </summary>
        public void FadeTo(double gain, double seconds)
        {
            // A handle from a clip that failed to load has no voice and ignores fades.
            if (Voice is not { } v) return;
            lock (Voices)
            {
                v.Target = (float)gain;
                // Step is the per-frame change that Fill applies: a fade from 0 to 1 over 2 s
                // gives 1 / 88200 per frame, and any duration under one frame, including 0, covers
                // the whole difference in a single frame.
                v.Step = (float)(Math.Abs(v.Target - v.Gain) / Math.Max(1, seconds * Rate));
                // When gain and target are equal the step is 0, so Gain is set outright and Fill
                // sees the two as equal and skips the ramp.
                if (v.Step == 0) v.Gain = v.Target;
            }
        }
    }

    public static LoopHandle Loop(string name)
    {
        var handle = new LoopHandle();
        var clip = Load(name);
        if (clip == null) return handle;
        // A loop starts silent at gain 0 and centred, so it can't be heard until FadeTo raises it;
        // unlike Play, it is added even when the device isn't running.
        var v = new Voice(clip, loop: true, 0, 0);

        lock (Voices)
        {
            Voices.Add(v);
        }

        handle.Voice = v;
        return handle;
    }

    /// <summary>Returns the clip's length in seconds.</summary>
    public static double Play(string name, double gain = 1, double pan = 0)
    {
        // Returns 0 without queuing anything when the device isn't running or the clip couldn't be
        // loaded.
        if (!running || Load(name) is not { } clip) return 0;
        lock (Voices) Voices.Add(new Voice(clip, false, (float)gain, (float)pan));
        // Every clip is stored at Rate, so frames / 44100 gives its length in seconds whatever the
        // file's own rate was.
        return clip.L.Length / (double)Rate;
    }

    public static double Length(string name)
        => Load(name) is { } clip ? clip.L.Length / (double)Rate : 0;

    private static Clip? Load(string name)
    {
        lock (Clips)
        {
            // The lock makes lookup and first load one step, so two threads asking for the same
            // name read the file only once.
            if (Clips.TryGetValue(name, out var cached)) return cached;
            Clip? clip = null;
            try
            {
                clip = ReadWav(Path.Combine(AppContext.BaseDirectory, "Sounds", name + ".wav"));
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                BravoTra.Diagnostics.AppLog.Warn("Sound " + name + " couldn't be read", e);
            }
            Clips[name] = clip;
            return clip;
        }
    }

    /// <summary>16-bit PCM, mono or stereo, resampled linearly to <see cref="Rate"/>.</summary>
    private static Clip ReadWav(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        // The RIFF size field is skipped; the chunk loop below stops on the real stream length
        // instead.
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException();
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException();

        int channels = 0, rate = 0, bits = 0;
        byte[]? data = null;
        // Each chunk needs an 8-byte header holding an id and a size; fewer remaining bytes end
        // the walk.
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            var id = new string(reader.ReadChars(4));
            var size = reader.ReadInt32();
            if (id == "fmt ")
            {
                reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                // The fixed part of fmt is 16 bytes; the seek skips any extension beyond it.
                reader.BaseStream.Seek(size - 16, SeekOrigin.Current);
            }
            else if (id == "data")
            {
                data = reader.ReadBytes(size);
            }
            else
            {
                // Unknown chunks are skipped together with the pad byte that RIFF adds after an
                // odd size.
                reader.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }

        // Only 16-bit mono or stereo with a positive rate is accepted; anything else throws
        // InvalidDataException, which Load logs.
        if (data == null || bits != 16 || channels is < 1 or > 2 || rate <= 0) throw new InvalidDataException();

        // A trailing partial frame is dropped by the integer division.
        var frames = data.Length / (2 * channels);
        var left = new float[frames];
        var right = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            // Dividing by 32768 maps samples to floats in [-1, 1); for mono, the left channel is
            // copied to the right.
            left[i] = BitConverter.ToInt16(data, i * 2 * channels) / 32768f;
            right[i] = channels == 2 ? BitConverter.ToInt16(data, i * 4 + 2) / 32768f : left[i];
        }
        if (rate == Rate) return new Clip(left, right);

        // The long multiply keeps frames × 44100 from overflowing int; a 22050 Hz clip of 1000
        // frames becomes 2000 frames.
        var count = (int)(frames * (long)Rate / rate);
        var outLeft = new float[count];
        var outRight = new float[count];
        for (var i = 0; i < count; i++)
        {
            // In that clip, output frame 3 maps to source position 1.5, so it becomes the average
            // of source frames 1 and 2.
            var at = (double)i * rate / Rate;
            var j = (int)at;
            // The final frame interpolates toward frame 0 because next wraps round with the
            // modulo.
            var next = (j + 1) % frames;
            var t = (float)(at - j);
            outLeft[i] = left[j] + (left[next] - left[j]) * t;
            outRight[i] = right[j] + (right[next] - right[j]) * t;
        }
        return new Clip(outLeft, outRight);
    }

    private static void Pump()
    {
        const int bytes = BufferFrames * 4;
        var headerSize = Marshal.SizeOf<WaveHeader>();
        var data = new nint[Buffers];
        var headers = new nint[Buffers];
        var mix = new float[BufferFrames * 2];
        var pcm = new short[BufferFrames * 2];
        try
        {
            for (var i = 0; i < Buffers; i++)
            {
                // The buffers live in unmanaged memory because the driver reads them after
                // waveOutWrite returns, and managed arrays could move.
                data[i] = Marshal.AllocHGlobal(bytes);
                headers[i] = Marshal.AllocHGlobal(headerSize);
                Marshal.StructureToPtr(new WaveHeader { lpData = data[i], dwBufferLength = bytes }, headers[i], false);
                waveOutPrepareHeader(device, headers[i], headerSize);
                // All four buffers are mixed and queued before the loop starts, so playback begins
                // with the whole ring filled.
                Fill(mix, pcm, data[i]);
                waveOutWrite(device, headers[i], headerSize);
            }

            while (running)
            {
                var wrote = false;
                for (var i = 0; i < Buffers; i++)
                {
                    // The driver sets WHDR_DONE in the header memory once it has played a buffer;
                    // only those buffers are refilled and queued again.
                    if ((Marshal.PtrToStructure<WaveHeader>(headers[i]).dwFlags & WHDR_DONE) == 0) continue;
                    Fill(mix, pcm, data[i]);
                    waveOutWrite(device, headers[i], headerSize);
                    wrote = true;
                }
                // When no buffer is free, the thread sleeps 8 ms, well under one 46 ms buffer,
                // before polling again.
                if (!wrote) Thread.Sleep(8);
            }
        }
        finally
        {
            // Reset returns every queued buffer so its header can be unprepared before the memory
            // is freed.
            waveOutReset(device);
            for (var i = 0; i < Buffers; i++)
            {
                // Slots still at zero were never allocated and are skipped.
                if (headers[i] != IntPtr.Zero)
                {
                    waveOutUnprepareHeader(device, headers[i], headerSize);
                    Marshal.FreeHGlobal(headers[i]);
                }
                if (data[i] != IntPtr.Zero) Marshal.FreeHGlobal(data[i]);
            }
            waveOutClose(device);
        }
    }

    private static void Fill(float[] mix, short[] pcm, nint target)
    {
        Array.Clear(mix);
        // master is read once so the whole buffer uses one volume.
        var volume = master;
        lock (Voices)
        {
            foreach (var voice in Voices)
            {
                // Constant-power pan.
                var panLeft = MathF.Sqrt((1 - voice.Pan) / 2) * 1.41421f;
                // The √2 factor makes a centred pan unity on both sides: pan 0 gives √0.5 ×
                // 1.41421 ≈ 1, while pan 1 gives 0 on the left and about 1.414 on the right.
                var panRight = MathF.Sqrt((1 + voice.Pan) / 2) * 1.41421f;
                var clip = voice.Clip;
                var length = clip.L.Length;
                for (var i = 0; i < BufferFrames; i++)
                {
                    // The fade moves one step per frame toward Target and never overshoots it.
                    if (voice.Gain != voice.Target)
                        voice.Gain = voice.Gain < voice.Target
                            ? Math.Min(voice.Target, voice.Gain + voice.Step)
                            : Math.Max(voice.Target, voice.Gain - voice.Step);
                    if (voice.Position >= length)
                    {
                        // A one-shot voice is marked done and adds nothing for the rest of this
                        // buffer; a looped voice rewinds to frame 0.
                        if (!voice.Loop)
                        {
                            voice.Done = true;
                            break;
                        }
                        voice.Position = 0;
                    }
                    var gain = voice.Gain * volume;
                    // A silent voice skips the mixing but still advances, so a loop that is faded
                    // in later resumes at the position time has carried it to.
                    if (gain > 0)
                    {
                        mix[i * 2] += clip.L[voice.Position] * gain * panLeft;
                        mix[i * 2 + 1] += clip.R[voice.Position] * gain * panRight;
                    }
                    voice.Position++;
                }
            }
            // Finished voices are removed here, on the pump thread, under the same lock.
            Voices.RemoveAll(v => v.Done);
        }

        for (var i = 0; i < mix.Length; i++)
        {
            var s = mix[i];
            // Hard limit outside ±1, gentle soft clip inside.
            s = s > 1 ? 1 : s < -1 ? -1 : s * (1.5f - 0.5f * s * s);
            // Scaling by 32000 rather than 32767 keeps some headroom below the 16-bit limit.
            pcm[i] = (short)(s * 32000);
        }
        // mix and pcm are interleaved left and right, so the copy writes 2048 stereo frames, which
        // fills the buffer exactly.
        Marshal.Copy(pcm, 0, target, pcm.Length);
    }

    /// <summary>
    /// L and R always have the same length and are stored at Rate.
    /// </summary>
    internal sealed class Clip
    {
        public readonly float[] L, R;

        public Clip(float[] left, float[] right)
        {
            L = left;
            R = right;
        }
    }

    internal sealed class Voice
    {
        public readonly Clip Clip;
        public readonly bool Loop;
        public readonly float Pan;
        /// <summary>
        /// Position is a frame index into the clip, and only Fill advances it.
        /// </summary>
        public int Position;
        /// <summary>
        /// FadeTo changes Gain, Target and Step on the caller's thread and Fill changes them on the
        /// pump thread, always under the Voices lock.
        /// </summary>
        public float Gain, Target, Step;
        public bool Done;

        public Voice(Clip clip, bool loop, float gain, float pan)
        {
            Clip = clip;
            Loop = loop;
            Pan = pan;
            Gain = gain;
            Target = gain;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat
    {
        public short wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        /// <summary>
        /// cbSize stays 0 because plain PCM carries no extra format bytes.
        /// </summary>
        public short nBlockAlign, wBitsPerSample, cbSize;
    }

    /// <summary>
    /// The layout follows WAVEHDR, and its nint fields make the size depend on process bitness,
    /// which is why Pump measures it with Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }
}
