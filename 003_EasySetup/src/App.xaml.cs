using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace EasySetup
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Constructor of the application file, hooks the exception evnents.
        /// </summary>
        public App()
        {
            // Catches exceptions from any thread. Logging here does not stop the process from
            // terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Catches exceptions on the UI thread only; the handler below can keep the app alive.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        /// <summary>
        /// Current domain unhandled exception event handler.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = (Exception)e.ExceptionObject;
            Serilog.Log.Fatal($"An unhandled exception occurred in current domain: {e} {ex.StackTrace}");
        }

        /// <summary>
        /// Dispatcher unhandled exception event handler.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Serilog.Log.Fatal($"An unhandled exception occurred in dispatcher: {e.Exception}");
            // Marking the exception handled keeps the wizard running after a UI-thread exception
            // instead of closing it.
            e.Handled = true;
        }

        /// <summary>
        ///  The static constructor of the application. We have to log first
        /// </summary>
        static App()
        {
            // If no directory is found, the empty fallback makes the log path relative to the
            // working directory, e.g. "logs\printersetup.log".
            var appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var logFile = Path.Combine(appDirectory, "logs", "printersetup.log");
            // Set up in the static constructor so the logger exists before the handlers and
            // services run. Serilog rolls the file daily and adds the date to its name. It keeps
            // 31 files and caps each at 1,073,741,824 bytes (1 GiB); past that cap, writes to the
            // file stop.
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Debug(LogEventLevel.Verbose, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(logFile,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    retainedFileCountLimit: 31
                    )
                .CreateLogger();
            Serilog.Log.Information(GetLogInfo());

            // Must finish before ApplicationStart, which resolves services from Ioc.Default.
            RegisterServices();
        }

        /// <summary>
        /// Application Startup event handler
        /// </summary>
        private void ApplicationStart(object sender, StartupEventArgs e)
        {
            // CanMinimize turns off resizing and maximizing, so the window keeps its designed
            // size.
            var mainWindow = new Views.MainWindow { ResizeMode = ResizeMode.CanMinimize };
            var localizationService = Ioc.Default.GetService<Services.ILocalizationService>();


            // The language is applied before the window is shown, so the first page renders in it.
            localizationService.ChangeLanguage();
            
            mainWindow.Show();
        }

        /// <summary>
        /// Perform revert actions that are necessary when the application exits
        /// </summary>
        private void OnWindowsExit(object sender, ExitEventArgs e)
        {
            var wifiSettingService = Ioc.Default.GetService<Services.IWifiSettingService>();
            // Runs on every normal exit so Wi-Fi Direct changes made during setup do not stay.
            wifiSettingService.RevertWifiDirectSettings();
            Serilog.Log.Debug("<!! EXIT TOOL !!>");
        }

        /// <summary>
        /// Returns information about the Tool used in the Serilog object.
        /// </summary>
        /// <returns></returns>
        private static string GetLogInfo()
        {
            var os = Environment.OSVersion;
            string[] arguments = Environment.GetCommandLineArgs().Skip(1).ToArray(); // Skips the first argument (the name of this component)
            string oem = "KM";

            return $@"
                            =============  Application_Startup =============        
                            Operating System:   {os.VersionString}
                            Build           :   {os.Version.Build}
                            Architecture    :   {Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine)}
        
                            App Name        :   {AppDomain.CurrentDomain.FriendlyName}
                            Base directory  :   {AppDomain.CurrentDomain.BaseDirectory}
                            Version         :   {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion}
                            Arguments       :   {string.Join(" ", arguments)}
                            OEM             :   {oem}
                ";
        }

        /// <summary>
        /// Registes the services of the tool.
        /// If it's running in local mode (the KM Install ini data is local), it adds the local services
        /// If it's running on network (the KM Install ini data fetched from the network) it adds the network services
        /// </summary>
        private static void RegisterServices()
        {
            var arguments = Environment.GetCommandLineArgs();
            // Exact, case-sensitive match against any argument, including the executable path at
            // index 0.
            var localMode = arguments.Contains("-local");
            var damIndex = Array.IndexOf(arguments, "-dam");
            var serviceCollection = new ServiceCollection();

            if (localMode)
            {
                // The ini reader is registered only in local mode. Resolving it in network mode
                // gives null from GetService.
                serviceCollection.AddSingleton<Services.IKmInstallIniReaderService, Services.KmInstallIniReaderService>();
                serviceCollection.AddSingleton<Services.BaseDataService, Services.LocalDataService>();
            }
            else
            {
                serviceCollection.AddSingleton<Services.BaseDataService, Services.DAMService>();

            }

            // Singletons share one instance across all pages for the app's lifetime.
            serviceCollection.AddSingleton<Services.INavigationService, Services.NavigationService>();
            serviceCollection.AddSingleton<Services.ILocalizationService, Services.LocalizationService>();

            serviceCollection.AddSingleton<Services.INetworkDiscoveryService, Services.NetworkDiscoveryService>();
            serviceCollection.AddSingleton<Services.IWifiDirectDiscoveryService, Services.WifiDirectDiscoveryService>();
            serviceCollection.AddSingleton<Services.IPluginService, Services.PluginService>();
            serviceCollection.AddSingleton<Services.IPortManagerService, Services.PortManagerService>();

            serviceCollection.AddSingleton<Services.IInstallationService, Services.InstallationService>();
            serviceCollection.AddSingleton<Services.IWifiSettingService, Services.WifiSettingService>();
            serviceCollection.AddSingleton<Services.IWiredLANService, Services.WiredLANService>();
            serviceCollection.AddSingleton<Services.IPrinterService, Services.PrinterService>();
            serviceCollection.AddSingleton<Services.IUninstallationService, Services.UninstallationService>();

            // Transient: each resolve builds a new view model, so page state does not carry over.
            serviceCollection.AddTransient<ViewModels.MainViewModel>();
            serviceCollection.AddTransient<ViewModels.LicenseAgreementViewModel>();
            serviceCollection.AddTransient<ViewModels.DeviceDiscoveryViewModel>();
            serviceCollection.AddTransient<ViewModels.NetworkSetupViewModel>();
            serviceCollection.AddTransient<ViewModels.NetworkSetupAPListViewModel>();
            serviceCollection.AddTransient<ViewModels.NetworkSetupAutoViewModel>();
            serviceCollection.AddTransient<ViewModels.NetworkSetupManualViewModel>();
            serviceCollection.AddTransient<ViewModels.DriverInstallationViewModel>();
            serviceCollection.AddTransient<ViewModels.DriverInstallationStatusViewModel>();
            serviceCollection.AddTransient<ViewModels.SetupCompleteViewModel>();

            // Ioc.Default can be configured only once; a second call throws.
            Ioc.Default.ConfigureServices(serviceCollection.BuildServiceProvider());

            if (!localMode)
            {
                // This cast holds only because the non-local branch registers DAMService. Server
                // is set on the singleton right after the container is built, before any page can
                // use it.
                var damService = (Services.DAMService)Ioc.Default.GetService<Services.BaseDataService>();
                damService.Server = new Models.DAMServer()
                {
                    Name = "Market Server",
                    // "-dam <address>" on the command line points the tool at another DAM server.
                    Address = damIndex > 0 && damIndex + 1 < arguments.Length ? arguments[damIndex + 1] : "https://dam.vendor.example/content/dam/gdam_api/web_installer/",
                    ImagesFolder = "images"
                };
            }
        }
    }
}
