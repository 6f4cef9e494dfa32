using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EasySetup.Models;
using EasySetup.Utils;
using KmToolsWrapper;
using Microsoft.Win32;
using Serilog;

namespace EasySetup.Services;

/// <summary>
/// Installs the components of the selected device. A DAM package (PackageUrl) is downloaded with
/// DownloadService and unpacked under %TEMP%\Jalrovik\&lt;series&gt;; a local package is used where
/// its .pnf lies (Location). Printer drivers, WIA drivers and .pnf packages go through the
/// install tool (KmTools); a printer also gets its TCP/IP port (PortManagerService) and its plugins
/// (PluginService); any other entry point is an installer that is run.
/// The tool's install commands are not in the repo; they take the form of the uninstall commands
/// of UninstallationService (RMVDRV, RMVPRN, RMVWIA, REMOVE become ADDDRV, ADDPRN, ADDWIA, INSTALL).
/// </summary>
public class InstallationService : IInstallationService
{
    private readonly IPortManagerService _portManagerService;
    private readonly IPluginService _pluginService;

    public string InstallerLocation { get; set; }
    public string Environ { get; set; }

    public InstallationService(IPortManagerService portManagerService, IPluginService pluginService)
    {
        _portManagerService = portManagerService;
        _pluginService = pluginService;

        string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // Same tool and driver environment as UninstallationService.
        if (SystemUtil.Is64Bit)
        {
            InstallerLocation = Path.Combine(appDir, "Tools", "kminst64.exe");
            Environ = "Windows x64";
        }
        else if (SystemUtil.IsARM64)
        {
            InstallerLocation = Path.Combine(appDir, "Tools", "kminstarm.exe");
            Environ = "Windows ARM";
        }
        else
        {
            InstallerLocation = Path.Combine(appDir, "Tools", "kminst32.exe");
            Environ = "Windows NT x86";
        }
    }

    /// <summary>
    /// Installs the operation's component. The status goes to INSTALLING (with the download
    /// progress while a package downloads), then to INSTALLED or FAILED; each change is reported
    /// through OperationStatusChanged.
    /// </summary>
    public async Task<OperationStatus> Install(Operation operation)
    {
        Component component = operation.Component;
        Log.Information("Installing component {Component} for {Device}", component.Name, operation.Device.Name);
        component.Device = operation.Device;
        SetStatus(operation, OperationStatus.INSTALLING, 0, 0);
        try
        {
            string entryPoint = await GetPackage(operation);

            // A package that is itself an installer (.exe) is run, whatever it installs.
            bool isInstaller = entryPoint.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            OperationStatus status;
            if (component.Type == ComponentType.PRINTER && !isInstaller)
            {
                status = InstallPrinterDriver(operation, entryPoint);
            }
            else if (component.Type == ComponentType.SCANNER && component.Name.Contains("WIA") && !isInstaller)
            {
                status = InstallWIADriver(operation, entryPoint);
            }
            else
            {
                status = await InstallApp(operation, entryPoint);
            }

            SetStatus(operation, status, 100, 100);
            return status;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when installing {Component}", component.Name);
            SetStatus(operation, OperationStatus.FAILED, 100, 100);
            return OperationStatus.FAILED;
        }
    }

