/*
 * Reads the setup's INI-style files to build the lists of supported devices and installable
 * components. GetSupportedModels reads device entries from the DeviceNames sections of one file
 * and drops repeated names. It then fills in each device's image path and asks CheckRWASupport
 * whether the name is listed in kpst.ini beside the executing assembly. GetSupportedComponents
 * walks a directory tree for .pnf files and hands each one to ParseComponent, which turns the
 * file's Information and Version sections into a Component, or returns null to skip it. Both
 * readers share the one lenient parser built in the constructor.
 */
using EasySetup.Models;
using IniParser;
using IniParser.Model.Configuration;
using IniParser.Parser;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;

namespace EasySetup.Services;

public class KmInstallIniReaderService : IKmInstallIniReaderService
{
    private const string DEVICENAMES_IDENTIFIER = "DeviceNames";
    private const string VERSION_IDENTIFIER = "Version";
    private const string INFORMATION_IDENTIFIER = "Information";
    private const string NAME_IDENTIFIER = "Name";
    private const string PACKAGEKEY_IDENTIFIER = "PackageKey";
    private const string CATEGORY_IDENTIFIER = "Category";
    private const string CONNECTION_IDENTIFIER = "Connection";
    private const string LOCATION_IDENTIFIER = "Location";
    private const string ATTRIBUTE_IDENTIFIER = "Attribute";
    private const string ATTRIBUTE_HIDE_IDENTIFIER = "HIDE";

    private const string RWA_SUPPORTED_MODELS = "RWA_SUPPORTED_MODELS";

    /// <summary>
    /// Resolved once, at construction, two levels above the current working directory, so the
    /// working directory must be set before the service is built; device images are looked up here
    /// as &lt;Name&gt;.png.
    /// </summary>
    private readonly string _baseImagePath = Path.GetFullPath(Path.Combine("..", "..", "Setup"));
    private readonly string _defaultImagePath = Path.GetFullPath(Path.Combine("Resources", "Images", "device_placeholder.png"));

    public KmInstallIniReaderService()
    {
        // Lenient parsing: malformed lines are skipped instead of failing the whole read, and
        // repeated keys or sections raise no error, so hand-edited files still load.
        Parser = new FileIniDataParser(new IniDataParser(new IniParserConfiguration
        {
            SkipInvalidLines = true,
            AllowDuplicateKeys = true,
            AllowDuplicateSections = true
        }));
    }

    private FileIniDataParser Parser { get; set; }

    public List<Device> GetSupportedModels(string iniLocation)
    {
        Log.Information("Retrieving supported models from {IniLocation}", iniLocation);

        try
        {
            var devices = new List<Device>();

            var data = Parser.ReadFile(iniLocation);
            // Every section whose name begins with DeviceNames is read, so a file may split its
            // device list across several such sections.
            var sections = data.Sections.Where(section => section.SectionName.StartsWith(DEVICENAMES_IDENTIFIER)).ToList();
            foreach (var section in sections)
            {
                foreach (var key in section.Keys)
                {
                    // Each value is expected as name,type,hardwareId; for example
                    // "ModelA,ALL_SCN,HW1" gives Name ModelA, Type THREEINONE and HardwareId HW1.
                    // A value with fewer than three fields throws, and that exception is logged
                    // and rethrown below.
                    var keyValue = key.Value.Split(",");

                    // Type tokens are matched exactly and case-sensitively; any other token leaves
                    // the type UNKNOWN.
                    DeviceType type = DeviceType.UNKNOWN;
                    if (keyValue[1].Equals("ALL_FAX"))
                    {
                        type = DeviceType.FOURINONE;
                    }
                    else if (keyValue[1].Equals("ALL_SCN"))
                    {
                        type = DeviceType.THREEINONE;
                    }
                    else if (keyValue[1].Equals("ALL_PRT"))
                    {
                        type = DeviceType.PRINTER;
                    }

                    var device = new Device
                    {
                        Name = keyValue[0],
                        HardwareId = keyValue[2],
                        Type = type,
                    };

                    // no duplicates
                    bool found = devices.Any(m => m.Name.Equals(device.Name));
                    // Names are compared ordinally, so the first entry for a name wins and later
                    // entries with that name are dropped, even when their type or hardware id
                    // differs.
                    if (!found)
                    {
                        devices.Add(device);
                    }
                }
            }

            foreach (var device in devices)
            {
                // A missing model picture falls back to the bundled placeholder, so every returned
                // device has an Image path.
                var modelImage = Path.Combine(_baseImagePath, device.Name + ".png");
                if (!File.Exists(modelImage))
                {
                    modelImage = _defaultImagePath;
                }
                device.Image = modelImage;
                device.IsEasySetupSupported = true;
                // kpst.ini is opened and read again for each device in the list.
                device.IsRWASupported = CheckRWASupport(device.Name);
            }

            Log.Information("Finished retrieving supported models: {IniLocation}", iniLocation);
            return devices;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error while retrieving supported models from {IniLocation}", iniLocation);
            // The exception is rethrown after logging, so a missing or malformed file reaches the
            // caller rather than producing a partial list.
            throw;
        }
    }

