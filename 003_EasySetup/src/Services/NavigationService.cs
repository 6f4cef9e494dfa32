using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using EasySetup.Messages;
using EasySetup.Views;

using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;

namespace EasySetup.Services;

/// <summary>
/// Service for navigating between view
/// </summary>
public class NavigationService : INavigationService
{
    /// <summary>
    /// Only one step of history is kept, so repeated back calls cannot go further back than the
    /// previous page.
    /// </summary>
    private Type _currentPage;
    private Type _previousPage;

    /// <summary>
    /// Navigate to another view based on the view model type
    /// </summary>
	/// <param name="viewModelType">The view model type.</param>
    /// <param name="step">The step text</param>
    public void NavigateTo(Type viewModelType, string step)
    {
        var viewType = FindView(viewModelType);
        if (viewType == null)
        {
            Log.Warning("NavigationService :: Cannot find the view that matches this viewmodel");
            return;
        }
        var mainWindow = Application.Current.MainWindow as MainWindow;
        // A new view instance is created on every navigation, so view state is not kept between
        // visits.
        // The page gets its view model from the container: the view model type it was asked for.
        var view = (FrameworkElement)Activator.CreateInstance(viewType);
        view.DataContext = Ioc.Default.GetService(viewModelType);
        mainWindow.NavigationFrame.Navigate(view);

        // Messages go out after the frame navigates, so listeners see the new page already in
        // place.
        WeakReferenceMessenger.Default.Send(new ChangePageMessage(viewModelType));
        if (!string.IsNullOrEmpty(step))
        {
            WeakReferenceMessenger.Default.Send(new ChangeStepMessage(step));
        }

        // The previous page must be saved before the current one is overwritten, or NavigateBack
        // would report the wrong page.
        _previousPage = _currentPage;
        _currentPage = viewModelType;
    }

    /// <summary>
    /// Go back to the previous view when an error occurs or user uses the back button
    /// Passes "true" isBackward to ChangeStepMessage, to change subtitle and detailDivisible property for neccessary steps
    /// </summary>
    /// <param name="step">The step text</param>
    public void NavigateBack(string step)
    {
        var mainWindow = Application.Current.MainWindow as MainWindow;
        try
        {
            // GoBack throws when the journal is empty, which the catch below treats as nothing to
            // go back to.
            mainWindow.NavigationFrame.GoBack();
            WeakReferenceMessenger.Default.Send(new ChangePageMessage(_previousPage));
            if (!string.IsNullOrEmpty(step))
            {
                WeakReferenceMessenger.Default.Send(new ChangeStepMessage(step, true));
            }
            // _previousPage is left unchanged, so a second back call reports the same page again.
            _currentPage = _previousPage; // move back current page for next nav, so you do not pingpong forward/backward on back calls in a loop
        }
        catch (InvalidOperationException)
        {
            Log.Information("NavigationService :: Nothing to go back");
        }
    }

    /// <summary>
    /// Converts the view model type to the appropriate view type
    /// </summary>
    /// <param name="viewModelType">The view type.</param>
    /// <returns>The view type.</returns>
    private static Type FindView(Type viewModelType)
    {
        string viewTypeName = string.Empty;
        // "Foo.ViewModels.MainViewModel" becomes "Foo.Views.MainPage". A name that does not end in
        // ViewModel resolves to "Page, <assembly>", which returns null and is logged as a warning.
        if (viewModelType.FullName.EndsWith("ViewModel", StringComparison.OrdinalIgnoreCase))
        {
            viewTypeName = viewModelType.FullName.Replace("ViewModels", "Views").Replace("ViewModel", "");
        }
        var viewModelAssemblyName = viewModelType.GetTypeInfo().Assembly.FullName;
        var viewTypeAssemblyQualifyingName = string.Format(CultureInfo.InvariantCulture, "{0}Page, {1}", viewTypeName, viewModelAssemblyName);
        return Type.GetType(viewTypeAssemblyQualifyingName);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first element with a matching Name,
    /// or null.
    /// </summary>
    private static FrameworkElement GetDescendantFromName(DependencyObject parent, string name)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        if (count < 1)
            return null;

        for (var i = 0; i < count; i++)
        {
            var frameworkElement = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
            if (frameworkElement != null)
            {
                if (frameworkElement.Name == name)
                {
                    return frameworkElement;
                }
                frameworkElement = GetDescendantFromName(frameworkElement, name);
                if (frameworkElement != null)
                {
                    return frameworkElement;
                }
            }
        }

        return null;
    }
}
