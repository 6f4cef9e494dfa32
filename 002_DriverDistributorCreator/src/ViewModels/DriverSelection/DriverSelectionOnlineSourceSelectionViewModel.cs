/*
 * Keeps a list of drivers fetched from driverRetrieverService, narrows it for display by a
 * category filter (all, overseas, Japanese) and a keyword search, and broadcasts whichever driver
 * is selected. Retrieval starts from a SelectedDriverActionMessage, but only while the online tab,
 * tracked from SelectedDriverTabMessage, is current, nothing is loading and the list is empty.
 * Drivers holds the full result and DriversToDisplay holds the visible subset, which ApplyFilter
 * and ApplySearch replace wholesale. Filter or search requests made during retrieval are only
 * recorded in flags and applied once loading ends. A ResetViewModelMessage naming this view model
 * empties the lists and restores the default filter and keyword.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Services;
using DriverDistributor.Localization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Serilog;
using Serilog.Core;

namespace DriverDistributor.Creator.ViewModels.DriverSelection
{
    public class DriverSelectionOnlineSourceSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the driver list; RefreshDrivers is its only user here.
        /// </summary>
        private readonly DAMDriverRetrieverService driverRetrieverService;


        public const string DriversPropertyName = "Drivers";
        /// <summary>
        /// Full unfiltered result of the latest retrieval; filter and search always read from here,
        /// never from DriversToDisplay.
        /// </summary>
        private ObservableCollection<Driver> _drivers = new ObservableCollection<Driver>();

        public ObservableCollection<Driver> Drivers
        {
            get => _drivers;
            set => Set(DriversPropertyName, ref _drivers, value);
        }


        public const string DriversToDisplayPropertyName = "DriversToDisplay";
        /// <summary>
        /// Visible subset; ApplyFilter and ApplySearch assign a new collection instead of editing
        /// this one, so each change goes through Set and raises a property change.
        /// </summary>
        private ObservableCollection<Driver> _driversToDisplay = new ObservableCollection<Driver>();

        public ObservableCollection<Driver> DriversToDisplay
        {
            get => _driversToDisplay;
            set => Set(DriversToDisplayPropertyName, ref _driversToDisplay, value);
        }


        public const string SelectedDriverPropertyName = "SelectedDriver";
        private Driver _selectedDriver = null;

        public Driver SelectedDriver
        {
            get => _selectedDriver;

            set
            {
                Set(SelectedDriverPropertyName, ref _selectedDriver, value);
                // Runs on every assignment, even when Set found the value unchanged, and also for
                // null, so listeners can receive a null driver.
                SendSelectedDriver(_selectedDriver);
            }
        }


        public const string FiltersPropertyName = "Filters";
        /// <summary>
        /// Options are compared by string equality in ApplyFilter and ApplySearch, so any value
        /// other than JAPANESE or OVERSEAS behaves as ALL.
        /// </summary>
        private List<string> _filters = new List<string>
        {
            Resource.ALL,
            Resource.OVERSEAS,
            Resource.JAPANESE
        };

        public List<string> Filters
        {
            get => _filters;
            set => Set(FiltersPropertyName, ref _filters, value);
        }


        public const string SelectedFilterPropertyName = "SelectedFilter";
        private string _selectedFilter = Resource.ALL;

        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                Set(SelectedFilterPropertyName, ref _selectedFilter, value);
                ApplyFilter();
                // ApplySearch overwrites what ApplyFilter produced because it applies the category
                // as well; e.g. choosing OVERSEAS with keyword "pcl" shows only non-Japanese
                // drivers matching "pcl". This setter does not check IsRetrieving.
                ApplySearch();
            }
        }


        public const string SearchKeywordPropertyName = "SearchKeyword";
        private string _searchKeyword;

        public string SearchKeyword
        {
            get => _searchKeyword;
            // Setting the keyword does not search; a search runs only through TriggerSearchCommand
            // or a filter change.
            set => Set(SearchKeywordPropertyName, ref _searchKeyword, value);
        }


        public const string IsRetrievingPropertyName = "IsRetrieving";
        private bool _isRetrieving;

        public bool IsRetrieving
        {
            get => _isRetrieving;
            set => Set(IsRetrievingPropertyName, ref _isRetrieving, value);
        }

        public const string FilterWhileRetrievingExecutedPropertyName = "FilterWhileRetrievingExecuted";
        /// <summary>
        /// Starts true, so the filter is applied after a retrieval unless a search was requested.
        /// </summary>
        private bool _filterWhileRetrievingExecuted = true;

        public bool FilterWhileRetrievingExecuted
        {
            get => _filterWhileRetrievingExecuted;
            set => Set(FilterWhileRetrievingExecutedPropertyName, ref _filterWhileRetrievingExecuted, value);
        }

        public const string SearchWhileRetrievingExecutedPropertyName = "SearchWhileRetrievingExecuted";
        private bool _searchWhileRetrievingExecuted = false;

        public bool SearchWhileRetrievingExecuted
        {
            get => _searchWhileRetrievingExecuted;
            set => Set(SearchWhileRetrievingExecutedPropertyName, ref _searchWhileRetrievingExecuted, value);
        }

        private Tabs _tabSelected;

        public DriverSelectionOnlineSourceSelectionViewModel(DAMDriverRetrieverService driverRetrieverService)
        {
            this.driverRetrieverService = driverRetrieverService;

            RegisterMessages();
        }

        /// <summary>
        /// Clears both lists, awaits the service, copies the result into Drivers, then in finally
        /// applies any deferred search or filter and clears IsRetrieving.
        /// </summary>
        public async Task RefreshDrivers()
        {
            IsRetrieving = true;

            try
            {
                // Cleared before the await so the previous list is not shown while loading; on
                // failure the lists stay empty.
                Drivers.Clear();
                DriversToDisplay.Clear();

                IList<Driver> drivers = await driverRetrieverService.GetDrivers();

                foreach (var driver in drivers)
                {
                    Drivers.Add(driver);
                }
            }
            catch (HttpRequestException)
            {
                // Connection failures are shown to the user; any other exception is only logged.
                MessagingUtility.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error while retrieving the drivers from DAM");
            }
            finally
            {
                // Runs after success and failure alike; a deferred search wins over the filter
                // because ApplySearch applies the selected category too.
                if (SearchWhileRetrievingExecuted)
                {
                    ApplySearch();
                    SearchWhileRetrievingExecuted = false;
                }

                else if (FilterWhileRetrievingExecuted)
                {
                    ApplyFilter();
                    FilterWhileRetrievingExecuted = true;
                }
                else
                {
                    // Assigns the same instance, so both properties then refer to one collection.
                    DriversToDisplay = Drivers;
                }

                // Reset last so filter or search triggers arriving during the work above are still
                // deferred.
                IsRetrieving = false;
            }
        }


        private RelayCommand _triggerFilter;

        ///<summary>
        /// Commands to find driver by filter (All/Overseas/Japanese)
        ///</summary>
        public RelayCommand TriggerFilterCommand => _triggerFilter ?? (_triggerFilter = new RelayCommand(TriggerFilter));

        /// <summary>
        /// Filter the drivers, or remember the request while the drivers are being retrieved
        /// </summary>
        private void TriggerFilter()
        {
            
            // While loading, Drivers is incomplete, so the request is only recorded and replayed
            // by RefreshDrivers.
            if(IsRetrieving)
            {
                FilterWhileRetrievingExecuted = true;
                return;
            }

            ApplyFilter();
        }

        /// <summary>
        /// Filter the drivers ordered by specified filter
        /// </summary>
        private void ApplyFilter()
        {
            // Example: with drivers A (Japanese) and B (not), JAPANESE shows A, OVERSEAS shows B,
            // and ALL shows a copy of both.
            if (SelectedFilter == Resource.JAPANESE)
            {
                var filteredDrivers = Drivers.Where(d => d.IsJapanese);
                DriversToDisplay = new ObservableCollection<Driver>(filteredDrivers);
            }
            else if (SelectedFilter == Resource.OVERSEAS)
            {
                var filteredDrivers = Drivers.Where(d => !d.IsJapanese);
                DriversToDisplay = new ObservableCollection<Driver>(filteredDrivers);
            }
            else
            {
                DriversToDisplay = new ObservableCollection<Driver>(Drivers);
            }
        }

        
        private RelayCommand _triggerSearch;


        ///<summary>
        /// Commands to find driver by keyword
        ///</summary>
        public RelayCommand TriggerSearchCommand => _triggerSearch ?? (_triggerSearch = new RelayCommand(TriggerSearch));

        /// <summary>
        /// Search the drivers, or remember the request while the drivers are being retrieved
        /// </summary>
        private void TriggerSearch()
        {
            if(IsRetrieving)
            {
                SearchWhileRetrievingExecuted = true;
                return;
            }

            ApplySearch();
        }

        /// <summary>
        /// Search the drivers that contain search keyword
        /// </summary>
        private void ApplySearch()
        {
            // A null keyword becomes empty, and Contains with an empty string matches everything,
            // so an empty search shows the whole selected category. Both sides are lowercased for
            // a case-insensitive match.
            string keyword = (SearchKeyword ?? string.Empty).ToLower();

            if (SelectedFilter == Resource.JAPANESE)
            {
                // search driver that only contains the filter
                var filteredDrivers = Drivers.Where(d => d.IsJapanese).Where(d => d.Name.ToLower().Contains(keyword)
                    || d.Version.ToLower().Contains(keyword)
                     || d.Models.Count(m => m.ToLower().Contains(keyword)) > 0);
                DriversToDisplay = new ObservableCollection<Driver>(filteredDrivers);
            }
            else if (SelectedFilter == Resource.OVERSEAS)
            {
                // A driver matches when its name, its version or any of its model names contains
                // the keyword; e.g. "6030" matches a driver whose Models include "LBP6030".
                var filteredDrivers = Drivers.Where(d => !d.IsJapanese).Where(d => d.Name.ToLower().Contains(keyword)
                     || d.Version.ToLower().Contains(keyword)
                     || d.Models.Count(m => m.ToLower().Contains(keyword)) > 0);
                DriversToDisplay = new ObservableCollection<Driver>(filteredDrivers);
            }


            // search regardless of filter (all)
            else
            {
                var filteredDrivers = Drivers.Where(d => d.Name.ToLower().Contains(keyword)
                     || d.Version.ToLower().Contains(keyword)
                     || d.Models.Count(m => m.ToLower().Contains(keyword)) > 0);
                DriversToDisplay = new ObservableCollection<Driver>(filteredDrivers);
            }
        }


        private RelayCommand _cancelSearch;

        public RelayCommand CancelSearchCommand => _cancelSearch ?? (_cancelSearch = new RelayCommand(CancelSearch));

        // resets filter and all driver will be shown to the user
        private void CancelSearch()
        {
            // Restores the category-filtered list only; SearchKeyword keeps its text.
            ApplyFilter();
        }


        #region Messaging

        /// <summary>
        /// Register messages that needed to be received
        /// </summary>
        private void RegisterMessages()
        {
            // Handlers are registered against this instance on the default messenger, so they live
            // as long as that registration.
            Messenger.Default.Register<SelectedDriverActionMessage>(this, OnSelectedDriverActionMessage);
            Messenger.Default.Register<SelectedDriverTabMessage>(this, SelectedDriverTabMessageReceived);
            Messenger.Default.Register<ResetViewModelMessage>(this, HandleResetViewModelMessage);
        }

        private async void OnSelectedDriverActionMessage(SelectedDriverActionMessage message)
        {
            // Void wrapper so the handler fits the void-returning callback the messenger takes;
            // the awaited work runs asynchronously after the message is sent.
            await SelectedDriverActionMessageReceived(message);
        }


        /// <summary>
        /// When driver action received, if the current driver page is online tab
        /// and  driver list is empty, retrieve and populate drivers
        /// 
        /// Else do nothing
        /// </summary>
        /// <param name="message"></param>
        private async Task SelectedDriverActionMessageReceived(SelectedDriverActionMessage message)
        {
            // Only these three actions can start a retrieval; other actions are ignored.
            if (message.Action == DriverAction.AddSource
                || message.Action == DriverAction.Next
                || message.Action == DriverAction.Init)
            {
                // An empty Drivers list means retrieval happens the first time, after a reset, or
                // after a failed load; IsRetrieving prevents overlapping loads.
                if (!IsRetrieving && !Drivers.Any() && _tabSelected == Tabs.Online)
                {
                    // this will fix the network error while detect proxy
                    NetworkService.TryResetProxy();
                    await RefreshDrivers();
                }
            }
        }

        private void SelectedDriverTabMessageReceived(SelectedDriverTabMessage message)
        {
            // Only records the tab; switching to the online tab does not load anything until the
            // next qualifying action message.
            _tabSelected = message.Tab;
        }

        public void HandleResetViewModelMessage(ResetViewModelMessage message)
        {
            // Setting SelectedFilter to ALL runs ApplyFilter and ApplySearch on the emptied list,
            // leaving DriversToDisplay empty; setting SelectedDriver to null broadcasts a null
            // selection.
            if (message.ViewModelName == ViewModelName.DriverSelectionOnlineSource)
            {
                Drivers.Clear();
                DriversToDisplay.Clear();
                SelectedDriver = null;
                SearchKeyword = string.Empty;
                SelectedFilter = Resource.ALL;
            }
        }

        /// <summary>
        /// When a driver is selected, let the <see cref="DriverSelectionPreviewViewModel"/> knows about the
        /// selected driver
        /// </summary>
        /// <param name="driver"></param>
        private void SendSelectedDriver(Driver driver)
        {
            // Every listener registered for InternalSelectedDriverMessage receives the driver,
            // null included.
            Messenger.Default.Send(new InternalSelectedDriverMessage(driver));
        }

        #endregion
    }
}
