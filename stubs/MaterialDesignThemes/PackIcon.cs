// Stand-in for MaterialDesignThemes' PackIcon (package not served here): draws a plain outline for its Kind
// (the package's own icon drawings are not here).
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    // Outlines in a 24 x 24 box.
    private static readonly Dictionary<PackIconKind, string> Outlines = new()
    {
        [PackIconKind.Search] = "M9.5,3 A6.5,6.5 0 1 1 9.5,16 A6.5,6.5 0 1 1 9.5,3 Z M14.2,14.2 L21,21",
        [PackIconKind.CloseCircleOutline] = "M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M8,8 L16,16 M16,8 L8,16",
    };

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(default(PackIconKind), (d, e) => ((PackIcon)d).UpdateData()));

    private static readonly DependencyPropertyKey DataPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Data), typeof(Geometry), typeof(PackIcon), new PropertyMetadata(null));

    public static readonly DependencyProperty DataProperty = DataPropertyKey.DependencyProperty;

    static PackIcon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
    }

    public PackIcon()
    {
        UpdateData();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Geometry? Data => (Geometry?)GetValue(DataProperty);

    /// <summary>
    /// Any other Kind gives null Data in this stub, while the package has a drawing for every Kind.
    /// </summary>
    private void UpdateData() =>
        SetValue(DataPropertyKey, Outlines.TryGetValue(Kind, out var outline) ? Geometry.Parse(outline) : null);
}
