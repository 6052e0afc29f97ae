using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.ViewManagement;

namespace MiriLio.App.Views;

/// <summary>
/// The rings around the power button, in the colour of the phase VpnView declares: a soft halo
/// and a ring just outside the button. While working the ring pulses outward and the icon
/// breathes; while protected the halo breathes. A method that failed shakes the orb once.
/// With motion off every change snaps into place and nothing loops.
/// </summary>
public sealed class PowerOrb
{
    /// <summary>Connecting is read by the backdrop's flow line; the page itself shows a
    /// connection under way as Working.</summary>
    public enum Phase { Off, Connecting, Working, Protected, Attention }

    static readonly UISettings SystemSettings = new();

    /// <summary>The system's "Animation effects" setting.</summary>
    public static bool MotionAllowed => SystemSettings.AnimationsEnabled;

    static readonly Duration Fade = new(TimeSpan.FromSeconds(0.35));

    readonly FrameworkElement _frame;
    readonly Button _button;
    readonly FontIcon _icon;
    readonly SolidColorBrush _accent = new(Colors.Transparent);
    readonly Ellipse _halo;
    readonly Ellipse _ring;
    readonly ScaleTransform _ringScale;
    readonly ScaleTransform _buttonScale = new();
    readonly TranslateTransform _shake = new();
    readonly List<Storyboard> _running = new();
    Phase _phase;

    public PowerOrb(Canvas layers, Button button, FontIcon icon, FrameworkElement frame, float diameter)
    {
        _frame = frame;
        _button = button;
        _icon = icon;

        _halo = Disc(layers, diameter, diameter + 28);
        _halo.Fill = _accent;
        _ring = Disc(layers, diameter, diameter + 12);
        _ring.Stroke = _accent;
        _ring.StrokeThickness = 2;
        _ringScale = new ScaleTransform { CenterX = (diameter + 12) / 2.0, CenterY = (diameter + 12) / 2.0 };
        _ring.RenderTransform = _ringScale;

        _button.RenderTransformOrigin = new Point(0.5, 0.5);
        _button.RenderTransform = _buttonScale;
        _frame.RenderTransform = _shake;
    }

    /// <summary>A disc centred on the button, which sits at the canvas's origin. The canvas does
    /// not clip, so the wider discs reach past the frame.</summary>
    static Ellipse Disc(Canvas layers, double diameter, double size)
    {
        var disc = new Ellipse { Width = size, Height = size, IsHitTestVisible = false };
        Canvas.SetLeft(disc, (diameter - size) / 2);
        Canvas.SetTop(disc, (diameter - size) / 2);
        layers.Children.Add(disc);
        return disc;
    }

    /// <summary>Stops every animation; the orb keeps the still look of its phase.</summary>
    public void Stop()
    {
        foreach (var storyboard in _running) storyboard.Stop();
        _running.Clear();
    }

    /// <summary>Shows a phase at once, then starts its loop.</summary>
    public void Settle(Phase phase, Windows.UI.Color accent)
    {
        Stop();
        _phase = phase;
        _accent.Color = accent;
        _halo.Opacity = HaloLevel(phase);
        _ring.Opacity = RingLevel(phase);
        Loop(phase);
    }

    /// <summary>Fades from the current phase to the next. <paramref name="failed"/> shakes the orb
    /// once, for a method that could not connect.</summary>
    public void Transition(Phase phase, Windows.UI.Color accent, bool failed)
    {
        if (!MotionAllowed)
        {
            Settle(phase, accent);
            return;
        }
        Stop();
        var was = _phase;
        var from = _accent.Color;
        _phase = phase;

        // Each value is set outright and animated from where it was, so a stopped animation
        // leaves the new phase's look behind.
        _accent.Color = accent;
        Run(new ColorAnimation { From = from, To = accent, Duration = Fade, EnableDependentAnimation = true }, _accent, "Color");
        FadeTo(_halo, HaloLevel(phase));
        FadeTo(_ring, RingLevel(phase));

        // Arriving at Protected, the button settles with a small pop.
        if (phase == Phase.Protected && was != Phase.Protected)
        {
            Run(new DoubleAnimation { From = 0.92, To = 1, Duration = Fade, EasingFunction = new CubicEase() }, _buttonScale, "ScaleX");
            Run(new DoubleAnimation { From = 0.92, To = 1, Duration = Fade, EasingFunction = new CubicEase() }, _buttonScale, "ScaleY");
        }

        if (failed)
        {
            var shake = new DoubleAnimationUsingKeyFrames();
            double[] offsets = { -8, 8, -5, 5, 0 };
            for (int i = 0; i < offsets.Length; i++)
                shake.KeyFrames.Add(new LinearDoubleKeyFrame
                {
                    Value = offsets[i],
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80 * (i + 1))),
                });
            Run(shake, _shake, "X");
        }

        Loop(phase);
    }

    static double HaloLevel(Phase phase) => phase == Phase.Off ? 0.10 : 0.20;
    static double RingLevel(Phase phase) => phase == Phase.Off ? 0.30 : 0.70;

    void FadeTo(UIElement element, double to)
    {
        var from = element.Opacity;
        element.Opacity = to;
        Run(new DoubleAnimation { From = from, To = to, Duration = Fade }, element, "Opacity");
    }

    /// <summary>The phase's repeating motion: a pulse while working, a slow breath while
    /// protected, stillness otherwise.</summary>
    void Loop(Phase phase)
    {
        if (!MotionAllowed) return;
        if (phase is Phase.Working or Phase.Connecting)
        {
            var pulse = new Duration(TimeSpan.FromSeconds(1.4));
            Run(Forever(new DoubleAnimation { From = 1, To = 1.18, Duration = pulse }), _ringScale, "ScaleX");
            Run(Forever(new DoubleAnimation { From = 1, To = 1.18, Duration = pulse }), _ringScale, "ScaleY");
            Run(Forever(new DoubleAnimation { From = RingLevel(phase), To = 0, Duration = pulse }), _ring, "Opacity");
            Run(Forever(new DoubleAnimation { From = 1, To = 0.55, Duration = new Duration(TimeSpan.FromSeconds(0.7)), AutoReverse = true }), _icon, "Opacity");
        }
        else if (phase == Phase.Protected)
        {
            Run(Forever(new DoubleAnimation { From = HaloLevel(phase), To = 0.34, Duration = new Duration(TimeSpan.FromSeconds(2.4)), AutoReverse = true }), _halo, "Opacity");
        }
    }

    static Timeline Forever(Timeline timeline)
    {
        timeline.RepeatBehavior = RepeatBehavior.Forever;
        return timeline;
    }

    void Run(Timeline animation, DependencyObject target, string property)
    {
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
        _running.Add(storyboard);
    }
}
