/*
 * Exposes an icon path, a label text and a GIF flag as dependency properties, so one status item
 * with a caption can be styled, set or bound from XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace EasySetup.UserControls;

/// <summary>
/// Interaction logic for ItemStatusWithLabel.xaml
/// </summary>
public partial class ItemStatusWithLabel : UserControl
{
    /// <summary>
    /// Defaults to a component resource path for the installation success SVG, so an item shows
    /// that icon unless ItemIcon is set.
    /// </summary>
    public static readonly DependencyProperty ItemIconProperty =
    DependencyProperty.Register("ItemIcon", typeof(string), typeof(ItemStatusWithLabel), new PropertyMetadata("/EasySetup;component/Resources/Images/ico_installation_success.svg"));

    public string ItemIcon
    {
        get => (string)GetValue(ItemIconProperty);
        set => SetValue(ItemIconProperty, value);
    }

    /// <summary>
    /// The "Label here" default is a placeholder text that shows until ItemLabel is assigned.
    /// </summary>
    public static readonly DependencyProperty ItemLabelProperty =
    DependencyProperty.Register("ItemLabel", typeof(string), typeof(ItemStatusWithLabel), new PropertyMetadata("Label here"));

    public string ItemLabel
    {
        get => (string)GetValue(ItemLabelProperty);
        set => SetValue(ItemLabelProperty, value);
    }

    /// <summary>
    /// Defaults to false. Like the other two properties, it is read only through the dependency
    /// property system.
    /// </summary>
    public static readonly DependencyProperty IsIconGIFProperty =
    DependencyProperty.Register("IsIconGIF", typeof(bool), typeof(ItemStatusWithLabel), new PropertyMetadata(false));

    public bool IsIconGIF
    {
        get => (bool)GetValue(IsIconGIFProperty);
        set => SetValue(IsIconGIFProperty, value);
    }

    public ItemStatusWithLabel()
    {
        InitializeComponent();
    }
}
