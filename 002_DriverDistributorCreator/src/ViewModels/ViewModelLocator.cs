/*
 * Builds the application's object graph by registering services and view models in the MVVM Light
 * SimpleIoc container, and exposes each view model as a property. SimpleIoc creates a registered
 * type on the first request and returns that same instance afterwards. Every reader of a property
 * therefore shares one view model and its state. Constructor parameters are filled from the same
 * container, so each service a view model asks for must be registered here under exactly the type
 * it asks for.
 */
using CommonServiceLocator;
using DriverDistributor.Common.Services;
using DriverDistributor.Common.Services.DriverSettings;
using DriverDistributor.Common.ViewModels;
using DriverDistributor.Common.ViewModels.DriverSettings;
using DriverDistributor.Creator.Services;
using DriverDistributor.Creator.ViewModels.DriverSelection;
using GalaSoft.MvvmLight.Ioc;

namespace DriverDistributor.Creator.ViewModels
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // Points ServiceLocator.Current at SimpleIoc.Default. Every property below resolves
            // through it, so this has to run before any of them is read.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<SystemUtility>();
            // A constructor that asks for one of these interfaces receives the paired class.
            SimpleIoc.Default.Register<IDownloadService, DownloadService>();
            SimpleIoc.Default.Register<ILocalizationService, LocalizationService>();
            SimpleIoc.Default.Register<IPackageGeneratorService, PackageGeneratorService>();
            SimpleIoc.Default.Register<ITasksService, TasksService>();
            SimpleIoc.Default.Register<IHistoryService, HistoryService>();
            SimpleIoc.Default.Register<IINFReader, INFReader>();
            SimpleIoc.Default.Register<IPluginService, PluginService>();
            // Concrete-only registrations are resolved by their class type; the INF source
            // selection view model, for example, takes INFDriverRetrieverService itself rather
            // than an interface.
            SimpleIoc.Default.Register<DAMDriverRetrieverService>();
            SimpleIoc.Default.Register<INFDriverRetrieverService>();
            SimpleIoc.Default.Register<IProfilesService, ProfilesService>();
            SimpleIoc.Default.Register<KXDriverSettingsService>();
            SimpleIoc.Default.Register<KPDLDriverSettingsService>();
            SimpleIoc.Default.Register<PCLDriverSettingsService>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<WelcomeScreenViewModel>();
            SimpleIoc.Default.Register<TasksScreenViewModel>();
            SimpleIoc.Default.Register<SelectDriverActionScreenViewModel>();
            SimpleIoc.Default.Register<DriverSelectionViewModel>();
            SimpleIoc.Default.Register<DriverSelectionOnlineSourceSelectionViewModel>();
            SimpleIoc.Default.Register<DriverSelectionINFSourceSelectionViewModel>();
            SimpleIoc.Default.Register<DeviceSelectionViewModel>();
            SimpleIoc.Default.Register<DriverSettingsViewModel>();
            // Made at once: the task list sends it the wizard's title before any view asks for it.
            SimpleIoc.Default.Register<DriverConfigurationViewModel>(true);
            SimpleIoc.Default.Register<MessageDialogViewModel>();
            SimpleIoc.Default.Register<DeleteDriverViewModel>();
            SimpleIoc.Default.Register<IPortManagerService, PortManagerService>();
            SimpleIoc.Default.Register<IAesGcmEncryptionService, AesGcmEncryptionService>();
        }

        public MainViewModel Main
        {
            get
            {
                // Each getter goes to the container on every read. The first read creates the
                // instance and later reads return that cached one.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        public WelcomeScreenViewModel WelcomeScreen
        {
            get
            {
                return ServiceLocator.Current.GetInstance<WelcomeScreenViewModel>();
            }
        }

        public TasksScreenViewModel TasksScreen
        {
            get
            {
                return ServiceLocator.Current.GetInstance<TasksScreenViewModel>();
            }
        }

        public SelectDriverActionScreenViewModel SelectDriverActionScreen
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SelectDriverActionScreenViewModel>();
            }
        }

        public DriverSelectionViewModel DriverSelectionViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DriverSelectionViewModel>();
            }
        }

        public DriverSelectionOnlineSourceSelectionViewModel DriverSelectionOnlineSourceSelectionViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DriverSelectionOnlineSourceSelectionViewModel>();
            }
        }

        public DriverSelectionINFSourceSelectionViewModel DriverSelectionINFSourceSelectionViewModel
        {
            get
            {
                // The first read of this property runs that view model's constructor, which is
                // where it subscribes to reset messages.
                return ServiceLocator.Current.GetInstance<DriverSelectionINFSourceSelectionViewModel>();
            }
        }

        public DeviceSelectionViewModel DeviceSelectionViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DeviceSelectionViewModel>();
            }
        }

        public DriverConfigurationViewModel DriverConfigurationViewModel
        {
            get
            {
                // This instance was already created while the locator was constructed, so reading
                // it here only returns it.
                return ServiceLocator.Current.GetInstance<DriverConfigurationViewModel>();
            }
        }

        public MessageDialogViewModel MessageDialog
        {
            get
            {
                return ServiceLocator.Current.GetInstance<MessageDialogViewModel>();
            }
        }

        public DriverSettingsViewModel DriverSettingsViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DriverSettingsViewModel>();
            }
        }

        public DeleteDriverViewModel DeleteDriverViewModel
        {
            get
            {
                return ServiceLocator.Current.GetInstance<DeleteDriverViewModel>();
            }
        }

        public static void Cleanup()
        {
        }
    }
}
