using CommunityToolkit.Mvvm.ComponentModel;

namespace EasySetup.ViewModels;

/// <summary>
/// Placeholder: registered in App and navigated to, but the page's logic is not written yet
/// (issues 7 and 8).
/// </summary>
public partial class NetworkSetupAutoViewModel : ObservableRecipient
{
}
