/*
 * Starts the creator application. A static constructor first sets up Serilog logging, then either
 * exits because another copy is running or logs a startup summary and initializes MvvmLight's
 * DispatcherHelper. The instance constructor hooks unhandled-exception logging for the domain and
 * the dispatcher. Application_Startup builds the main window, applies the culture through the
 * located ILocalizationService, then shows the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Threading;
using Serilog;
using DriverDistributor.Common.Services;

namespace DriverDistributor.Creator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Win32 ShowWindow command that restores a minimized window to its former size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.dll")]
        private static extern bool IsIconic(IntPtr handle);

        static App()
        {
            // The log file sits in a logs folder beside the executable. Because the roll interval
            // is daily, Serilog adds the date to the file name, so each day gets its own file.
            string logDirFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs", "creator.log");
            // The logger's minimum is Debug, so although the file sink accepts Verbose, both sinks
            // receive Debug and higher.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Debug()
                .WriteTo.File(logDirFile, Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day)
                .CreateLogger();

            // This runs in the static constructor, so the check happens before any App instance or
            // window exists.
            if (IsProcessLaunched())
            {
                Log.Information("There's already a running Driver Distributor");
                // Exits with code 0 before a window is created. When the other copy was found by
                // name, it has already been brought to the front.
                Environment.Exit(0);
            }
            else
            {
                Log.Information(GetStartupMessage());
                // Runs on the startup thread, so DispatcherHelper can later send work to this UI
                // thread.
                DispatcherHelper.Initialize();
            }
        }

        private static string GetStartupMessage()
        {
            OperatingSystem os = Environment.OSVersion;
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();

            return $@"
                            =============  Application_Startup =============        
                            Operating System:   {os.VersionString}
                            Build           :   {os.Version.Build}
                            Is 64bit        :   {Environment.Is64BitOperatingSystem}
        
                            App Name        :   {AppDomain.CurrentDomain.FriendlyName}
                            Base directory  :   {AppDomain.CurrentDomain.BaseDirectory}
                            Version         :   {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion}
                            Arguments       :   {string.Join(" ", args)}
                ";
        }

        /// <summary>
        /// Returns true either when a process whose main module is named by the fixed exe string
        /// exists, which is then restored and focused, or when more than one process runs the same
        /// executable path as this one.
        /// </summary>
        private static bool IsProcessLaunched()
        {
            bool returnVar = false;
            string thisprocessname = "DriverDistributor.Creator.exe";
            Process currentProcess = Process.GetCurrentProcess();
            int procCount = 0;
            Process tempProcess = null;
            // Scans every process in parallel. Reading MainModule throws for processes this one
            // cannot inspect, and the empty catch skips those.
            System.Threading.Tasks.Parallel.ForEach(Process.GetProcesses(), (process, pls) =>
            {
                try
                {
                    ProcessModule tempModule = process.MainModule;
                    if (tempModule.FileName.Equals(thisprocessname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        tempProcess = process;
                        pls.Break();
                    }
                    // The current process matches its own path too, so a count of 2 (this copy
                    // plus one other) means a second instance is running.
                    if (tempModule.FileName.Equals(currentProcess.MainModule.FileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (++procCount > 1) { pls.Break(); }
                    }
                }
                catch { }
            });
            if (tempProcess != null)
            {
                IntPtr Handle = tempProcess.MainWindowHandle;
                // A minimized window is restored before being focused, because focusing alone
                // would leave it minimized.
                if (IsIconic(Handle))
                {
                    ShowWindowAsync(Handle, SW_RESTORE);
                }
                SetForegroundWindow(Handle);
                returnVar = true;
            }
            if (procCount > 1)
            {
                returnVar = true;
            }
            return returnVar;
        }

        public App()
        {
            // Handlers are attached in the instance constructor, after the static setup has
            // configured Log.Logger.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += Dispatcher_UnhandledException;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logged here, since a domain-level unhandled exception cannot be marked handled.
            Exception ex = (Exception)e.ExceptionObject;
            Log.Fatal($"An unhandled exception occurred in current domain: {e} {ex.StackTrace}");
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Fatal($"An unhandled exception occurred in dispatcher: {e.Exception}");
            // Marking the exception handled keeps the application running after it is logged.
            e.Handled = true;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow mainWindow = new MainWindow();
            ILocalizationService localizationService = ServiceLocator.Current.GetInstance<ILocalizationService>();
            // The culture is set after the window is constructed but before it is shown.
            localizationService.SetLanguageCurrentCulture();
            mainWindow.Show();
        }
    }
}
