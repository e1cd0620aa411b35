/*
 * Turns a list of sparkle start times and sweeps into one in-memory stereo WAV and plays it. Play
 * returns early on an empty list, since Wave finds the latest start with Max, which would throw on
 * an empty list. Play then hands the bytes to a SoundPlayer kept in a static field. Wave adds each
 * tink's decaying partials into left and right buffers, writes a PCM header, and clamps the
 * samples to 16 bits after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using BravoTra.Diagnostics;

namespace CaveDive.Ads;

/// <summary>
/// The sparkles' tinks: a bell-like tone for each, synthesised rather than
/// bundled, panned by its sweep and started at its own time, mixed into one
/// stereo WAV and played.
/// </summary>
internal static class Tinks
{
    /// <summary>
    /// The pitches the tinks take in turn, in hertz.
    /// </summary>
    private static readonly double[] Pitches = [2093, 2349.3, 2637, 3136, 3520];

    /// <summary>
    /// The player sounding the last tinks, kept while it plays.
    /// </summary>
    private static SoundPlayer? playing;

    public static void Play(IReadOnlyList<(double At, double Sweep)> tinks)
    {
        if (tinks.Count == 0)
        {
            return;
        }

        try
        {
            // Each call replaces the kept player. SoundPlayer.Play returns at once and sounds the
            // WAV on its own thread.
            playing = new SoundPlayer(new MemoryStream(Wave(tinks)));
            playing.Play();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            AppLog.Warn("The sparkles' tinks couldn't play", ex);
        }
    }

    /// <summary>
    /// The tinks as a 16-bit stereo WAV: each starts at its time in seconds,
    /// takes the next pitch, and is panned by its sweep from -1 (left) to 1
    /// (right).
    /// </summary>
    internal static byte[] Wave(IReadOnlyList<(double At, double Sweep)> tinks)
    {
        // The buffer covers the latest start plus one full tink, plus one sample. A last tink at
        // 0.5 s gives (0.5 + 0.7) × 48000 + 1 = 57601 frames.
        int count = (int)((tinks.Max(t => t.At) + Length) * Rate) + 1;
        var left = new double[count];
        var right = new double[count];

        for (int i = 0; i < tinks.Count; i++)
        {
            (double At, double Sweep) = tinks[i];
            double pitch = Pitches[i % Pitches.Length];

            // An equal-power pan across the two channels.
            double toLeft = Math.Cos((Sweep + 1) * Math.PI / 4);
            // A sweep of -1 gives angle 0 (all left), 0 gives π/4 (about 0.707 on each side), and
            // 1 gives π/2 (all right). The squares of the two gains always sum to 1.
            double toRight = Math.Sin((Sweep + 1) * Math.PI / 4);
            int start = (int)(At * Rate);

            // Each tink lasts at most 33600 samples (0.7 s) and is cut short at the end of the
            // buffer.
            for (int n = 0, tail = Rate * 70 / 100; n < tail && start + n < count; n++)
            {
                double elapsed = (double)n / Rate;
                double tone = 0;
                foreach ((double ratio, double gain, double decay) in Partials)
                {
                    tone += gain * Math.Sin(2 * Math.PI * pitch * ratio * elapsed) * Math.Exp(-decay * elapsed);
                }

                // The envelope rises from silence over 4 ms and fades over the last 50 ms before
                // Length, so no tone starts or stops abruptly. Overlapping tones add together, and
                // the clamp below limits their sum.
                tone *= Loud * Math.Min(1, elapsed / 0.004) * Math.Min(1, (Length - elapsed) / 0.05);
                left[start + n] += tone * toLeft;
                right[start + n] += tone * toRight;
            }
        }

        var wav = new MemoryStream();
        // leaveOpen keeps wav usable after the writer is disposed. Disposing also flushes the
        // writer before ToArray.
        using (var data = new BinaryWriter(wav, Encoding.ASCII, true))
        {
            int dataSize = count * 4;
            data.Write("RIFF"u8);
            data.Write(36 + dataSize);
            data.Write("WAVE"u8);

            data.Write("fmt "u8);
            // The fmt fields are chunk size 16, PCM format 1, two channels, sample rate, bytes per
            // second, four bytes per frame and 16 bits per sample.
            data.Write(16);
            data.Write((short)1);
            data.Write((short)2);
            data.Write(Rate);
            data.Write(Rate * 4);
            data.Write((short)4);
            data.Write((short)16);

            data.Write("data"u8);
            data.Write(dataSize);
            for (int i = 0; i < count; i++)
            {
                data.Write((short)Math.Clamp(left[i] * 32767, short.MinValue, short.MaxValue));
                data.Write((short)Math.Clamp(right[i] * 32767, short.MinValue, short.MaxValue));
            }
        }

        return wav.ToArray();
    }

    private const int Rate = 48000;
    private const double Length = 0.7;
    private const double Loud = 0.03;

    /// <summary>
    /// The bar bell's partials: ratio to the pitch, loudness and rate of
    /// decay; inharmonic, the higher ones quieter and dying faster.
    /// </summary>
    private static readonly (double Ratio, double Gain, double Decay)[] Partials =
        [(1, 1.0, 3), (2.76, 0.32, 5.5), (5.4, 0.12, 9), (8.93, 0.05, 14)];
}
