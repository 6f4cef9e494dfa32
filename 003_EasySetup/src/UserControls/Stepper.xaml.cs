/*
 * Defines a step control with four tunnelling routed events for start, back start, stop and back
 * stop, plus dependency properties for its icons, title, description and last-step flag. When
 * Description changes, a deferred callback measures the description holder. It then resizes the
 * bottom progress element, sets its margins and moves the stop animations' end points to match
 * that height.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace EasySetup.UserControls;

/// <summary>
/// Interaction logic for Stepper.xaml
/// </summary>
public partial class Stepper : UserControl
{
    /// <summary>
    /// Uses the Tunnel strategy, so when this event is raised its handlers run from the root
    /// element down to the target. The same applies to the other three events.
    /// </summary>
    public static readonly RoutedEvent StartEvent =
    EventManager.RegisterRoutedEvent(nameof(Start), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(Stepper));

    public event RoutedEventHandler Start
    {
        add => AddHandler(StartEvent, value);
        remove => RemoveHandler(StartEvent, value);
    }

    public static readonly RoutedEvent BackStartEvent =
    EventManager.RegisterRoutedEvent(nameof(BackStart), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(Stepper));

    public event RoutedEventHandler BackStart
    {
        add => AddHandler(BackStartEvent, value);
        remove => RemoveHandler(BackStartEvent, value);
    }

    public static readonly RoutedEvent StopEvent =
    EventManager.RegisterRoutedEvent(nameof(Stop), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(Stepper));

    public event RoutedEventHandler Stop
    {
        add => AddHandler(StopEvent, value);
        remove => RemoveHandler(StopEvent, value);
    }

    public static readonly RoutedEvent BackStopEvent =
    EventManager.RegisterRoutedEvent(nameof(BackStop), RoutingStrategy.Tunnel, typeof(RoutedEventHandler), typeof(Stepper));

    public event RoutedEventHandler BackStop
    {
        add => AddHandler(BackStopEvent, value);
        remove => RemoveHandler(BackStopEvent, value);
    }

    /// <summary>
    /// These are registered without metadata, so Icon, IconStarted and IconDisabled stay null until
    /// they are set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
    DependencyProperty.Register(nameof(Icon), typeof(string), typeof(Stepper));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public static readonly DependencyProperty IconStartedProperty =
    DependencyProperty.Register(nameof(IconStarted), typeof(string), typeof(Stepper));

    public string IconStarted
    {
        get => (string)GetValue(IconStartedProperty);
        set => SetValue(IconStartedProperty, value);
    }

    public static readonly DependencyProperty IconDisabledProperty =
    DependencyProperty.Register(nameof(IconDisabled), typeof(string), typeof(Stepper));

    public string IconDisabled
    {
        get => (string)GetValue(IconDisabledProperty);
        set => SetValue(IconDisabledProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
    DependencyProperty.Register(nameof(Title), typeof(string), typeof(Stepper), new PropertyMetadata("Title"));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty DescriptionProperty =
    DependencyProperty.Register(nameof(Description), typeof(string), typeof(Stepper), new UIPropertyMetadata("Description here", OnDescriptionChanged));

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>
    /// BeginInvoke queues the resize on the dispatcher, so this callback returns at once and the
    /// layout work runs later.
    /// </summary>
    static void OnDescriptionChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(async () =>
        {
            // The 50 ms wait lets layout re-measure the new text before ActualHeight is read, but
            // nothing ties the delay to a layout pass.
            await Task.Delay(50);

            var stepper = sender as Stepper;
            // Adds 3 to the measured height. For example, a 40-unit description gives 43, which
            // becomes ProgressBottom's height, the stop animation's target and the back-stop
            // animation's start.
            double height = stepper!.DescriptionHolder.ActualHeight + 3D;
            stepper.ProgressBottom.Height = height;

            stepper.ProgressStopAnimation.To = height;
            stepper.ProgressBackStopAnimation.From = height;

            // The negative bottom margins let the progress elements extend downward by the height.
            // With 43, ProgressBottom gets -43 and ProgressStop gets -42.
            stepper.ProgressBottom.Margin = new Thickness(1, -1, 0, height * -1D);
            stepper.ProgressStop.Margin = new Thickness(1, -1, 0, (height - 1D) * -1D);
        });

    public bool IsLast
    {
        get => (bool)GetValue(IsLastProperty);
        set => SetValue(IsLastProperty, value);
    }

    public static readonly DependencyProperty IsLastProperty =
    DependencyProperty.Register(nameof(IsLast), typeof(bool), typeof(Stepper), new PropertyMetadata(false));

    public Stepper()
    {
        InitializeComponent();
    }
}
