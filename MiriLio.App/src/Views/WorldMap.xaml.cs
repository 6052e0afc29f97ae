/*
 * WinUI user control with a LandFill brush dependency property whose value is copied onto the Land
 * element's Fill, through the change callback and once at construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MiriLio.App.Views;

public sealed partial class WorldMap : UserControl
{
    public static readonly DependencyProperty LandFillProperty =
        DependencyProperty.Register(nameof(LandFill), typeof(Brush), typeof(WorldMap),
            new PropertyMetadata(null, OnLandFillChanged));

    public Brush? LandFill
    {
        get => (Brush?)GetValue(LandFillProperty);
        set => SetValue(LandFillProperty, value);
    }

    public WorldMap()
    {
        InitializeComponent();
        // Land exists only after InitializeComponent, so this copy must follow it.
        if (LandFill != null)
            Land.Fill = LandFill;
    }

    private static void OnLandFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null new value leaves Land's current Fill unchanged.
        if (d is WorldMap map && e.NewValue is Brush brush)
            map.Land.Fill = brush;
    }
}
