// Stand-in for MaterialDesignThemes' DialogHost (package not served here): shows a dialog over its content,
// found by Identifier; Show returns the value that Close (or CloseDialogCommand) passes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    private static readonly HashSet<DialogHost> LoadedInstances = new();

    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));

    public static readonly DependencyProperty IdentifierProperty =
        DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

    public static readonly DependencyProperty DialogContentProperty =
        DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));

    private TaskCompletionSource<object?>? _session;

    static DialogHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        // Executed with no target, the command reaches the host through the focused element; else the open one closes.
        CommandManager.RegisterClassCommandBinding(typeof(DialogHost),
            new CommandBinding(CloseDialogCommand, (s, e) => ((DialogHost)s).CloseSession(e.Parameter)));
    }

    public DialogHost()
    {
        Loaded += (s, e) => LoadedInstances.Add(this);
        Unloaded += (s, e) => LoadedInstances.Remove(this);
    }

    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public static Task<object?> Show(object content, object? dialogIdentifier) =>
        GetInstance(dialogIdentifier).OpenSession(content);

    public static void Close(object? dialogIdentifier) => Close(dialogIdentifier, null);

    public static void Close(object? dialogIdentifier, object? parameter) =>
        GetInstance(dialogIdentifier).CloseSession(parameter);

    private static DialogHost GetInstance(object? dialogIdentifier)
    {
        var hosts = LoadedInstances.Where(h => Equals(h.Identifier, dialogIdentifier)).ToList();
        if (hosts.Count == 0)
            throw new InvalidOperationException("No loaded DialogHost has the Identifier '" + dialogIdentifier + "'.");
        if (hosts.Count > 1)
            throw new InvalidOperationException("More than one loaded DialogHost has the Identifier '" + dialogIdentifier + "'.");
        return hosts[0];
    }

    private Task<object?> OpenSession(object content)
    {
        if (IsOpen)
            throw new InvalidOperationException("The DialogHost is already open.");
        _session = new TaskCompletionSource<object?>();
        DialogContent = content;
        IsOpen = true;
        return _session.Task;
    }

    private void CloseSession(object? parameter)
    {
        if (!IsOpen)
            return;
        IsOpen = false;
        DialogContent = null;
        var session = _session;
        _session = null;
        session?.SetResult(parameter);
    }
}
