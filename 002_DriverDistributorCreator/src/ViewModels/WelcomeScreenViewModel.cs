/*
 * Drives the welcome screen: it shows the recent-file history, lets the user start fresh or open a
 * saved .kdd file, and moves the wizard to the task screen. A file is checked by asking the tasks
 * service to parse it, and only a non-null result leads on. The path is then sent in a
 * LoadRecentFileMessage, followed by the page change. A recent entry whose file no longer exists
 * can be removed from the history after a yes/no prompt, and the list is then rebuilt from the
 * history service.
 */
using DriverDistributor.Common.Models;
using System.Collections.ObjectModel;
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Services;
using DriverDistributor.Common.Utils;
using Microsoft.Win32;
using System.IO;
using DriverDistributor.Creator.Messages;
using Page = DriverDistributor.Creator.Messages.Page;
using DriverDistributor.Creator.Models;
using DriverDistributor.Localization;

namespace DriverDistributor.Creator.ViewModels
{
    public class WelcomeScreenViewModel : ViewModelBase
    {
        private readonly IHistoryService _historyService;
        private readonly ITasksService _tasksService;

        public const string RecentFileListPropertyName = "RecentFileList";
        public const string SelectedRecentFilePropertyName = "SelectedRecentFile";

        private ObservableCollection<RecentFile> _recentFileList = new ObservableCollection<RecentFile>();
        /// <summary>
        /// Starts as a new RecentFile rather than null, so readers of SelectedRecentFile get an
        /// object before anything is chosen.
        /// </summary>
        private RecentFile _selectedRecentFile = new RecentFile();

        public WelcomeScreenViewModel(IHistoryService historyService, ITasksService tasksService)
        {
            _historyService = historyService;
            _tasksService = tasksService;

            // The history is read here and again only after a deletion in LoadRecentCommand. Since
            // the container makes this view model once, entries added to the history later do not
            // show until Initialize runs again.
            Initialize();
        }

        public ObservableCollection<RecentFile> RecentFileList
        {
            get => _recentFileList;
            set => Set(RecentFileListPropertyName, ref _recentFileList, value);
        }

        public RecentFile SelectedRecentFile
        {
            get => _selectedRecentFile;
            set => Set(SelectedRecentFilePropertyName, ref _selectedRecentFile, value);
        }

        private void Initialize()
        {
            // Assigning a new collection raises the change for RecentFileList, and each following
            // Add raises a change on that new collection.
            RecentFileList = new ObservableCollection<RecentFile>();
            foreach (var recentFile in _historyService.Retrieve())
            {
                RecentFileList.Add(recentFile);
            }
        }

        private RelayCommand _newCommand;

        public RelayCommand NewCommand
        {
            get
            {
                return _newCommand
                    ?? (_newCommand = new RelayCommand(
                    () =>
                    {
                        // Only changes page; unlike the load commands, no file path is sent.
                        Messenger.Default.Send(new ChangePageMessage(Page.TASKSSCREEN));
                    }));
            }
        }

        private RelayCommand _loadCommand;

        public RelayCommand LoadCommand
        {
            get
            {
                return _loadCommand
                    ?? (_loadCommand = new RelayCommand(
                    async () =>
                    {
                        OpenFileDialog dialog = new OpenFileDialog
                        {
                            Filter = "KDD files (*.kdd)|*.kdd"
                        };

                        // ShowDialog returns true only when the user confirms a file, so
                        // cancelling does nothing.
                        bool? result = dialog.ShowDialog();
                        if (result == true)
                        {
                            // The parsed result serves only as a null check. A file that fails to
                            // parse shows the load error and the screen stays as it is.
                            if (_tasksService.ParseJSON(dialog.FileName) != null)
                            {
                                // Messenger sends run their handlers before returning, so handlers
                                // of LoadRecentFileMessage receive the path before the page change
                                // message goes out.
                                LoadRecent(dialog.FileName);
                                Messenger.Default.Send(new ChangePageMessage(Page.TASKSSCREEN));                                
                            }
                            else
                            {
                                await DialogUtility.Show(
                                    Resource.ERROR,
                                    Resource.UNABLE_LOAD_FILE,
                                    Common.Models.MessageDialogIconEnum.Exclamation
                                );
                            }
                        }
                    }));
            }
        }

        private RelayCommand<string> _loadRecentCommand;

        public RelayCommand<string> LoadRecentCommand
        {
            get
            {
                return _loadRecentCommand
                    ?? (_loadRecentCommand = new RelayCommand<string>(
                    async (fileLocation) =>
                    {
                        // The parameter is the path of a history entry. A missing file leads to
                        // the offer to drop it from the history instead of an error.
                        if (File.Exists(fileLocation))
                        {
                            if (_tasksService.ParseJSON(fileLocation) != null)
                            {
                                LoadRecent(fileLocation);
                                Messenger.Default.Send(new ChangePageMessage(Page.TASKSSCREEN));
                            }
                            else
                            {
                                await DialogUtility.Show(
                                    Resource.ERROR,
                                    Resource.UNABLE_LOAD_FILE,
                                    Common.Models.MessageDialogIconEnum.Exclamation
                                );
                            }
                        }
                        else
                        {
                            var result = await DialogUtility.Show(
                                Resource.DELETE, 
                                Resource.DELETE_SESSIONITEM_CONFIRMATION, 
                                Common.Models.MessageDialogIconEnum.Question,
                                Common.Models.MessageDialogButtonEnum.YESNO
                            );
                            // The dialog answer is compared with the localized YES text; any other
                            // answer keeps the entry.
                            if (result == Resource.YES)
                            {
                                _historyService.Delete(fileLocation);
                                // Rebuilding the list after the delete removes the entry from the
                                // display.
                                Initialize();                    
                            }
                        }
                    }));
            }
        }

        private RelayCommand _loadFileCommand;

        public RelayCommand LoadFileCommand
        {
            get
            {
                return _loadFileCommand
                    ?? (_loadFileCommand = new RelayCommand(
                    () =>
                    {
                        // Same page change as NewCommand, with no file message.
                        Messenger.Default.Send(new ChangePageMessage(Page.TASKSSCREEN));
                    }));
            }
        }

        static void LoadRecent(string fileLocation)
        {
            Messenger.Default.Send(new LoadRecentFileMessage(fileLocation));
        }

    }
}