    /// <summary>
    /// Printer drivers of this environment, then (when asked) the installed utilities.
    /// </summary>
    public async Task<IEnumerable<Component>> GetInstalledList(CancellationToken ct, bool includeUtilities)
    {
        return await Task.Run(() =>
        {
            List<Component> installed = new();
            string driversKey = $@"SYSTEM\CurrentControlSet\Control\Print\Environments\{Environ}\Drivers\Version-3";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(driversKey))
            {
                foreach (string driverName in key?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    ct.ThrowIfCancellationRequested();
                    installed.Add(new Component { Name = driverName, FullName = driverName, Type = ComponentType.PRINTER });
                }
            }

            if (includeUtilities)
            {
                installed.AddRange(GetInstalledUtilities());
            }
            return installed;
        }, ct);
    }

    /// <summary>
    /// The maker's programs listed under the HKLM Uninstall keys (32- and 64-bit views).
    /// </summary>
    public IEnumerable<Component> GetInstalledUtilities()
    {
        List<Component> utilities = new();
        foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (string keyName in uninstallKey?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using RegistryKey key = uninstallKey.OpenSubKey(keyName);
                string name = key?.GetValue("DisplayName") as string;
                string publisher = key?.GetValue("Publisher") as string ?? string.Empty;
                string uninstallString = key?.GetValue("UninstallString") as string;
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(uninstallString) || !publisher.Contains("Jalrovik"))
                {
                    continue;
                }

                // "C:\x\unins.exe" /S  gives the file and its parameters apart.
                int split = uninstallString.StartsWith("\"")
                    ? uninstallString.IndexOf('"', 1) + 1
                    : uninstallString.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
                if (split <= 0 || split > uninstallString.Length)
                {
                    split = uninstallString.Length;
                }

                utilities.Add(new Component
                {
                    Name = name,
                    FullName = name,
                    Version = key.GetValue("DisplayVersion") as string,
                    Type = name.Contains("TWAIN") ? ComponentType.SCANNER : name.Equals("FONTS") ? ComponentType.APP : ComponentType.UTIL,
                    UninstallString = uninstallString[..split].Trim('"'),
                    UninstallStringParameters = uninstallString[split..].Trim(),
                    RegistryKeyName = keyName
                });
            }
        }
        return utilities;
    }

    /// <summary>
    /// Number of font entries the install tool registered (0 when the fonts are absent).
    /// </summary>
    public int GetFontsStatus()
    {
        RegistryView rv = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        using RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, rv).OpenSubKey(@"SOFTWARE\Jalrovik Caldaza\KcInst32\FONTS\RegValues");
        return key?.ValueCount ?? 0;
    }

    /// <summary>
    /// Returns the file to install from: the local .pnf (a -local package's PackageUrl is its
    /// folder on disk), or the downloaded package (its entry point when it is a zip). The
    /// component's Location is set to it.
    /// </summary>
    private async Task<string> GetPackage(Operation operation)
    {
        Component component = operation.Component;
        if (string.IsNullOrEmpty(component.PackageUrl) || new Uri(component.PackageUrl).IsFile)
        {
            return component.Location;
        }

        string fileName = Path.GetFileName(new Uri(component.PackageUrl).LocalPath);
        string componentFolder = Path.Combine(Path.GetTempPath(), "Jalrovik", operation.Device.Series, component.Name + (component.IsJapanese ? "_Japanese" : ""));
        DownloadLocation location = new()
        {
            ComponentName = component.Name,
            Series = operation.Device.Series,
            IsJapanese = component.IsJapanese,
            PackageLocation = Path.Combine(componentFolder, fileName),
            ExtractedPackage = Path.Combine(componentFolder, Path.GetFileNameWithoutExtension(fileName))
        };
        Directory.CreateDirectory(componentFolder);

        DownloadService downloader = new(component.PackageUrl, location.PackageLocation, await NetworkService.GetHttpClientHandler(component.PackageUrl));
        downloader.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
            SetStatus(operation, OperationStatus.INSTALLING, (float)(progressPercentage ?? 0), (float)(progressPercentage ?? 0));
        await downloader.StartDownload(CancellationToken.None);

        string entryPoint = location.PackageLocation;
        if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            if (Directory.Exists(location.ExtractedPackage))
            {
                Directory.Delete(location.ExtractedPackage, true);
            }
            ZipFile.ExtractToDirectory(location.PackageLocation, location.ExtractedPackage);
            entryPoint = Path.Combine(location.ExtractedPackage, component.EntryPoint);
        }

        component.Location = entryPoint;
        return entryPoint;
    }

    /// <summary>
    /// Driver, port and printer, then the driver's plugins. RMVPRN and RMVDRV take one name for
    /// both printer and driver, so the printer is named after its driver: model and driver kind
    /// (e.g. "TASKalfa 2554ci KX").
    /// </summary>
    private OperationStatus InstallPrinterDriver(Operation operation, string entryPoint)
    {
        Component component = operation.Component;
        Device device = operation.Device;
        string driverName = $"{device.Name} {component.Name.Replace("DRIVER", " ").Trim()}";
        MiniComponentHolder holder = new(driverName, driverName, device.Address, device.HardwareId, component.Version);

        string cmd = $"ADDDRV -d \"{holder.DriverName}\" -env \"{Environ}\" -v3 -i \"{entryPoint}\"";
        if (!RunCommand(cmd))
        {
            return OperationStatus.FAILED;
        }

        // The port is named after the address (IP or, with "use host name as port", the host name).
        if (!_portManagerService.AddNetworkPort(holder.Port))
        {
            Log.Error("Could not add the port {Port}", holder.Port);
            return OperationStatus.FAILED;
        }

        cmd = $"ADDPRN -p \"{holder.PrinterName.Replace(" ", "#\\")}\" -d \"{holder.DriverName}\" -port \"{holder.Port}\"";
        if (!RunCommand(cmd))
        {
            return OperationStatus.FAILED;
        }

        device.FullName = holder.PrinterName;
        component.FullName = holder.PrinterName;
        // The duplex default is set with the KX driver's own tool (KmSetKX).
        component.IsDuplexSupported = component.Name.Contains("KX");

        EnablePlugins(holder.PrinterName, entryPoint, device);
        return OperationStatus.INSTALLED;
    }

    private OperationStatus InstallWIADriver(Operation operation, string entryPoint)
    {
        Component component = operation.Component;
        Device device = operation.Device;
        string cmd = $"ADDWIA -i \"{entryPoint}\" -d \"{device.Name}\" -p \"{component.Name}\" -hid \"{device.HardwareId}\"";
        if (!RunCommand(cmd))
        {
            return OperationStatus.FAILED;
        }
        component.FullName = component.Name;
        return OperationStatus.INSTALLED;
    }

    /// <summary>
    /// A .pnf package is installed by the tool into the maker's Program Files and Start Menu
    /// folders (the folders REMOVE takes); any other entry point is an installer run to its end.
    /// </summary>
    private async Task<OperationStatus> InstallApp(Operation operation, string entryPoint)
    {
        Component component = operation.Component;
        if (entryPoint.EndsWith(".pnf", StringComparison.OrdinalIgnoreCase))
        {
            string parentPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "Jalrovik");
            string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Jalrovik");
            int linkingFlag = 9;
            if (SystemUtil.Is64Bit)
            {
                parentPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "Jalrovik");
                startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Jalrovik");
            }

            if (!RunCommand($"INSTALL -i \"{entryPoint}\" -mt \"{parentPath}\" -ml \"{startMenuPath}\" -l {linkingFlag}"))
            {
                return OperationStatus.FAILED;
            }
        }
        else
        {
            using var installProcess = SystemUtil.CreateProcess(entryPoint, "");
            Log.Debug("InstallProcess StartInfo: {FileName}", installProcess.StartInfo.FileName);
            installProcess.Start();
            await installProcess.WaitForExitAsync();
            if (installProcess.ExitCode != 0)
            {
                Log.Error("Installer of {Component} exited with {ExitCode}", component.Name, installProcess.ExitCode);
                return OperationStatus.FAILED;
            }
        }

        component.FullName = component.Name;
        return OperationStatus.INSTALLED;
    }

    /// <summary>
    /// Enables the plugins that the driver's KcInst32.dat lists for this model; a driver without
    /// a Utility\PostInst folder has none. A plugin that fails is logged and the install goes on.
    /// </summary>
    private void EnablePlugins(string printerName, string entryPoint, Device device)
    {
        string postInstLocation = Path.Combine(Path.GetDirectoryName(entryPoint), "Utility", "PostInst");
        if (!Directory.Exists(postInstLocation))
        {
            return;
        }

        try
        {
            string datFileLocation = Directory.GetFiles(postInstLocation, "KcInst32.dat", SearchOption.AllDirectories).FirstOrDefault();
            string strFileLocation = Directory.GetFiles(postInstLocation, "Kcinst.str", SearchOption.AllDirectories).FirstOrDefault();
            foreach (Plugin plugin in _pluginService.RetrievePlugins(datFileLocation, strFileLocation, device))
            {
                // The plugin's files are relative to the dat folder; a 64-bit system takes the one
                // of its "64bit" or "arm64" folder when there is one.
                string file = plugin.File.FirstOrDefault(f => SystemUtil.Is64Bit && f.Contains(SystemUtil.IsARM64 ? "arm64" : "64bit")) ?? plugin.File.First();
                bool enabled = _pluginService.Enable(printerName, Path.Combine(Path.GetDirectoryName(datFileLocation), file));
                Log.Information("Plugin {Plugin} enabled on {Printer}: {Enabled}", plugin.Name, printerName, enabled);
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "Error while enabling the plugins of {Printer}", printerName);
        }
    }

    /// <summary>
    /// Sends one command to a new instance of the install tool. The reply is "&lt;verb&gt; &lt;code&gt;"; the
    /// command succeeded when the code is one of the success codes (as PluginService reads it).
    /// </summary>
    private bool RunCommand(string cmd)
    {
        KmTools kmTools = new(InstallerLocation);
        try
        {
            string res = kmTools.ProcessSingleCommand(cmd);
            Log.Information("Command: {Command} ===== Returns: {Response}", cmd, res);
            int code = int.Parse(res.Split(' ')[1].Trim('"'));
            return code == (int)KmToolErrorCode.Success || code == (int)KmToolErrorCode.EasySetupSuccessPluginEnabled;
        }
        finally
        {
            kmTools.Dispose();
        }
    }

    private void SetStatus(Operation operation, OperationStatus status, float downloadPercentage, float overallProgress)
    {
        operation.Status = status;
        operation.OperationStatusChanged?.Invoke(this, new OperationStatusChangedEventArgs
        {
            Status = status,
            DownloadPercentage = downloadPercentage,
            OverallProgress = overallProgress
        });
    }
}
