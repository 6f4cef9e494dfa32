// Stand-in for MaterialDesignThemes' Snackbar (package not served here): shows the notices of its
// MessageQueue one at a time, each for a few seconds or until its action button is pressed.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

[TemplatePart(Name = ActionButtonPartName, Type = typeof(ButtonBase))]
public class Snackbar : Control
{
    public const string ActionButtonPartName = "PART_ActionButton";

    public static readonly DependencyProperty MessageQueueProperty =
        DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, OnMessageQueueChanged));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(SnackbarMessage), typeof(Snackbar));

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(Snackbar), new PropertyMetadata(false));

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private ButtonBase? _actionButton;

    static Snackbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
    }

    public Snackbar()
    {
        _timer.Tick += (s, e) => ShowNext();
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    public SnackbarMessage? Message
    {
        get => (SnackbarMessage?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_actionButton != null)
            _actionButton.Click -= OnActionClick;
        _actionButton = GetTemplateChild(ActionButtonPartName) as ButtonBase;
        if (_actionButton != null)
            _actionButton.Click += OnActionClick;
    }

    private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var snackbar = (Snackbar)d;
        if (e.OldValue is SnackbarMessageQueue oldQueue)
            oldQueue.MessageEnqueued -= snackbar.OnMessageEnqueued;
        if (e.NewValue is SnackbarMessageQueue newQueue)
        {
            newQueue.MessageEnqueued += snackbar.OnMessageEnqueued;
            snackbar.ShowNext();
        }
    }

    private void OnMessageEnqueued(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsActive)
                ShowNext();
        });

    private void OnActionClick(object sender, RoutedEventArgs e)
    {
        Message?.ActionHandler?.Invoke();
        ShowNext();
    }

    private void ShowNext()
    {
        _timer.Stop();
        Message = MessageQueue?.TakeNext();
        IsActive = Message != null;
        if (IsActive)
            _timer.Start();
    }
}
