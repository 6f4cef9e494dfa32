// Stand-in for MaterialDesignThemes' Card (package not served here): a padded, rounded panel around its content.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class Card : ContentControl
{
    static Card()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
    }
}
