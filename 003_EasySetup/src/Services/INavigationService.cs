using System;

namespace EasySetup.Services;

public interface INavigationService
{
    /// <summary>
    /// Takes the view-model type, not an instance; both methods take a step.
    /// </summary>
    void NavigateTo(Type viewModelType, string step);

    void NavigateBack(string step);
}
