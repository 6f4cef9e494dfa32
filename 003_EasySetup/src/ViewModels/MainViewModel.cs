using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Services;

using MaterialDesignThemes.Wpf;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EasySetup.ViewModels;

public partial class MainViewModel : ObservableRecipient
{
    private readonly BaseDataService _baseDataService;
    private readonly bool _isUseLocalData;
    private string? _currentStep;

    [ObservableProperty]
    private ISnackbarMessageQueue _messageQueue = new SnackbarMessageQueue();

    /// <summary>
    /// Constructor
    /// </summary>
    public MainViewModel(BaseDataService baseDataService)
    {
        _baseDataService = baseDataService;
        // Only the concrete type is checked here; any other BaseDataService counts as remote data.
        _isUseLocalData = _baseDataService is LocalDataService;

        // Registers with the weak messenger at construction time, so the view model receives step
        // and notice messages without needing to be unregistered.
        RegisterReceivers();
    }

    public string Version
    {
        get
        {
            // GetEntryAssembly can be null when hosted by unmanaged code; here it is assumed to be
            // the setup executable.
            return AppTitle + " " + Resource.VERSION + " " + Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
    }

    public string AppTitle
    {
        get
        {
            return Resource.APP_TITLE;
        }
    }

    [RelayCommand]
    private void ShowLogs()
    {
        var logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        if (!Directory.Exists(logsDir))
        {
            return;
        }

        // Newest first by last write time, so the log Serilog is still writing to is usually the
        // one opened.
        var logs = Directory.EnumerateFiles(logsDir, "*printersetup*.log")
                            .OrderByDescending(f => new FileInfo(f).LastWriteTime);

        // When there are no matching logs, nothing happens and no notice is shown.
        if (logs.Any())
        {
            var latestLog = logs.First();
            Process.Start("notepad.exe", latestLog);
        }
    }

    [RelayCommand]
    public void ShowThirdPartyLicense()
    {
        // Quoted, because the file name has a space.
        Process.Start("explorer.exe", "\"" + Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                                                   @"Resources\OSSNotice\Third-Party License.pdf") + "\"");
    }

    /// <summary>
    /// Registering receivers of messages
    /// </summary>
    public void RegisterReceivers()
    {
        WeakReferenceMessenger.Default.Register<MainViewModel, ChangeStepMessage>(this, (r, m) =>
        {
            r.HandleChangeStepMessage(m);
        });

        WeakReferenceMessenger.Default.Register<MainViewModel, PopupMessage>(this, (r, m) =>
        {
            r.HandlePopupMessage(m);
        });
    }

    /// <summary>
    /// Message handler for change step message
    /// </summary>
    /// <param name="message">Change step message</param>
    private void HandleChangeStepMessage(ChangeStepMessage message)
    {
        if (string.IsNullOrEmpty(message.Step))
            return;

        // Empty or null steps are ignored so the last known step is kept.
        _currentStep = message.Step;
    }

    /// <summary>
    /// Message handler for popup message
    /// </summary>
    /// <param name="message">Popup message</param>
    private void HandlePopupMessage(PopupMessage message)
    {
        // The OK action does nothing; it only gives the snackbar a button to dismiss the notice.
        MessageQueue.Enqueue(message.Value, Resource.OK, () =>
        {
            /// do nothing
        });
    }
}
