using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>
/// The window's background: a sky that corresponds to the connection state, a soft
/// world map behind it, and a curved flow line to the chosen server that draws
/// itself in, with a glint that travels along it. Everything that is expensive to
/// show stops while the window is hidden.
/// </summary>
public sealed class HomeBackdrop : UserControl
{
    /// <summary>The button's centre in this backdrop's coordinates, asked on every
    /// layout pass and by OrbMoved.</summary>
    public Func<Point?>? OrbCenter { get; set; }

    /// <summary>The button's radius, so the line meets its ring rather than its centre.</summary>
    public double OrbRadius { get; set; } = 66;

    readonly Grid _root = new();
    readonly Canvas _canvas = new();
    readonly WorldMap _map = new();
    readonly SolidColorBrush _mapBrush = new(Colors.Transparent);
    readonly Path[] _waves = new Path[3];
    readonly SolidColorBrush[] _waveBrushes = new SolidColorBrush[3];
    readonly double[] _wavelengths = new double[3];

    readonly Canvas _pinLayer = new();
    readonly SolidColorBrush _pinFill = new(ColorHelper.FromArgb(0x73, 0x64, 0x74, 0x8B));
    readonly SolidColorBrush _pinRing = new(ColorHelper.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));

    readonly Path _line = new();
    readonly SolidColorBrush _lineBrush = new(Colors.Transparent);
    readonly Path _pulseGlow = new();
    readonly SolidColorBrush _pulseGlowBrush = new(Colors.Transparent);
    readonly Path _pulse = new();
    readonly SolidColorBrush _pulseBrush = new(Colors.Transparent);

    readonly Canvas _active = new();
    readonly SolidColorBrush _activeBrush = new(Colors.Transparent);
    readonly SolidColorBrush _activeSoftBrush = new(Colors.Transparent);
    readonly SolidColorBrush _activeLabelBorder = new(Colors.Transparent);
    readonly Ellipse _sonar;
    readonly Border _activeLabel;
    readonly TextBlock _activeCity;
    readonly TextBlock _activeCountry;
    readonly Canvas _you = new();
    readonly Border _youLabel;

    IReadOnlyList<VpnNode> _nodes = Array.Empty<VpnNode>();
    VpnNode? _activeNode;
    bool _windowVisible = true;
    PowerOrb.Phase _phase;
    Windows.UI.Color _color;
    bool _loaded;

    // The orb's centre as of the last layout; OrbMoved lays out again only when the
    // orb has moved by half a pixel or more since then.
    Point? _lastOrb;

    // Geometry, in this backdrop's coordinates. Recomputed on every layout pass.
    double _w, _h;
    double _mapX, _mapY, _mapW, _mapH;
    double _wavesW, _wavesH;

    // The flow line's shape for the current endpoints: its samples, their cumulative
    // lengths, and when it last started drawing in.
    Point[] _samples = Array.Empty<Point>();
    double[] _lengths = Array.Empty<double>();
    DateTimeOffset _lineStart;

    const double LineInsetFromYou = 9;
    const double SameCity = 40;
    const double DrawIn = 0.9;
    const double DashPeriod = 0.8;
    const double PulseDelay = 0.6;
    const double PulsePeriod = 2;
    const double PulseLength = 0.14;
    const double PulseOvershoot = 1.14;

    public HomeBackdrop()
    {
        // The backdrop takes no pointer or keyboard input.
        IsHitTestVisible = false;
        IsTabStop = false;
        // This is forced so the map and the line's coordinates are not mirrored in right-to-left
        // layouts.
        FlowDirection = FlowDirection.LeftToRight;

        _root.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
            GradientStops =
            {
                new GradientStop { Color = ColorHelper.FromArgb(0xFF, 0xDB, 0xEA, 0xFE), Offset = 0 },
                new GradientStop { Color = Ui.Color("BgColor"), Offset = 1 },
            },
        };

        // Back to front: drift, map, line, pulse, pins, markers. The waves are anchored
        // to the bottom so every rise goes up.
        for (int i = 0; i < 3; i++)
        {
            _waveBrushes[i] = new SolidColorBrush(Colors.Transparent);
            _waves[i] = new Path { Fill = _waveBrushes[i] };
            // Only `Translation` ever animates, so the geometry is built once per size
            // rather than on every frame of the drift.
            ElementCompositionPreview.SetIsTranslationEnabled(_waves[i], true);
            _canvas.Children.Add(_waves[i]);
        }

        _map.LandFill = _mapBrush;
        _map.IsHitTestVisible = false;
        _canvas.Children.Add(_map);

        _pulseGlow.Stroke = _pulseGlowBrush;
        _pulseGlow.StrokeThickness = 9;
        _pulseGlow.StrokeStartLineCap = _pulseGlow.StrokeEndLineCap = PenLineCap.Round;

        _line.Stroke = _lineBrush;
        _line.StrokeThickness = 2;
        // Dash lengths are in multiples of the stroke thickness.
        _line.StrokeDashArray = new DoubleCollection { 2.5, 3.5 };
        _line.StrokeDashCap = PenLineCap.Round;
        _line.StrokeStartLineCap = _line.StrokeEndLineCap = PenLineCap.Round;

        _pulse.Stroke = _pulseBrush;
        _pulse.StrokeThickness = 3.5;
        _pulse.StrokeStartLineCap = _pulse.StrokeEndLineCap = PenLineCap.Round;

        _canvas.Children.Add(_line);
        _canvas.Children.Add(_pulseGlow);
        _canvas.Children.Add(_pulse);

        // The pins sit above the line.
        _canvas.Children.Add(_pinLayer);

        // "You": a blue dot with a white ring and a white capsule above it. It only
        // shows while it is farther from the destination than one city's width —
        // within that it would sit on the destination's marker.
        var youDot = new Ellipse { Width = 10, Height = 10, Fill = Ui.Brush("BlueBrush"), Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 2 };
        // The dot is centred on its canvas's origin, so placing _you puts the dot's centre on the
        // point.
        Canvas.SetLeft(youDot, -5);
        Canvas.SetTop(youDot, -5);

        _youLabel = Capsule(
            new TextBlock { Text = Loc.T("You"), FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Ui.Brush("TextBrush") },
            new SolidColorBrush(ColorHelper.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)), null, new Thickness(6, 2, 6, 2));
        // PlaceAbove reads the label's actual size, so the label is placed again whenever that
        // size changes.
        _youLabel.SizeChanged += (_, _) => PlaceAbove(_youLabel, 8);
        _you.Children.Add(_youLabel);
        _you.Children.Add(youDot);
        // After pins and line, like _active: the dot is one end of the line, and a pin
        // under it would show as a stray speck.
        _canvas.Children.Add(_you);

        var marker = new Ellipse { Width = 22, Height = 22, Fill = _activeSoftBrush };
        Canvas.SetLeft(marker, -11);
        Canvas.SetTop(marker, -11);
        // The ring starts hidden. Sonar shows it only while Protected.
        _sonar = new Ellipse { Width = 14, Height = 14, Stroke = _activeBrush, StrokeThickness = 2, Opacity = 0 };
        Canvas.SetLeft(_sonar, -7);
        Canvas.SetTop(_sonar, -7);
        var dot = new Ellipse { Width = 12, Height = 12, Fill = _activeBrush, Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 2 };
        Canvas.SetLeft(dot, -6);
        Canvas.SetTop(dot, -6);

        _activeCountry = new TextBlock
        {
            FontSize = 9,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = Ui.Brush("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _activeCity = new TextBlock
        {
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Ui.Brush("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var cityRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        cityRow.Children.Add(new Border
        {
            Background = Ui.Brush("BgBrush"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _activeCountry,
        });
        cityRow.Children.Add(_activeCity);
        _activeLabel = Capsule(cityRow, new SolidColorBrush(ColorHelper.FromArgb(0xF2, 0xFF, 0xFF, 0xFF)), _activeLabelBorder, new Thickness(7, 3, 7, 3));
        _activeLabel.SizeChanged += (_, _) => PlaceAbove(_activeLabel, 11);

        _active.Children.Add(marker);
        _active.Children.Add(_sonar);
        _active.Children.Add(dot);
        _active.Children.Add(_activeLabel);
        _canvas.Children.Add(_active);

        _root.Children.Add(_canvas);
        Content = _root;

        SizeChanged += (_, _) => Relayout();
        // Loaded runs on every show, Unloaded on every hide, so this is what keeps the
        // backdrop honest about being shown. SetWindowVisible is separate, for a
        // window that is loaded but not in the foreground.
        Loaded += (_, _) => { _loaded = true; PublicIp.Shared.Changed += OnPublicIpChanged; Relayout(); UpdateLoops(restartLine: true); };
        Unloaded += (_, _) => { _loaded = false; PublicIp.Shared.Changed -= OnPublicIpChanged; UpdateLoops(restartLine: false); };
    }

    /// <summary>The nodes' pins and the chosen node's label. A different node restarts
    /// the line; the same one does not.</summary>
    public void SetLocations(IReadOnlyList<VpnNode> nodes, VpnNode? active)
    {
        // Only ids are compared. A null node on both sides counts as no change, while a node to
        // null counts as a change.
        var changed = active?.Id != _activeNode?.Id;
        _nodes = nodes;
        _activeNode = active;
        Relayout();
        if (changed) UpdateLoops(restartLine: true);
    }

    /// <summary>The window's state and the state's colour. Leaving the off state
    /// restarts the line's draw-in.</summary>
    internal void SetPhase(PowerOrb.Phase phase, Windows.UI.Color color)
    {
        var was = _phase;
        _phase = phase;
        _color = color;
        ApplyColors();
        Relayout();
        // Only the transition out of Off restarts the draw-in. A change between on states keeps
        // the line as it is.
        UpdateLoops(restartLine: was == PowerOrb.Phase.Off && phase != PowerOrb.Phase.Off);
    }

    /// <summary>Whether the window is in the foreground. A backdrop that is loaded but
    /// not shown stops its motion too.</summary>
    public void SetWindowVisible(bool visible)
    {
        _windowVisible = visible;
        UpdateLoops(restartLine: false);
    }

    /// <summary>The orb moved: the line's endpoint on the button changes.</summary>
    public void OrbMoved()
    {
        var orb = OrbCenter?.Invoke();
        if (orb is not { } o) return;
        // Moves under half a pixel on both axes are ignored, so tiny layout jitter doesn't rebuild
        // everything.
        if (_lastOrb is { } last
            && Math.Abs(last.X - o.X) < 0.5 && Math.Abs(last.Y - o.Y) < 0.5) return;
        Relayout();
    }

    // A lookup arrived, or the stored value changed: where "You" is, and whether the
    // line starts from it, may change.
    void OnPublicIpChanged(object? sender, EventArgs e) => Relayout();

    /// <summary>
    /// Map points are in 1000×500 units. The point (500, 250) lands at the map rectangle's centre.
    /// </summary>
    Point Place(MapPlaces.MapPoint p) => new(_mapX + p.X * _mapW / 1000, _mapY + p.Y * _mapH / 500);

    // ── Geometry ────────────────────────────────────────────────────────────────

    void Relayout()
    {
        _w = ActualWidth;
        _h = ActualHeight;
        // Before the first measure the size is 0, and there is nothing to lay out.
        if (_w <= 0 || _h <= 0) return;

        _canvas.Width = _w;
        _canvas.Height = _h;
        // The clip keeps the map, which is 12% wider than the backdrop, and the waves' overhang
        // from painting outside it.
        _canvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, _w, _h) };

        // The map is wider than the backdrop by 6% on each side. With w = 1000, _mapX is −60.
        _mapW = _w * 1.12;
        _mapH = _mapW / 2;
        _mapX = (_w - _mapW) / 2;
        // The map is placed so the button's centre sits ButtonMapY into it.
        // Before the button has been measured there is nothing to anchor it to, and a
        // fraction of the height stands in until there is.
        var orb = OrbCenter?.Invoke();
        // With w = 1000 the map is 1120 × 560, so _mapH / 500 is 1.12 px per map unit. Without an
        // orb and with h = 700, _mapY = 252 − 280 = −28, which puts the map's middle at 36% of the
        // height.
        _mapY = orb is { Y: > 0 } o ? o.Y - ButtonMapY * _mapH / 500 : _h * 0.36 - _mapH / 2;
        if (orb is { } orbNow) _lastOrb = orbNow;

        Canvas.SetLeft(_map, _mapX);
        Canvas.SetTop(_map, _mapY);
        _map.Width = _mapW;
        _map.Height = _mapH;

        // The wave geometry depends only on the size, so it is rebuilt only when the size changes.
        if (_w != _wavesW || _h != _wavesH)
        {
            _wavesW = _w;
            _wavesH = _h;
            LayoutWaves();
            UpdateLoops(restartLine: false); // geometry changed underneath the drift
        }

        LayoutPins();
        LayoutLine();
    }

    // One filled wave per spec, in a band over the bottom of the backdrop. Each is
    // sampled as a sine and closed along the band's bottom edge.
    const int WaveSamples = 90; // a point every few px of an ~960px-wide trough — joins read as a curve, not as corners

    // (crest, depth, cycles, opacity, phase, drift) — y = band · (crest + depth·sin(2π·cycles·x/w + phase));
    // drift scales the speed of the sideways motion.
    static readonly (double Crest, double Depth, double Cycles, double Opacity, double Phase, double Drift)[] WaveSpecs =
    {
        (0.42, 0.16, 1.1, 0.06, 0.0, 1.0),
        (0.58, 0.13, 1.5, 0.08, 1.7, 1.4),
        (0.74, 0.1, 0.9, 0.1, 3.1, 0.8),
    };

    void LayoutWaves()
    {
        const double band = 0.3; // the waves' band is the bottom 30% of the backdrop's height
        for (int i = 0; i < WaveSpecs.Length; i++)
        {
            var (crest, depth, cycles, _, phase, _) = WaveSpecs[i];
            // With w = 960 and 1.5 cycles, the wavelength is 640 px.
            var wavelength = _w / cycles;
            _wavelengths[i] = wavelength;

            // The figure starts at the band's bottom left, runs along the sine, and closes through
            // the bottom right, so the area under the crest is filled.
            var fig = new PathFigure { StartPoint = new Point(0, _h * band), IsClosed = true, IsFilled = true };
            // The band is built one wavelength wider than the backdrop. A full −wavelength
            // translation then still covers the right edge.
            var right = _w + wavelength; // one wavelength past the right edge, so the drift can slide a whole cycle; the canvas clips it
            for (int s = 0; s <= WaveSamples; s++)
            {
                var x = right * s / WaveSamples;
                // The band is 30% of the height. With h = 700 it is 210 px, and the first spec's y
                // runs 210·(0.42 ± 0.16), from 54.6 to 121.8 px down the band.
                var y = _h * band * (crest + depth * Math.Sin(x / _w * Math.PI * 2 * cycles + phase));
                fig.Segments.Add(new LineSegment { Point = new Point(x, y) });
            }
            fig.Segments.Add(new LineSegment { Point = new Point(right, _h * band) });

            _waves[i].Data = new PathGeometry { Figures = { fig } };
            Canvas.SetLeft(_waves[i], 0);
            // The band's top sits at 70% of the height, so its bottom edge meets the backdrop's
            // bottom.
            Canvas.SetTop(_waves[i], _h - _h * band);
        }
    }

    void LayoutPins()
    {
        // All pins are rebuilt on each layout because their positions scale with the map.
        _pinLayer.Children.Clear();
        // One pin per point on the map, not per node: nodes that resolve to the same
        // point share one pin.
        var drawn = new HashSet<string>();
        foreach (var node in _nodes)
        {
            // Add returns false for a key already drawn, so a second node at the same point adds
            // no pin.
            if (MapPlaces.ForNode(node.CountryCode, node.City) is { } p && drawn.Add(p.Key))
            {
                var at = Place(p);
                var pin = new Ellipse { Width = 7, Height = 7, Fill = _pinFill, Stroke = _pinRing, StrokeThickness = 1.5 };
                Canvas.SetLeft(pin, at.X - 3.5);
                Canvas.SetTop(pin, at.Y - 3.5);
                _pinLayer.Children.Add(pin);
            }
        }

        // The destination's marker, in the state's colour.
        var server = ServerPoint();
        if (server is not null)
        {
            Canvas.SetLeft(_active, server.Value.X);
            Canvas.SetTop(_active, server.Value.Y);
            _active.Visibility = Visibility.Visible;

            // Named only when there is a place name for the node.
            var label = _activeNode is { } n ? MapPlaces.PlaceName(n.City, n.DisplayName) : null;
            // With no place name the capsule collapses, but the marker stays.
            _activeLabel.Visibility = label == null ? Visibility.Collapsed : Visibility.Visible;
            _activeCity.Text = label ?? "";
            _activeCountry.Text = _activeNode?.CountryCode.ToUpperInvariant() ?? "";
        }
        else _active.Visibility = Visibility.Collapsed;

        // You, unless "You" would land on the destination's marker.
        var youAt = YouPoint();
        // SameCity is in backdrop pixels, not map units.
        bool youCoincides = youAt is not null && server is not null && Distance(youAt.Value, server.Value) <= SameCity;
        if (youAt is { } y && !youCoincides)
        {
            Canvas.SetLeft(_you, y.X);
            Canvas.SetTop(_you, y.Y);
            _you.Visibility = Visibility.Visible;
        }
        else _you.Visibility = Visibility.Collapsed;
    }

    /// <summary>Where the destination is, or null when there is neither a node nor a
    /// point on the map for it — the line and the pulse both stop then.</summary>
    Point? ServerPoint() => _activeNode is { } n && MapPlaces.ForNode(n.CountryCode, n.City) is { } p
        ? Place(p) : null;
    /// <summary>
    /// This is null while the home country has no point on the map, and then "You" hides and the
    /// line starts at the button.
    /// </summary>
    Point? YouPoint() => MapPlaces.UserPlace(PublicIp.Shared.HomeCountryCode) is { } u ? Place(u) : null;

    // ── The flow line ───────────────────────────────────────────────────────────

    void LayoutLine()
    {
        _samples = Array.Empty<Point>();
        // The samples are emptied first. An early return then leaves RenderLine and UpdateLoops
        // with no line to draw or animate.
        if (_phase == PowerOrb.Phase.Off || ServerPoint() is not { } server) { ShowLine(false); return; }

        // From "You" when it is far enough from the destination, otherwise from the
        // button. The line starts a little way out along its first tangent, so it
        // clears the dot or the button's ring.
        Point from; double offset;
        if (YouPoint() is { } you && Distance(you, server) > SameCity)
        {
            from = you;
            // This clears the 10 px dot, which has a 5 px radius and a 2 px ring.
            offset = LineInsetFromYou;
        }
        else if (OrbCenter?.Invoke() is { } orb)
        {
            from = orb;
            // With the default radius this is 66 + 14 = 80 px from the orb's centre.
            offset = OrbRadius + 14;
            _lastOrb = orb;
        }
        else { ShowLine(false); return; }

        var mid = new Point((from.X + server.X) / 2, (from.Y + server.Y) / 2);
        // A 500 px horizontal gap gives a lift of 140. Gaps under about 214 px keep the 60 px
        // floor.
        var archLift = Math.Max(60, Math.Abs(server.X - from.X) * 0.28);
        // The control point sits above the higher endpoint, so the curve always bows upward. With
        // level endpoints its midpoint rises archLift / 2 above them.
        var control = new Point(mid.X, Math.Min(from.Y, server.Y) - archLift);

        var d1x = control.X - from.X;
        var d1y = control.Y - from.Y;
        // The floor of 1 keeps the division finite when the control point coincides with the
        // start.
        var d1Len = Math.Max(1, Math.Sqrt(d1x * d1x + d1y * d1y));
        // A quadratic curve leaves its start heading toward the control point, so the start is
        // moved along that direction.
        var lineStart = new Point(from.X + d1x / d1Len * offset, from.Y + d1y / d1Len * offset);

        // Sampled curve, plus cumulative arc lengths — everything is measured in
        // distance along the line, so the draw-in and the pulse are in the same units.
        const int steps = 96;
        _samples = new Point[steps + 1];
        _lengths = new double[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            var u = (double)i / steps;
            var o = 1 - u;
            _samples[i] = new Point(
                o * o * lineStart.X + 2 * o * u * control.X + u * u * server.X,
                o * o * lineStart.Y + 2 * o * u * control.Y + u * u * server.Y);
            // _lengths[0] stays 0 from the new array, and _lengths[^1] is the total length that
            // Polyline scales by.
            if (i > 0) _lengths[i] = _lengths[i - 1] + Distance(_samples[i - 1], _samples[i]);
        }

        ShowLine(true);
        RenderLine(DateTimeOffset.UtcNow);
    }

    void ShowLine(bool on)
    {
        var v = on ? Visibility.Visible : Visibility.Collapsed;
        _line.Visibility = v;
        // Turning the line on leaves the pulse alone. RenderLine decides whether it shows.
        if (!on) { _pulse.Visibility = Visibility.Collapsed; _pulseGlow.Visibility = Visibility.Collapsed; }
    }

    // ── Colours ─────────────────────────────────────────────────────────────────

    void ApplyColors()
    {
        var c = _color;
        var off = _phase == PowerOrb.Phase.Off;

        // The whole backdrop wears the state's colour; while off the map is faintly red.
        Tint(_mapBrush, _phase == PowerOrb.Phase.Off ? WithAlpha(Ui.Color("RedColor"), 0.06)
            : _phase == PowerOrb.Phase.Protected ? WithAlpha(c, 0.18)
            : WithAlpha(c, 0.14));

        var waveColor = off ? Ui.Color("BlueColor") : c;
        for (int i = 0; i < 3; i++)
            Tint(_waveBrushes[i], WithAlpha(waveColor, WaveSpecs[i].Opacity));

        Tint(_activeBrush, c);
        Tint(_activeSoftBrush, WithAlpha(c, 0.25));
        Tint(_activeLabelBorder, WithAlpha(c, 0.35));
        Tint(_lineBrush, WithAlpha(c, 0.55));
        Tint(_pulseBrush, c);
        Tint(_pulseGlowBrush, WithAlpha(c, 0.25));
    }

    /// <summary>Fades a solid brush to a colour with a storyboard. Set outright when
    /// not loaded, when motion is off, or while the brush is still clear.</summary>
    void Tint(SolidColorBrush brush, Windows.UI.Color to)
    {
        // A brush that is still clear takes its first colour at once instead of fading in from
        // transparent.
        if (!_loaded || !PowerOrb.MotionAllowed || brush.Color.A == 0) { brush.Color = to; return; }

        // The fade lets go at its end and the brush keeps its own value, so a later direct set
        // shows.
        var animation = new ColorAnimation { From = brush.Color, To = to, Duration = new Duration(TimeSpan.FromSeconds(0.35)), EnableDependentAnimation = true, FillBehavior = FillBehavior.Stop };
        brush.Color = to;
        Storyboard.SetTarget(animation, brush);
        Storyboard.SetTargetProperty(animation, "Color");
        var sb = new Storyboard();
        sb.Children.Add(animation);
        sb.Begin();
    }

    static Windows.UI.Color WithAlpha(Windows.UI.Color c, double alpha) =>
        ColorHelper.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B);

    // ── Animation loops ─────────────────────────────────────────────────────────

    bool Live => _loaded && _windowVisible;
    bool Flowing => _phase == PowerOrb.Phase.Connecting || _phase == PowerOrb.Phase.Protected;

    void UpdateLoops(bool restartLine)
    {
        bool motion = PowerOrb.MotionAllowed;
        // Drift and sonar run only while Protected. The line's flow also runs while Connecting.
        bool flowing = Live && motion && _phase == PowerOrb.Phase.Protected;

        for (int i = 0; i < 3; i++) Drift(i, flowing);
        Sonar(flowing);

        if (restartLine) _lineStart = DateTimeOffset.UtcNow;
        // Without motion the start is pushed back by DrawIn, so the line counts as fully drawn and
        // no draw-in frames are asked for.
        if (!motion) _lineStart = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(DrawIn);

        bool drawingIn = (DateTimeOffset.UtcNow - _lineStart).TotalSeconds < DrawIn;
        // Frames are asked for only while there is a line to draw and it is either flowing or
        // still drawing in.
        SetRendering(Live && _samples.Length > 1 && motion && (Flowing || drawingIn));
        // Once now as well, so the line shows its current state even when no frames follow.
        RenderLine(DateTimeOffset.UtcNow);
    }

    // Translation rather than Offset: an Offset would override the canvas placement
    // of the wave outright.
    void Drift(int i, bool on)
    {
        var v = ElementCompositionPreview.GetElementVisual(_waves[i]);
        v.StopAnimation("Translation");
        // Translation is reset to zero, so a stopped wave rests at the phase it was built with.
        v.Properties.InsertVector3("Translation", Vector3.Zero);
        // Before the first layout the wavelengths are 0, and there is nothing to slide.
        if (!on || _wavelengths[i] <= 0) return; // reset-only

        var c = v.Compositor;
        var anim = c.CreateVector3KeyFrameAnimation();
        anim.InsertKeyFrame(0, Vector3.Zero);
        // The wave's shape repeats every wavelength, so sliding exactly one wavelength and
        // starting over loops with no jump.
        anim.InsertKeyFrame(1, new Vector3((float)-_wavelengths[i], 0, 0), c.CreateLinearEasingFunction());
        // A larger Drift runs faster: 1.4 gives 18 / 1.4 ≈ 12.9 s per cycle.
        anim.Duration = TimeSpan.FromSeconds(18 / WaveSpecs[i].Drift);
        anim.IterationBehavior = AnimationIterationBehavior.Forever;
        v.StartAnimation("Translation", anim);
    }

    void Sonar(bool on)
    {
        var v = ElementCompositionPreview.GetElementVisual(_sonar);
        v.StopAnimation("Scale");
        v.StopAnimation("Opacity");
        v.Scale = Vector3.One;
        v.Opacity = 0;
        // The visual's opacity animates from 0.9 to 0, while the element's own opacity decides
        // whether any of it shows.
        _sonar.Opacity = on ? 1 : 0;
        if (!on) return;

        var c = v.Compositor;
        // This is the centre of the 14 px ring, so it grows about the dot; at 3.2× it spans about
        // 45 px.
        v.CenterPoint = new Vector3(7, 7, 0);
        var ease = c.CreateCubicBezierEasingFunction(new Vector2(0.16f, 1), new Vector2(0.3f, 1));

        var scale = c.CreateVector3KeyFrameAnimation();
        scale.InsertKeyFrame(0, Vector3.One);
        scale.InsertKeyFrame(1, new Vector3(3.2f, 3.2f, 1), ease);
        scale.Duration = TimeSpan.FromSeconds(2.4);
        scale.IterationBehavior = AnimationIterationBehavior.Forever;
        v.StartAnimation("Scale", scale);

        var fade = c.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(0, 0.9f);
        fade.InsertKeyFrame(1, 0, ease);
        fade.Duration = TimeSpan.FromSeconds(2.4);
        fade.IterationBehavior = AnimationIterationBehavior.Forever;
        v.StartAnimation("Opacity", fade);
    }

    // ── The frame loop ──────────────────────────────────────────────────────────
    // The flow line is drawn every rendered frame — the draw-in, the dash flow and
    // the pulse are all functions of time. The geometry (under a hundred segments per
    // path) is the cost, and it runs only while the line is visibly doing something.

    bool _rendering;

    void SetRendering(bool on)
    {
        // This guard keeps OnRendering subscribed at most once. A second subscription would draw
        // twice per frame and need two removals.
        if (on == _rendering) return;
        _rendering = on;
        if (on) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    void OnRendering(object? sender, object e)
    {
        var now = DateTimeOffset.UtcNow;
        RenderLine(now);
        // Once the draw-in is over, only a flowing line keeps the frames coming.
        if (!Flowing && (now - _lineStart).TotalSeconds >= DrawIn) SetRendering(false);
    }

    void RenderLine(DateTimeOffset now)
    {
        // With no samples or a hidden line there is nothing to draw.
        if (_samples.Length < 2 || _line.Visibility != Visibility.Visible) return;

        var t = (now - _lineStart).TotalSeconds;
        var motion = PowerOrb.MotionAllowed;

        // EaseOut(0.5) = 1 − 0.5³ = 0.875, so 0.45 s into the draw-in seven eighths of the line is
        // showing.
        double drawn = motion ? Math.Clamp(EaseOut(t / DrawIn), 0, 1) : 1;
        _line.Data = Polyline(0, drawn);
        // The dash pattern is 2.5 + 3.5 = 6, so shifting by 6 per DashPeriod moves it one whole
        // pattern and the wrap at each period's end cannot be seen. At t = 0.4 the offset is −3.
        _line.StrokeDashOffset = motion && Flowing && _rendering ? -(t % DashPeriod) / DashPeriod * 6 : 0;

        bool pulsing = motion && Flowing && _rendering && t >= PulseDelay;
        if (pulsing)
        {
            // The window runs past 1 and starts before 0, then both ends are clamped.
            // An empty segment is hidden: its round caps would still paint.
            double head = EaseInOut(((t - PulseDelay) % PulsePeriod) / PulsePeriod) * PulseOvershoot;
            double from = Math.Max(0, head - PulseLength), to = Math.Min(1, head);
            pulsing = to > from;
            if (pulsing)
            {
                _pulse.Data = Polyline(from, to); _pulseGlow.Data = Polyline(from, to);
            }
        }
        _pulse.Visibility = pulsing ? Visibility.Visible : Visibility.Collapsed;
        // The glow always shows and hides together with the pulse.
        _pulseGlow.Visibility = _pulse.Visibility;
    }

    /// <summary>A path covering [from, to] of the line's length.</summary>
    Geometry Polyline(double from, double to)
    {
        var total = _lengths[^1];
        var start = from * total;
        var end = to * total;

        var fig = new PathFigure { StartPoint = PointAt(start), IsClosed = false, IsFilled = false };
        for (int i = 1; i < _samples.Length; i++)
            if (_lengths[i] > start && _lengths[i] < end)
                fig.Segments.Add(new LineSegment { Point = _samples[i] });
        fig.Segments.Add(new LineSegment { Point = PointAt(end) });
        return new PathGeometry { Figures = { fig } };
    }

    Point PointAt(double distance)
    {
        if (distance <= 0) return _samples[0];
        for (int i = 1; i < _samples.Length; i++)
        {
            if (_lengths[i] < distance) continue;
            var seg = _lengths[i] - _lengths[i - 1];
            // Coincident samples give a zero-length segment, and this guard avoids dividing by it.
            var u = seg <= 0 ? 0 : (distance - _lengths[i - 1]) / seg;
            return new Point(_samples[i - 1].X + (_samples[i].X - _samples[i - 1].X) * u,
                             _samples[i - 1].Y + (_samples[i].Y - _samples[i - 1].Y) * u);
        }
        // A distance past the total length clamps to the line's end.
        return _samples[^1];
    }

    static double EaseOut(double x) => 1 - Math.Pow(1 - Math.Clamp(x, 0, 1), 3);
    static double EaseInOut(double x)
    {
        x = Math.Clamp(x, 0, 1);
        // Cubic ease in and out: 0.25 gives 0.0625 and 0.75 gives 0.9375.
        return x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;
    }
    static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ── Labels ──────────────────────────────────────────────────────────────────

    // How far down the map, in its 1000×500 units, the button's centre sits. A
    // constant rather than a measurement.
    static readonly double ButtonMapY = MapPlaces.Project(17.5, 0).Y;

    static Border Capsule(UIElement content, Brush? background, Brush? border, Thickness padding) => new()
    {
        Child = content,
        Background = background,
        BorderBrush = border,
        BorderThickness = new Thickness(border is null ? 0 : 1),
        CornerRadius = new CornerRadius(10),
        Padding = padding,
    };

    // Centred above the marker, with its bottom edge a gap above it, so the capsule
    // stays clear of the dot and its sonar ring.
    static void PlaceAbove(FrameworkElement label, double gap)
    {
        Canvas.SetLeft(label, -label.ActualWidth / 2);
        Canvas.SetTop(label, -gap - label.ActualHeight);
    }
}
