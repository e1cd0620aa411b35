/*
 * A short glow around the ad card after a commercial played to its end: a soft halo that swells
 * and fades around the card's rounded edge, with the sparkle sound when sound is on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace CaveDive.Ads;

internal static class AdGlow
{
    static readonly Duration Time = TimeSpan.FromMilliseconds(1400);

    public static void Play(Grid face, Border note, double cornerRadius, bool sound)
    {
        // A gold outline on the card's face and a gold halo in place of the card's shadow swell
        // and fade together; with animations off only the sound plays.
        if (SystemParameters.ClientAreaAnimation)
        {
            var ring = new Border
            {
                CornerRadius = new CornerRadius(cornerRadius), BorderThickness = new Thickness(2),
                BorderBrush = Art.B("#FFFFD98A"), IsHitTestVisible = false, Opacity = 0,
            };
            Grid.SetRowSpan(ring, Math.Max(1, face.RowDefinitions.Count));
            Grid.SetColumnSpan(ring, Math.Max(1, face.ColumnDefinitions.Count));
            face.Children.Add(ring);
            var shadow = note.Effect;
            var halo = new DropShadowEffect { Color = Color.FromRgb(255, 217, 138), BlurRadius = 18, ShadowDepth = 0, Opacity = 0 };
            note.Effect = halo;
            static DoubleAnimationUsingKeyFrames Swell() => new()
            {
                Duration = Time,
                KeyFrames = { new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0.25)), new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1)) },
            };
            var glow = Swell();
            glow.Completed += (_, _) => { face.Children.Remove(ring); if (note.Effect == halo) note.Effect = shadow; };
            ring.BeginAnimation(UIElement.OpacityProperty, glow);
            halo.BeginAnimation(DropShadowEffect.OpacityProperty, Swell());
        }
        // Five tinks, a tenth of a second apart, sweeping from left to right.
        if (sound) Tinks.Play([(0.0, -0.8), (0.1, -0.4), (0.2, 0), (0.3, 0.4), (0.4, 0.8)]);
    }
}
