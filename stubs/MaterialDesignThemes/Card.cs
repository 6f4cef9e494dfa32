// Stand-in for MaterialDesignThemes' Card (package not served here): a padded, rounded panel around its content.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class Card : ContentControl
{
    public static readonly DependencyProperty UniformCornerRadiusProperty =
        DependencyProperty.Register(nameof(UniformCornerRadius), typeof(double), typeof(Card), new PropertyMetadata(2.0));

    static Card()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
    }

    public double UniformCornerRadius
    {
        get => (double)GetValue(UniformCornerRadiusProperty);
        set => SetValue(UniformCornerRadiusProperty, value);
    }
}
