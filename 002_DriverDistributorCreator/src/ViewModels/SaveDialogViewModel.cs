/*
 * Backs the save dialog for driver task files. Browse picks a .kdd path. SaveCommand, enabled only
 * when the validator passes on its parameter, writes Tasks through ITasksService to that path. It
 * adds the path to history only if the file exists afterwards, then shows FILE_SAVED and closes
 * the dialog. Tasks is filled by the caller before saving.
 */
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Rules;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Services;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace DriverDistributor.Creator.ViewModels
{
    public class SaveDialogViewModel : ViewModelBase
    {

        private readonly ITasksService _tasksService;

        private readonly IHistoryService _historyService;

        public const string CurrentPathPropertyName = "CurrentPath";
        private string _currentPath = "";

        public const string TasksPropertyName = "Tasks";
        private IList<DriverTask> _tasks = new List<DriverTask>();

        private RelayCommand _browseCommand;
        private SaveDialogViewModel _dataContext;
        private RelayCommand<object> _saveCommand;
        private RelayCommand _cancelCommand;

        public SaveDialogViewModel(ITasksService tasksService, IHistoryService historyService)
        {
            _tasksService = tasksService;
            _historyService = historyService;
        }

        public string CurrentPath
        {
            get => _currentPath;
            set => Set(CurrentPathPropertyName, ref _currentPath, value);
        }

        public IList<DriverTask> Tasks
        {
            get => _tasks;
            set => Set(TasksPropertyName, ref _tasks, value);
        }

        public RelayCommand BrowseCommand => _browseCommand ?? (_browseCommand = new RelayCommand(Browse));

        public SaveDialogViewModel DataContext
        {
            get => _dataContext;
            private set => _dataContext = value;
        }

        private void Browse()
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "KDD File (*.kdd)|*.kdd"
            };
            var result = saveFileDialog.ShowDialog();

            // A false or null dialog result keeps the previous CurrentPath.
            if (result == true)
            {
                CurrentPath = saveFileDialog.FileName;
            }
        }

        public RelayCommand<object> SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand<object>(Save, CanSave));

        private void Save(object parameter)
        {
            // ToList hands the service a snapshot of the list, so later changes to Tasks do not
            // reach this call.
            _tasksService.SaveDriverTaskFile(_tasks.ToList(), CurrentPath);

            // History records the path only when the file is on disk after saving. The saved
            // message and the dialog close below run in either case.
            if (File.Exists(CurrentPath))
            {
                _historyService.Save(CurrentPath);
            }
            MessagingUtility.ShowMessage(Localization.Resource.FILE_SAVED);
            // Closes through the routed close command, while Cancel closes the host named
            // "MainDialog" by its identifier.
            DialogHost.CloseDialogCommand.Execute(null, null);
        }

        private bool CanSave(object parameter)
        {
            return Validator.IsValid(parameter as DependencyObject);
        }

        public RelayCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

        private void Cancel()
        {
            DialogHost.Close("MainDialog");
        }
    }
}