    public List<Component> GetSupportedComponents(string searchPath)
    {
        List<Component> components = new List<Component>();

        // The search is recursive; a .pnf that fails to parse, has no name or is marked HIDE
        // yields null and is left out of the list.
        var files = Directory.EnumerateFiles(searchPath, "*.pnf", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var component = ParseComponent(file);
            if (component != null)
            {
                // EntryPoint becomes the path relative to searchPath: with searchPath C:\pkg and
                // file C:\pkg\Drv\a.pnf it is Drv\a.pnf. Replace removes every occurrence of
                // searchPath in the string, not only the leading one.
                component.EntryPoint = file.Replace(searchPath, string.Empty).TrimStart(Path.DirectorySeparatorChar);
                component.PackageUrl = searchPath;
                Log.Information("Adding " + component.Name + " in the supported components.");
                components.Add(component);
            }
        }
        return components;
    }

    /// <summary>
    /// Builds one Component from a .pnf file, or returns null for a file to skip; parse errors are
    /// logged and also give null, so one bad file does not stop GetSupportedComponents.
    /// </summary>
    private Component ParseComponent(string pnfLocation)
    {
        try
        {
            var data = Parser.ReadFile(pnfLocation);

            string category = "";
            string name = "";
            string version = "";
            string location = "";
            string connection = "";

            if (Path.GetFileName(pnfLocation).Equals("KmNetViewer.pnf", StringComparison.CurrentCultureIgnoreCase))
            {
                // no Name in the KmNetViewer.pnf
                version = data[VERSION_IDENTIFIER][VERSION_IDENTIFIER];

                // From here on pnfLocation points at the sibling KMNV.pnf, so the wifisetup check
                // and the component's Location use that path. The Attribute and Information.*
                // reads below still use the first file's data. Location stays empty in this
                // branch, so IsJapanese is false.
                pnfLocation = pnfLocation.Replace("KmNetViewer.pnf", "KMNV.pnf");
                var dataSub = Parser.ReadFile(pnfLocation);
                name = dataSub[INFORMATION_IDENTIFIER][NAME_IDENTIFIER];
                category = dataSub[INFORMATION_IDENTIFIER][CATEGORY_IDENTIFIER];
                connection = dataSub[INFORMATION_IDENTIFIER][CONNECTION_IDENTIFIER];
            }
            else
            {
                name = data[INFORMATION_IDENTIFIER][NAME_IDENTIFIER];
                category = data[INFORMATION_IDENTIFIER][CATEGORY_IDENTIFIER];
                version = data[VERSION_IDENTIFIER][VERSION_IDENTIFIER];
                location = data[INFORMATION_IDENTIFIER][LOCATION_IDENTIFIER];
                connection = data[INFORMATION_IDENTIFIER][CONNECTION_IDENTIFIER];
            }

            if (Path.GetFileName(pnfLocation).Equals("wifisetup.pnf", StringComparison.CurrentCultureIgnoreCase))
            {
                // KMSS50 and KMSS80 wifisetup.pnf have space in "Wi-Fi Setup Tool" so it's not found, manually override it
                name = "Wi-Fi Setup Tool";
            }

            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Only backslashes and double quotes at either end are removed, so "\"Tool\"" becomes
            // Tool.
            name = name.Trim(new Char[] { '\\', '\"' });

            // if attribute contains HIDE, it's not supported
            if (data[INFORMATION_IDENTIFIER].ContainsKey(ATTRIBUTE_IDENTIFIER))
            {
                // The value is split on commas and each token is compared exactly, with no
                // per-token trimming or case folding: "X,HIDE" hides the component, but "X, HIDE"
                // does not.
                string[] attribute = data[INFORMATION_IDENTIFIER][ATTRIBUTE_IDENTIFIER].Trim().Split(",");
                if (attribute.Contains(ATTRIBUTE_HIDE_IDENTIFIER))
                {
                    return null;
                }
            }

            // get build number because some files contains x.x.x.x (example: KIP150 InputTray.pnf)
            version = version.Split(',').Last();

            // With no Connection value the component is treated as available over both USB and
            // network.
            if (string.IsNullOrEmpty(connection))
            {
                connection = "USB,NET";
            }

            // for the case where connection type may be different for each type
            var connectionInformation = data.Sections.Where(s => s.SectionName.StartsWith("Information."));
            // Keys are the section-name suffix, so a section named Information.ABC maps ABC to its
            // Connection value. A lookup that throws, or a repeated suffix that Add rejects, is
            // swallowed by the catch and that section is skipped.
            var connectionMap = new Dictionary<string, string>();
            foreach (var info in connectionInformation)
            {
                string conn = "";
                try
                {
                    conn = data[info.SectionName][CONNECTION_IDENTIFIER];
                    var subName = info.SectionName.Replace("Information.", "");
                    connectionMap.Add(subName, conn);
                }
                catch
                {
                    // don't do anything if subsection doesn't exist, continue loop
                }
            }

            var type = ComponentType.UNKNOWN;
            // Category values are matched case-sensitively. DRIVER becomes SCANNER when the name
            // mentions WIA or TWAIN and PRINTER otherwise; any other category stays UNKNOWN.
            switch (category)
            {
                case "DRIVER":
                    if (name.Contains("WIA") || name.Contains("TWAIN"))
                    {
                        type = ComponentType.SCANNER;
                    }
                    else
                    {
                        type = ComponentType.PRINTER;
                    }
                    break;
                case "UTILITY":
                    type = ComponentType.UTIL;
                    break;
            }

            // True only when Location, once trimmed, equals JAPAN ignoring case; the
            // null-conditional keeps an absent value false.
            var isJapanese = location?.Trim().Equals("JAPAN", System.StringComparison.CurrentCultureIgnoreCase) == true;

            // NOTE: maintain this list for "recommended"
            bool isRecommended = false;
            // By De Morgan this means: recommended when the name contains any of GX, KX, TWAIN,
            // Client Tool, FONTS, Status Monitor or Quick Scan, or when it contains Printing
            // System Driver. For example, a name containing KX is recommended, while a name with
            // none of these words is not.
            if (!(!name.Contains("GX") && !name.Contains("KX") && !name.Contains("TWAIN") && !name.Contains("Client Tool") &&
                !name.Contains("FONTS") && !name.Contains("Status Monitor") && !name.Contains("Quick Scan")) ||
                    name.Contains("Printing System Driver"))
            {
                isRecommended = true;
            }

            var isArmSupported = false;
            try
            {
                // Any non-empty IncludeARMDisplay value marks ARM support; a failed lookup is
                // caught and leaves the flag false.
                isArmSupported = !string.IsNullOrEmpty(data[INFORMATION_IDENTIFIER]["IncludeARMDisplay"]);
                Serilog.Log.Information($"Component name: {name} IsArmSupported: {isArmSupported}");
            }
            catch { isArmSupported = false; }

            var component = new Component
            {
                Name = name,
                Version = version,
                Type = type,
                IsJapanese = isJapanese,
                IsRecommended = isRecommended,
                IsArmSupported = isArmSupported,
                ConnectionType = connection,
                ConnectionMap = connectionMap,
                Location = pnfLocation,
            };
            return component;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error while parsing {PnfLocation}", pnfLocation);
        }

        return null;
    }
     /// <summary>
     /// Win32 call that copies every line of an INI section into the buffer as null-separated
     /// strings ending in a double null. With no CharSet given, the text comes back as ANSI bytes.
     /// </summary>
     [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileSection")]
    static extern int GetPrivateProfileSection(
    string lpAppName,
    byte[] lpszReturnBuffer,
    int nSize,
    string lpFileName);

    /// <summary>
    /// Reports whether modelName appears as a line of the RWA_SUPPORTED_MODELS section of kpst.ini.
    /// The file is looked up beside the executing assembly rather than under the working directory,
    /// and a missing file gives false.
    /// </summary>
    public bool CheckRWASupport(string modelName)
    {
        var assemblyLocation =  System.Reflection.Assembly.GetExecutingAssembly().Location;
        var path = Path.Combine(Path.GetDirectoryName(assemblyLocation), "Resources", "Configs", "kpst.ini");

        if (!File.Exists(path))
        {
            return false;
        }

        //Open the section file , if the model is found , then return true , if it not exist , then return false
        byte[] buffer = new byte[2048];
        GetPrivateProfileSection(RWA_SUPPORTED_MODELS, buffer, 2048, path);
        // Example: lines ModelA and ModelB arrive as "ModelA\0ModelB\0\0" followed by zero
        // padding, and trimming the nulls then splitting gives [ModelA, ModelB]. Whole lines are
        // compared ordinally, so a line written as key=value matches only if modelName includes
        // the =value part. The text read is capped by the 2048-byte buffer.
        string[] sectionEntries = Encoding.ASCII.GetString(buffer).Trim('\0').Split('\0');
        bool isRWASupported = sectionEntries.Any(s => s.Equals(modelName));

        Log.Information("{modelName} isRWASupported: {isRWASupported}", modelName, isRWASupported);
        return isRWASupported;
    }
}
