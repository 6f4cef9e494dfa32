/*
 * Removes installed components by first resolving the requested component against a fresh
 * installed list from the installation service, then choosing a removal path by its type and name.
 * Printer drivers, WIA drivers and one named utility are removed by sending text commands through
 * a KmTools wrapper around the per-architecture tool chosen in the constructor. Other apps and
 * utilities run their registered uninstall command, and fonts run theirs and then delete a
 * registry subtree. Most paths judge success by re-reading the installed list afterwards, and
 * every Uninstall call ends by starting ie4uinit to refresh the icon cache.
 */
using Dasync.Collections;
using EasySetup.Models;
using EasySetup.Utils;
using IniParser;
using IniParser.Parser;
using KmToolsWrapper;
using Microsoft.Win32;
using Serilog;
using System.ComponentModel;
using Component = EasySetup.Models.Component;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace EasySetup.Services
{
    public class UninstallationService : IUninstallationService
    {
        private readonly IInstallationService _installationService;
        public FileIniDataParser Parser { get; set; }
        /// <summary>
        /// Full path of the tool executable under the application's Tools folder; each KmTools
        /// instance in this class is created with it.
        /// </summary>
        public string UninstallerLocation { get; set; }
        /// <summary>
        /// Environment string passed as -env to the RMVDRV command; it is set together with
        /// UninstallerLocation for the same architecture.
        /// </summary>
        public string Environ { get; set; }

        public UninstallationService(IInstallationService installationService)
        {
            _installationService = installationService;

            // The parser is configured to skip invalid lines and accept duplicate keys and
            // sections instead of raising parse errors.
            this.Parser = new FileIniDataParser(new IniDataParser(new IniParser.Model.Configuration.IniParserConfiguration()
            {
                SkipInvalidLines = true,
                AllowDuplicateKeys = true,
                AllowDuplicateSections = true,
            }));

            // Tools are resolved relative to the directory of the running assembly, not the
            // current working directory.
            string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Is64Bit is checked before IsARM64, so if both were true the x64 tool and "Windows
            // x64" would be chosen; the x86 tool is the fallback when neither holds.
            if (SystemUtil.Is64Bit)
            {
                UninstallerLocation = Path.Combine(appDir, "Tools", "kminst64.exe");
                Environ = "Windows x64";
            }
            else if (SystemUtil.IsARM64)
            {
                UninstallerLocation = Path.Combine(appDir, "Tools", "kminstarm.exe");
                Environ = "Windows ARM";
            }
            else
            {
                UninstallerLocation = Path.Combine(appDir, "Tools", "kminst32.exe");
                Environ = "Windows NT x86";
            }
        }

        /// <summary>
        /// start uninstall process
        /// </summary>
        /// <param name="item"> operation obj to uninstall</param>
        /// <returns></returns>
        public async Task<OperationStatus> Uninstall(Operation item)
        {
            Log.Information("Uninstalling component {Component}", item.Component.Name);
            try
            {
                // The requested component serves only as a FullName key into a freshly fetched
                // installed list; a miss throws, and the catch below turns that into FAILED.
                var installedComponent = (await _installationService.GetInstalledList(CancellationToken.None, false)).FirstOrDefault(c => c.FullName == item.Component.FullName)
                                            ?? throw new Exception("Component not found");
                item.Status = OperationStatus.UNINSTALLING;
                // The requested component is replaced with the installed one, so the helpers see
                // its current UninstallString, RegistryKeyName and Device.
                item.Component = installedComponent;

                switch (installedComponent.Type)
                {
                    case ComponentType.PRINTER:
                        item.Status = await UninstallPrinterDriver(item).ConfigureAwait(false);
                        break;

                    case ComponentType.SCANNER:
                        // Scanner components are told apart by name: a name containing TWAIN runs
                        // its registered uninstaller, and a name containing WIA goes through
                        // RMVWIA. Any other scanner returns FAILED directly, and item.Status stays
                        // UNINSTALLING.
                        if (item.Component.Name.Contains("TWAIN"))
                        {
                            item.Status = await UninstallApp(item).ConfigureAwait(false);
                        }
                        else if (item.Component.Name.Contains("WIA"))
                        {
                            item.Status = await UninstallWIADriver(item).ConfigureAwait(false);
                        }
                        else
                        {
                            return OperationStatus.FAILED;
                        }
                        break;

                    case ComponentType.APP:
                        // Equals is an exact, case-sensitive match on "FONTS", while the next
                        // branch matches a substring.
                        if (installedComponent.Name.Equals("FONTS"))
                        {
                            item.Status = await UninstallFonts(item).ConfigureAwait(false);
                        }
                        else if (installedComponent.Name.Contains("File Management Utility"))
                        {
                            item.Status = await UninstallAppViaKmInst(item).ConfigureAwait(false);
                        }
                        else
                        {
                            item.Status = await UninstallApp(item).ConfigureAwait(false);
                        }
                        break;

                    case ComponentType.UTIL:
                        item.Status = await UninstallApp(item).ConfigureAwait(false);
                        break;

                    default:
                        // Unknown types throw, and the catch below turns the exception into a
                        // FAILED status.
                        throw new Exception($"Unknown component type {installedComponent.Type}");
                }

                return item.Status;
            }
            catch (Exception e)
            {
                // Every exception from the lookup or the helpers, including rethrown ones, ends
                // here and becomes FAILED rather than propagating.
                Log.Error(e, "Error when uninstalling {Component}", item.Component.Name);
                item.Status = OperationStatus.FAILED;
                return item.Status;
            }
            finally
            {
                // Runs on success, on failure and on the early FAILED return alike.
                ClearIconCache();
            }
        }

        /// <summary>
        /// Uninstalling printer driver using KmInst
        /// </summary>
        /// <param name="operation">object that represent the component that need to remove</param>
        /// <returns></returns>
        private Task<OperationStatus> UninstallPrinterDriver(Operation operation)
        {
            // The component name serves both as the printer name for RMVPRN and as the driver name
            // for RMVDRV.
            string driverName = operation.Component.Name;
            Log.Information("Uninstalling driver {Driver}", driverName);
            // Each command gets its own KmTools instance: the first is disposed after RMVPRN and a
            // new one is created for RMVDRV, and the finally block disposes whichever is current.
            KmTools kmTools = new(UninstallerLocation);
            try
            {
                // The work runs synchronously; the completion source only wraps the result in a
                // task.
                var tcs = new TaskCompletionSource<OperationStatus>();

                // remove printer first
                var escapedPrinterName = driverName.Replace(" ", "#\\");
                // Spaces in the name become "#\" before quoting, so "Model A" is sent as RMVPRN -p
                // "Model#\A".
                string cmd = "RMVPRN -p \"" + escapedPrinterName + "\"";
                string res = kmTools.ProcessSingleCommand(cmd);
                kmTools.Dispose();

                Log.Information("Removing printer: Command: {Command} ===== Returns: {Response}", cmd, res);

                kmTools = new(UninstallerLocation);

                // remove driver
                cmd = $"RMVDRV -d \"{driverName}\" -env \"{Environ}\" -v3 -rmdp";
                res = "";

                // XPS class driver names are sent with a fixed prefix; otherwise RMVDRV uses the
                // name as given, together with Environ.
                if (driverName.Contains("XPS Class Driver"))
                {
                    cmd = $"RMVDRV -d \"Jalrovik {driverName}\" -env \"{Environ}\" -v3 -rmdp";
                }
                res = kmTools.ProcessSingleCommand(cmd);

                Log.Information("Uninstalling printer driver: Command: {Command} ===== Returns: {Response}", cmd, res);

                // The result is UNINSTALLED whatever the tool responses say; the responses are
                // only logged.
                tcs.SetResult(OperationStatus.UNINSTALLED);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling driver {Driver}", driverName);
                throw;
            }
            finally
            {
                kmTools.Dispose();
            }
        }

        /// <summary>
        /// Uninstall application
        /// </summary>
        /// <param name="operation">object that represent the component that need to remove</param>
        /// <param name="isForceBlank">boolean whether the arguments params need to be stripped</param>
        /// <returns></returns>
        private async Task<OperationStatus> UninstallApp(Operation operation, bool isForceBlank = false)
        {
            Component component = operation.Component;
            Log.Information("Uninstalling {ComponentName}", component.Name);

            try
            {
                // retrieve installed components again to ensure that the uninstallation path is the most recent path
                var installedComponent = _installationService.GetInstalledUtilities().FirstOrDefault(u => u.Name == component.Name);

                // The lookup matches on exact Name, and the fresh uninstall command, parameters
                // and registry key name overwrite those on the operation's component.
                component.UninstallString = installedComponent.UninstallString;
                // With isForceBlank set, the registered parameters are dropped and the uninstaller
                // runs with no arguments.
                component.UninstallStringParameters = isForceBlank ? string.Empty : installedComponent.UninstallStringParameters;
                component.RegistryKeyName = installedComponent.RegistryKeyName;

                // The process is created with empty arguments and then given the parameters, so an
                // empty parameter string runs the uninstaller bare.
                Process uninstallProcess = SystemUtil.CreateProcess(component.UninstallString, "");
                uninstallProcess.StartInfo.Arguments = component.UninstallStringParameters;

                Log.Debug("UninstallProcess StartInfo: {FileName} {Arguments}", uninstallProcess.StartInfo.FileName, uninstallProcess.StartInfo.Arguments);

                uninstallProcess.Start();
                // Waits without a timeout for the uninstaller to exit before the installed list is
                // checked again.
                uninstallProcess.WaitForExit();

                // Success means the name no longer appears among installed utilities; the
                // uninstaller's exit code is not consulted.
                OperationStatus status = _installationService.GetInstalledUtilities().Any(c => c.Name.Equals(component.Name)) ? OperationStatus.FAILED : OperationStatus.UNINSTALLED;

                // App with non-silent uninstall parameters (as for now), this part acts like retry button
                bool isNonSilentComponent = component.Name.Contains("TWAIN Driver") || component.Name.Contains("Net Direct Print");
                bool isFailed = status == OperationStatus.FAILED;
                bool isBlankUninstallStringParameters = component.UninstallStringParameters == "";

                // Retries at most once, because the recursive call passes isForceBlank true and
                // its parameters are then empty. Example: a TWAIN Driver component that is still
                // listed after a run with parameters is rerun with none, and the status of that
                // second run is returned.
                if (isFailed && isNonSilentComponent && !isBlankUninstallStringParameters)
                {
                    component.UninstallStringParameters = "";
                    return await UninstallApp(operation, isForceBlank = true);
                }

                Log.Information("Finished uninstalling component {ComponentName}", component.Name);

                uninstallProcess.Dispose();
                return status;
            }
            catch (Win32Exception)
            {
                // Process.Start raises Win32Exception when the executable cannot be started, such
                // as a missing file; the uninstall entry is then removed from the registry
                // directly.
                Log.Warning("Error while uninstalling {ComponentName}, the uninstaller file is not found, remove this in the registry", component.Name);

                // With no registry key name there is nothing to delete, so the exception goes back
                // to Uninstall, which reports FAILED.
                if (string.IsNullOrEmpty(component.RegistryKeyName))
                {
                    throw;
                }

                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                // Both the 32-bit and 64-bit registry views are cleaned, since the entry may sit
                // under either one.
                List<RegistryView> registries = new()
                {
                    RegistryView.Registry32,
                    RegistryView.Registry64
                };
                
                foreach (RegistryView registry in registries)
                {
                    using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registry).OpenSubKey(registryKey, true);
                    try
                    {
                        key.DeleteSubKeyTree(component.RegistryKeyName);
                    }
                    catch (ArgumentException)
                    {
                        // no error handling needed as if it does not exist, subKeyTree is literally already deleted
                        continue;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                TaskCompletionSource<OperationStatus> tcs = new();
                // The result is decided the same way as after a normal run: FAILED if the name is
                // still listed.
                OperationStatus status = _installationService.GetInstalledUtilities().Any(c => c.Name.Equals(component.Name)) ? OperationStatus.FAILED : OperationStatus.UNINSTALLED;
                return status;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling {ComponentName}", component.Name);
                    throw;
            }
        }

        /// <summary>
        /// Uninstalling WIA driver using KmInst
        /// </summary>
        /// <param name="operation">object that represent the component that need to remove</param>
        /// <returns></returns>
        private Task<OperationStatus> UninstallWIADriver(Operation operation)
        {
            Component component = operation.Component;
            // The component's Device supplies the device name and hardware ID for the command.
            Device device = component.Device;

            Log.Information("Uninstalling {ComponentName} on device {DeviceName} {DeviceAddress}", component.Name, device.Name, device.Address);
            KmTools kmTools = new(UninstallerLocation);
            try
            {
                var tcs = new TaskCompletionSource<OperationStatus>();

                // RMVWIA gets the device name, the component name and the hardware ID, each
                // quoted.
                string command = $"RMVWIA -d \"{device.Name}\" -p \"{component.Name}\" -hid \"{device.HardwareId}\"";
                string res = kmTools.ProcessSingleCommand(command);

                Log.Information("Uninstalling wia scanner driver: Command: {Command} ===== Returns: {Response}", command, res);

                // Returns UNINSTALLED whatever the response; only an exception from the tool leads
                // to FAILED, through Uninstall's catch.
                tcs.SetResult(OperationStatus.UNINSTALLED);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling {ComponentName} on device {DeviceName} {DeviceAddress}", component.Name, device.Name, device.Address);
                    throw;
            }
            finally
            {
                kmTools.Dispose();
            }
        }

        /// <summary>
        /// Uninstalling application using KmInst
        /// </summary>
        /// <param name="operation">object that represent the component that need to remove</param>
        /// <returns></returns>
        private Task<OperationStatus> UninstallAppViaKmInst(Operation operation)
        {
            Component component = operation.Component;
            Device device = component.Device;

            Log.Information("Uninstalling {ComponentName} via UninstallAppViaKmInst", component.Name);
            KmTools kmTools = new(UninstallerLocation);

            try
            {
                TaskCompletionSource<OperationStatus> tcs = new TaskCompletionSource<OperationStatus>();

                // Check if File Management Utility is running
                var pr = Process.GetProcessesByName("FileManagementUtility");
                // A running FileManagementUtility process is stopped before removal; only the
                // first match is killed.
                if (pr.Any())
                {
                    pr.FirstOrDefault().Kill();
                }

                // These are the defaults used when the system is not 64-bit: the expanded
                // %ProgramFiles% folder and the common Start Menu root.
                string parentPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "Jalrovik");
                string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Jalrovik");
                int linkingFlag = 9;

                // On 64-bit the %ProgramW6432% folder and the Start Menu Programs subfolder are
                // used instead.
                if (SystemUtil.Is64Bit)
                {
                    parentPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), "Jalrovik");
                    startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Jalrovik");
                }

                // The manifest is the first .pnf file directly in the uninstaller's own directory;
                // if there is none, the -i value is an empty quoted string.
                var manifestFile = Directory.EnumerateFiles(Path.GetDirectoryName(component.UninstallString), "*.pnf", SearchOption.TopDirectoryOnly).FirstOrDefault();
                // REMOVE receives the manifest, the target parent folder, the Start Menu folder
                // and linkingFlag as -l.
                string command = $"REMOVE -i \"{manifestFile}\" -mt \"{parentPath}\" -ml \"{startMenuPath}\" -l {linkingFlag}";
                string res = kmTools.ProcessSingleCommand(command);
                // Success is judged from the installed utilities list, not from the tool's
                // response.
                OperationStatus status = _installationService.GetInstalledUtilities().Any(c => c.Name.Equals(component.Name)) ? OperationStatus.FAILED : OperationStatus.UNINSTALLED;

                // Leftover Start Menu and install folders are deleted only after the registry no
                // longer lists the component. The task result is that computed status.
                if (status == OperationStatus.UNINSTALLED)
                {
                    var startMenuShortcut = Path.Combine(startMenuPath, component.Name);
                    // The application folder is the directory that holds the uninstaller, and it
                    // is deleted recursively with all its contents.
                    var applicationPath = Path.GetDirectoryName(component.UninstallString);

                    if (Directory.Exists(startMenuShortcut))
                    {
                        Directory.Delete(startMenuShortcut, true);
                    }
                    if (Directory.Exists(applicationPath))
                    {
                        Directory.Delete(applicationPath, true);
                    }
                }

                Log.Information("Uninstalling {ComponentName}: Command: {Command} ===== Returns: {Response}", component.Name, command, res);

                tcs.SetResult(status);
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling {ComponentName}  ia UninstallAppViaKmInst", component.Name);
                throw;
            }
            finally
            {
                kmTools.Dispose();
            }
        }

        /// <summary>
        /// Uninstalling fonts
        /// </summary>
        /// <param name="operation">object that represent the component that need to remove</param>
        /// <returns></returns>
        private Task<OperationStatus> UninstallFonts(Operation operation)
        {
            Component component = operation.Component;

            Log.Information("Uninstalling {ComponentName}", component.Name);
            try
            {
                TaskCompletionSource<OperationStatus> tcs = new();

                // The component is replaced by the installed utility of the same name to get its
                // current uninstall command and parameters.
                component = _installationService.GetInstalledUtilities().FirstOrDefault(u => u.Name == component.Name);

                Process uninstallProcess = new();
                uninstallProcess.StartInfo.FileName = component.UninstallString;
                uninstallProcess.StartInfo.Arguments = component.UninstallStringParameters;

                Log.Debug("UninstallProcess StartInfo: {FileName} {Arguments}", uninstallProcess.StartInfo.FileName, uninstallProcess.StartInfo.Arguments);

                uninstallProcess.Start();
                // Waits at most 10 seconds; if the uninstaller is still running after that, the
                // registry cleanup and status check go ahead anyway.
                uninstallProcess.WaitForExit(10000);

                // Remove Registry values
                // HKLM_Hive should not branching due to specific single view.
                string registry_key = @"SOFTWARE\Jalrovik Caldaza\KcInst32\FONTS";
                // Only the view matching the operating system's bitness is opened, and the
                // RegValues subtree beneath the fonts key is deleted there.
                RegistryView rv = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, rv).OpenSubKey(registry_key, true))
                {
                    key.DeleteSubKeyTree("RegValues");
                }

                // A fonts status of zero from the installation service counts as uninstalled; any
                // other value gives FAILED.
                OperationStatus operationStatus = _installationService.GetFontsStatus() == 0 ? OperationStatus.UNINSTALLED : OperationStatus.FAILED;

                Log.Information("Finished uninstalling component {ComponentName}", component.Name);

                tcs.SetResult(operationStatus);
                uninstallProcess.Dispose();
                return tcs.Task;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while uninstalling {ComponentName}", component.Name);
                throw;
            }
        }

        /// <summary>
        /// Clear icon cache
        /// When uninstalling 32 file on x64, use sysnative version to handle uninstalling from 64 view
        /// </summary>
        private void ClearIconCache()
        {
            // Sysnative is the path a 32-bit process on 64-bit Windows uses to reach the 64-bit
            // System32; where it does not exist, System32 is used.
            string ie4uinitPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative", "ie4uinit.exe");

            if (!File.Exists(ie4uinitPath))
            {
                ie4uinitPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "ie4uinit.exe");
            }

            Process proc = SystemUtil.CreateProcess(ie4uinitPath, "-show");
            // The process is started but not waited on, so Uninstall returns without waiting for
            // the refresh.
            proc.Start();
        }
    }
}
