/*
 * Finds the driver plugins that apply to a printer, then enables one through a PostInstCore tool
 * or writes a flag into the printer's driver data. RetrievePlugins reads the driver's KcInst32.dat
 * and Kcinst.str INI files and picks one Plugin section by language. GetPluginData turns that
 * section's numbered PlugName, PlugDesc, PlugFile and PlugModel keys into Plugin models, resolving
 * file paths with GetCorrectRelativePath. The results are filtered by printer model and, on ARM64
 * hosts, by the presence of an arm64 file. Enable runs the architecture-specific executable chosen
 * in the constructor, and SetChinaRed calls winspool directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Dasync.Collections;
using EasySetup.Localization;
using EasySetup.Models;
using EasySetup.Utils;
using IniParser;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using KmToolsWrapper;
using ManagedNativeWifi;
using Serilog;

namespace EasySetup.Services
{
    public class PluginService : IPluginService
    {
        [DllImport("kernel32.dll")]
        private static extern Int32 GetLastError();

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern Boolean ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Sequential layout matching the Win32 PRINTER_DEFAULTS passed by reference to
        /// OpenPrinter; only DesiredAccess is set here, and the two pointers stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr PDatatype;
            public IntPtr DevMode;
            public Int32 DesiredAccess;
        }
        public const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
        public const int PRINTER_ACCESS_USE = 0x00000008;
        public const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        /// <summary>
        /// ORs the three rights together: 0x000F0000 | 0x4 | 0x8 = 0x000F000C, the access
        /// SetChinaRed requests.
        /// </summary>
        public const int PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

        /// <summary>
        /// Returns zero on success and a Win32 error code otherwise, which is why SetChinaRed
        /// treats any non-zero result as failure.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern UInt32 SetPrinterDataEx(IntPtr hPrinter,
        string pKeyName,
        string pValueName,
        UInt32 type,
        byte[] pData,
        UInt32 cbData);

        /// <summary>
        /// Returns non-zero on success and fills phPrinter with a handle that has to be released
        /// with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        static extern Int32 OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// Use the postinst core package to enable plugins.
        /// </summary>
        public PluginService(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The checks run in order, so when SystemUtil reports both Is64Bit and IsARM64 the
            // 64-bit tool is used, and anything reporting neither gets the 32-bit tool.
            if (SystemUtil.Is64Bit)
            {
                PostInstCoreLocation = Path.Combine(assemblyFolder, "Tools", "PostInstCore64.exe");
            }
            else if (SystemUtil.IsARM64)
            {
                //For arm64 devices without x64 emulation
                PostInstCoreLocation = Path.Combine(assemblyFolder, "Tools", "PostInstCoreARM.exe");
            }
            else // Must be 32 bit
            {
                PostInstCoreLocation = Path.Combine(assemblyFolder, "Tools", "PostInstCore32.exe");
            }
        }

        private string PostInstCoreLocation { get; set; }

        /// <summary>
        /// Locates the two INI files inside the driver package and hands them to the path-based
        /// overload.
        /// </summary>
        public List<EasySetup.Models.Plugin> RetrievePlugins(Component driver, Device printer)
        {
            // The search is recursive; if either file is absent, FirstOrDefault yields null,
            // File.Exists returns false, and the overload below throws FileNotFoundException.
            var postInstLocation = Path.Combine(driver.Location, "Utility", "PostInst");
            //Dat file from the driver folder
            var datFileLocation = Directory.GetFiles(postInstLocation, "KcInst32.dat", SearchOption.AllDirectories).FirstOrDefault();
            //Find strings file
            var strFileLocation = Directory.GetFiles(postInstLocation, "Kcinst.str", SearchOption.AllDirectories).FirstOrDefault();
            var plugins = RetrievePlugins(datFileLocation, strFileLocation, printer);
            return plugins;
        }

        /*
         * This method extracts plugin information from supplied dat (KCINST32.DAT) and str (Kcinst.str) file locations.
         * It looks for all plugins applicable to the printer and if found, extracts:
         * Name, Description, Plugin file location, Plugin parameters and Plugin encryption details (if any)
         * 
         * Returns a list of plugins obtained from said file location on success
         */
        public List<EasySetup.Models.Plugin> RetrievePlugins(string datFileLocation, string strFileLocation, Device printer)
        {
            if (!File.Exists(datFileLocation) || !File.Exists(strFileLocation))
            {
                throw new FileNotFoundException();
            }
            var plugins = new List<Models.Plugin>();
            //Store plugin lists
            var pluginLists = new List<string>();
            //Parser configuration 
            var datParser = new FileIniDataParser(new IniDataParser(new IniParserConfiguration()
            {
                SkipInvalidLines = true,
                AllowDuplicateKeys = true,
                AllowDuplicateSections = true,
            }));
            // Duplicate keys and sections are accepted and unparsable lines skipped, so both
            // vendor files load even with repeated entries; one parser reads both.
            var datIni = datParser.ReadFile(datFileLocation);
            var instStrIni = datParser.ReadFile(strFileLocation);

            //Retrieve available languages
            foreach (var section in datIni.Sections)
            {
                // Collects a bare Plugin section as well as dotted ones such as Plugin.<code>,
                // where the part after the dot is a KCInst language code.
                if (section.SectionName.StartsWith("Plugin"))
                {
                    pluginLists.Add(section.SectionName);
                }
            }

            //This is the language key in the file that will contain all the plugin information
            string pluginList = "";
            // Two-letter form of the chosen section's language; it is stored on each plugin and
            // later converted back to select the .str strings section.
            string sectionLanguageCode = "";

            // Names containing (J) take the first dotted Plugin section whose suffix the
            // localization service accepts, while all other printers take the first section
            // without a dot.
            if (printer.Name.Contains("(J)"))
            {
                pluginList = pluginLists.Where(x => x.Split('.').Length > 1)
                    .Where(x => _localizationService.CheckKCInstLanguageCode(x.Split('.')[1]))
                    .FirstOrDefault()
                    .ToString();
                sectionLanguageCode = _localizationService.GetKCInstTwoLanguageCode(pluginList.Split('.')[1]);
            }
            else
            {
                pluginList = pluginLists.Where(x => x.Split('.').Length == 1)
                    .FirstOrDefault()
                    .ToString();
                //there is no language code in a plugin section key. The language code of 0009 signifies English
                sectionLanguageCode = _localizationService.GetKCInstTwoLanguageCode("0009");
            }

            //Parse all possible plugins
            var resultPlugins = GetPluginData(datIni, instStrIni, pluginList, sectionLanguageCode, Path.GetDirectoryName(datFileLocation));

            //Add only applicable plugins to the printer
            foreach (var plugin in resultPlugins)
            {
                // An exact string match against the trimmed, comma-separated PlugModel list, so
                // the printer name must appear there verbatim.
                if (plugin.Models.Contains(printer.Name))
                {
                    plugins.Add(plugin);
                }
            }

            // On ARM64 hosts a plugin is kept only when one of its resolved paths contains
            // lowercase arm64, since Contains is case-sensitive; elsewhere the model-filtered list
            // is returned unchanged.
            var ARM64plugins = new List<EasySetup.Models.Plugin>();

            //If a device is using ARM64 processed, then only return the plugins with ARM support
            if (SystemUtil.IsARM64)
            {
                foreach (var plugin in plugins)
                {
                    var armFile = plugin.File.Where(c => c.Contains("arm64")).FirstOrDefault();
                    if (armFile != null)
                    {
                        ARM64plugins.Add(plugin);
                    }
                }
            }
            else
            {
                ARM64plugins = plugins;
            }

            return ARM64plugins;
        }

        /// <summary>
        /// Reads keys numbered from 1 to PluginCount inclusive in the chosen section and builds one
        /// Plugin per index whose file can be found.
        /// </summary>
        public List<Models.Plugin> GetPluginData(IniData datFile, IniData instStrFile, string pluginList, string sectionLanguageCode, string directoryName)
        {
            var plugins = new List<Models.Plugin>();

            //Get the number of available plugins
            int pluginCount = int.Parse(datFile.Sections[pluginList].GetKeyData("PluginCount").Value);
            // ARM folders are searched only when a PluginCountARM key exists with a non-zero
            // value; a missing key gives false, and a non-numeric value throws from int.Parse.
            bool isARMSupport = datFile.Sections[pluginList].GetKeyData("PluginCountARM") is
            {
                Value: var armPluginCountRaw
            } && int.Parse(armPluginCountRaw) != 0;

            //retrieve plugin key language formatting (from section language code)
            string pluginLanguage = "Strings.u." + _localizationService.GetKCInstLanguageCodeFromTwoLetterCode(sectionLanguageCode);

            //Parse all plugins following the numerical pattern
            for (int i=1; i<=pluginCount; i++)
            {
                // PlugName and PlugDesc hold %-wrapped keys; for example, %Name1% becomes Name1,
                // which is looked up in the Strings.u section of the .str file and then stripped
                // of quotes.
                var pluginKey = datFile.Sections[pluginList].GetKeyData($"PlugName{i}").Value.Replace("%", "");
                var pluginDesc = datFile.Sections[pluginList].GetKeyData($"PlugDesc{i}").Value.Replace("%", "");
                //Create a new plugin model
                var plugin = new Models.Plugin()
                {
                    Name = instStrFile.Sections[pluginLanguage].GetKeyData(pluginKey).Value.Replace("\"", ""), //Get the actual name and description from the .str file
                    Description = instStrFile.Sections[pluginLanguage].GetKeyData(pluginDesc).Value.Replace("\"", ""),
                    Parameter = datFile.Sections[pluginList].GetKeyData($"PlugParam{i}").Value,
                    LanguageCode = sectionLanguageCode,
                    File = GetCorrectRelativePath(directoryName, datFile.Sections[pluginList].GetKeyData("SourcePath").Value, isARMSupport, datFile.Sections[pluginList].GetKeyData($"PlugFile{i}").Value),
                    Models = datFile.Sections[pluginList].GetKeyData($"PlugModel{i}").Value.Split(',').Select(m => m.Trim()).ToList(),
                };
                // Plugins whose file was found in no candidate folder are dropped, so the result
                // can be shorter than PluginCount.
                if (plugin.File.Count != 0)
                {
                    //Add it only if the plugin file exists
                    plugins.Add(plugin);
                }
            }
            return plugins;
        }

        /// <summary>
        /// Returns paths relative to the .dat folder, one for each candidate folder holding a
        /// match, and an empty list when nothing is found.
        /// </summary>
        public List<string> GetCorrectRelativePath(string directoryName, string sourcePath, bool isARMSupport, string partialName)
        {
            List<string> partialFullPath = new();
            // The candidates are SourcePath itself and its sibling 64bit folder, plus a sibling
            // arm64 folder when ARM support is flagged, so a plugin can end up with up to three
            // paths.
            List<string> dirSourcesToCheck = new() { sourcePath, Path.Combine(Path.GetDirectoryName(sourcePath), "64bit") };

            if (isARMSupport)
            {
                dirSourcesToCheck.Add(Path.Combine(Path.GetDirectoryName(sourcePath), "arm64"));
            }

            foreach (var dir in dirSourcesToCheck)
            {
                // Each candidate is resolved against the .dat file's folder, but the entry added
                // below stays relative: the candidate folder combined with the found file name.
                var fullPath = new DirectoryInfo(Path.GetFullPath(Path.Combine(directoryName, dir)));
                if (Directory.Exists(fullPath.FullName))
                {
                    // The last character of the name becomes a wildcard, so Tool.dl_ searches
                    // Tool.dl* and matches both Tool.dl_ and Tool.dll; only the first match in
                    // each folder is used.
                    var foundFiles = fullPath.GetFiles(partialName.Remove(partialName.Length - 1) + "*");
                    if (foundFiles.Length != 0 && File.Exists(foundFiles[0].FullName))
                    {
                        partialFullPath.Add(Path.Combine(dir, foundFiles[0].Name));
                    }
                }
            }
            return partialFullPath;
        }

        /*
         * Extracts the plugin file, parameters, etc from the plugin file.
         * Parameter file location expected to be GetPostInstCoreLocation()  
         *  
         * Returns true on success, false on failure.
         */
        public bool Enable(string deviceName, string pluginLocation)
        {
            // If SystemUtil.ExpandFile returns a path that exists, that path replaces the original
            // before it is handed to the tool.
            string expanded = SystemUtil.ExpandFile(pluginLocation);
            if (File.Exists(expanded))
            {
                pluginLocation = expanded;
            }
            // A fresh KmTools instance is created for each call and disposed in finally, whether
            // the command succeeds or throws.
            var kmTools = new KmTools(PostInstCoreLocation);
            try
            {
                var command = $"PLUGINS -ENABLE -p \"{deviceName}\" -dll \"{pluginLocation}\"";
                var output = kmTools.ProcessSingleCommand(command);
                // The result code comes from the second space-separated token when that token is
                // all digits after trimming quotes, and otherwise from the first token; for
                // example, output A "7" yields 7, and output 3 done yields 3.
                var msg = output.Split(' ')[1];
                bool isDigit = msg.Trim('"').All(char.IsDigit) && string.IsNullOrEmpty(msg.Trim('"')) == false;

                int intResult = 0;
                if (isDigit)
                {
                    intResult = int.Parse(msg.Trim('"'));
                }
                else
                {
                    intResult = int.Parse(output.Split(' ')[0]);
                }

                // Only these two codes count as success; any other parsed value makes Enable
                // return false.
                bool success = intResult == (int)KmToolErrorCode.Success || intResult == (int)KmToolErrorCode.EasySetupSuccessPluginEnabled;
                return success;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                kmTools.Dispose();
            }
        }

        /// <summary>
        /// Opens the printer with full access and writes a driver-data value; errorMessage carries
        /// text describing whichever step failed.
        /// </summary>
        public bool SetChinaRed(string sPrinterName, out string errorMessage)
        {
            try
            {
                errorMessage = string.Empty;
                bool bStatus = false;
                IntPtr hPrinter = new IntPtr();
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                int nRet = 0;
                defaults.DesiredAccess = PRINTER_ALL_ACCESS;
                // Open printer handle
                nRet = OpenPrinter(sPrinterName, out hPrinter, ref defaults);
                // Both the return value and the handle are checked; GetLastError 5 is reported as
                // access denied, and any other code as a wrong printer name.
                if (nRet == 0 || hPrinter == IntPtr.Zero)
                {
                    if (GetLastError() == 5)
                    {
                        errorMessage = "Access denied -- See the article for more info.";
                    }
                    else
                    {
                        errorMessage = "Cannot open the printer specified (make sure the printer name is correct).";
                    }
                    return bStatus;
                }
                // set china red enabled flag
                if (SetPrinterDataEx(hPrinter, "PrinterDriverData", "ChinaRedEnabled", 4, BitConverter.GetBytes(1), 4) != 0)
                {
                    // Reached when writing the four bytes of integer 1 under
                    // PrinterDriverData\ChinaRedEnabled returns a non-zero code.
                    errorMessage = "Unable to enable china red in the printer data.";
                }
                bStatus = Convert.ToBoolean(nRet);
                if (hPrinter != IntPtr.Zero)
                {
                    // Close printer handle
                    ClosePrinter(hPrinter);
                }
                return bStatus;
            }
            catch (Exception)
            {
                // Any exception ends up here, and the method falls through to return false with
                // errorMessage set to Unknown error.
                Serilog.Log.Error("SetChinaRed :: Unableto set china red plugin in printer data");
            }
            errorMessage = "Unknown error";
            return false;
        }
    }
}
