/*
 * Builds a fixed-size image for an ad icon. The image starts on the still picture. When Windows
 * allows client-area animation and the icon has a timing file and a frame strip, it loops the
 * strip's frames instead. Frames cuts each strip into equal-width frozen frames once per icon and
 * keeps the result in a shared dictionary. An icon with no usable animation is kept as null, so
 * later images for the same icon never read its resources again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BravoTra.Diagnostics;

namespace CaveDive.Ads;

/// <summary>
/// The live icons on the house ads: each animation is a strip of its frames
/// across a PNG, with the time each frame is held listed in a text file beside
/// it, and this plays that back at the icon's size. Where an icon has no
/// animation, or Windows is set to show none, the still one shows instead.
/// </summary>
internal static class AnimatedIcon
{
    /// <summary>
    /// Keyed by the icon name exactly as passed to Make. A null value records that the icon has no
    /// usable animation.
    /// </summary>
    private static readonly Dictionary<string, List<(ImageSource Frame, TimeSpan Held)>?> cache = [];

    public static Image Make(string icon, double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // The still is set first, so the image shows something whether or not an animation is
        // attached. A running animation takes over Source.
        image.Source = Still(icon);

        if (SystemParameters.ClientAreaAnimation &&
            Frames(icon) is { } frames)
        {
            var clip = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };

            TimeSpan elapsed = TimeSpan.Zero;
            // Each key frame starts where the earlier holds end. Holds of 100, 200 and 100 ms give
            // key times of 0, 100 and 300 ms and a 400 ms cycle.
            foreach ((ImageSource frame, TimeSpan held) in frames)
            {
                clip.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(elapsed)));
                elapsed += held;
            }
            clip.Duration = elapsed;
            clip.Freeze();

            image.BeginAnimation(Image.SourceProperty, clip);
        }

        return image;
    }

    private static BitmapImage Still(string icon) =>
        new(new Uri("pack://application:,,,/Ads/" + icon));

    /// <summary>
    /// An animation's frames and how long each one is held, or null where
    /// the icon has none. Read once and kept.
    /// </summary>
    private static List<(ImageSource Frame, TimeSpan Held)>? Frames(string icon)
    {
        // A cached null also returns here, so an absent or broken animation is looked up only
        // once.
        if (cache.TryGetValue(icon, out var saved))
        {
            return saved;
        }

        List<(ImageSource, TimeSpan)>? frames = null;
        string name = Path.GetFileNameWithoutExtension(icon);
        try
        {
            // The text file holds comma-separated hold times in whole milliseconds. An empty file
            // or a non-integer value throws FormatException or OverflowException, which is caught
            // below, and the still icon is kept.
            using var timing = Application.GetResourceStream(
                    new Uri("pack://application:,,,/Ads/Anim/" + name + ".txt"))
                is { } list ? new StreamReader(list.Stream) : null;
            List<TimeSpan>? held = timing != null
                    ? [.. timing.ReadToEnd().Split(',')
                        .Select(t => TimeSpan.FromMilliseconds(int.Parse(t.Trim())))]
                    : null;

            if (held is { Count: > 0 })
            {
                var strip = new BitmapImage();
                strip.BeginInit();
                strip.UriSource = new Uri("pack://application:,,,/Ads/Anim/" + name + ".png");
                strip.CacheOption = BitmapCacheOption.OnLoad;
                strip.EndInit();
                strip.Freeze();

                // Each frame is an equal slice of the strip's width, one per hold time. A
                // 640-pixel strip with ten times gives 64-pixel frames, and any pixels left over
                // by the division are dropped. A strip narrower than the count of times gives a
                // width of 0 and no frames.
                int width = strip.PixelWidth / held.Count;
                if (width > 0)
                {
                    frames = [];
                    for (int i = 0; i < held.Count; i++)
                    {
                        var frame = new CroppedBitmap(strip, new Int32Rect(i * width, 0, width, strip.PixelHeight));
                        frame.Freeze();
                        frames.Add((frame, held[i]));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or NotSupportedException or OverflowException)
        {
            AppLog.Warn($"The animated icon {name} couldn't be read; the still one is used", ex);
            frames = null;
        }

        cache[icon] = frames;
        return frames;
    }
}
