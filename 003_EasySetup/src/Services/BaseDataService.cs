using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json;
using EasySetup.Models;
using EasySetup.Exceptions;
using Serilog;

namespace EasySetup.Services
{
    public abstract class BaseDataService 
    {
        public DAMServer Server { get; set; } = new DAMServer();

        protected BaseDataService() { }


        public abstract Task<List<Component>> RetrieveComponents(string model);
        public abstract Task<List<Device>> RetrieveModels();

        /// <summary>
        /// Names are matched exactly and case-sensitively, and the whole model list is fetched
        /// again on every call.
        /// </summary>
        public async Task<Device?> RetrieveModel(string model)
        {
            var models = await RetrieveModels();

            return models.FirstOrDefault(m => m.Name.Equals(model));
        }

        /// <summary>
        /// This returns the recommended components, adds Remote Work Assistant when the model
        /// supports it, and then drops whatever the device type cannot use. It throws
        /// ModelNotFoundException when the model is not in the model list, but only after the
        /// components have been fetched.
        /// </summary>
        public async Task<List<Component>> RetrieveRecommendedComponents(string model)
        {
            var allComponents = await RetrieveComponents(model);
            var recommendedComponents = allComponents.Where(c => c.IsRecommended).ToList();

            var deviceModel = await RetrieveModel(model);
            if (deviceModel == null) throw new ModelNotFoundException($"{model} is not found.");
            
            //For models with Remote Work Assistant as supported OPE, install RWA component.
            if (deviceModel.IsRWASupported)
            {
                // Nothing is added when no component has that exact name. If Remote Work Assistant is
                // already recommended, it ends up in the list twice.
                Component? rwaComponent = allComponents.Where(c => c.Name.Equals("Remote Work Assistant")).FirstOrDefault();
                if (rwaComponent != null) recommendedComponents.Add(rwaComponent);
            }

            // The null check and the device-type filter apply to the added Remote Work Assistant
            // entry as well.
            var filteredRecommendedComponents = recommendedComponents.Where(c => c != null && IsDeviceTypeSupported(deviceModel, c)).ToList();

            return filteredRecommendedComponents;
        }

        public async Task<List<Component>> RetrieveDrivers(string model)
        {
            var allComponents = await RetrieveComponents(model);
            var allDrivers = allComponents.Where(c => c.IsDriver).ToList();
            return allDrivers;
        }

        public async Task<List<Component>> RetrieveRecommendedDrivers(string model)
        {
            var allDrivers = await RetrieveDrivers(model);
            var recommendedDrivers = allDrivers.Where(c => c.IsRecommended).ToList();
            return recommendedDrivers;
        }

        public async Task<List<Component>> RetrieveUtilities(string model)
        {
            var allComponents = await RetrieveComponents(model);
            var allUtilities = allComponents.Where(c => c.IsUtility).ToList();
            return allUtilities;
        }

         public async Task<List<Component>> RetrieveRecommendedUtilities(string model)
        {
            var allUtilities = await RetrieveUtilities(model);
            var recommendedUtilities = allUtilities.Where(c => c.IsRecommended).ToList();
            return recommendedUtilities;
        }

        /// <summary>
        /// Creates a new <see cref="Component"/> by parsing a <paramref name="component"/> object.
        /// </summary>
        /// <param name="component">The <see cref="KeyValuePair"/>  object containing the component properties in the form <c><string, Dictionary<string,string>></c></param>
        /// <param name="componentsUrl">The base URL for the components to be retrieved</param>
        /// <param name="seriesName">The series name of the current model that is being setup. This will be used to filter out driver installation and utility tool for excluded models on that particular components page</param>
        /// <returns>A <see cref="Component"/> if the object is valid for creation, otherwise <c>null</c> is returned in case of errors.</returns>
        protected Component? ParseComponentData(KeyValuePair<string, IDictionary<string, string>> component, string componentsUrl, string? seriesName)
        {
            // The dictionary key is the relative download path. It is used both to filter by file
            // extension and to build PackageUrl.
            string downloadURL = component.Key;
            if (!downloadURL.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase) &&
                !downloadURL.EndsWith(".zip", StringComparison.CurrentCultureIgnoreCase))
            {
                //Ignore download URLs for Excel scripts or PDF instruction manuals (in previous Server versions, links for zip file could contain PDF link)
                return null;
            }
            try
            {

                // retrieve the component properties to create a new Component object
                string name = component.Value["name"];
                // A missing version, entryPoint or connectionType stays null, but a missing name,
                // type, isSelected or isArmSupported throws and drops the component through the
                // catch below.
                component.Value.TryGetValue("version", out string? version);
                component.Value.TryGetValue("type", out string? typeAsString);
                ComponentType type = (ComponentType)Enum.Parse(typeof(ComponentType), typeAsString);
                component.Value.TryGetValue("isSelected", out string? selectedAsString);
                bool selected = bool.Parse(selectedAsString);
                component.Value.TryGetValue("isArmSupported", out string? isArmSupportedAsString);
                bool isArmSupported = bool.Parse(isArmSupportedAsString);
                
                // excludedModels would be used by Impact team for edge cases where certain drivers are not supported for particular series and hence are omitted from the UI
                component.Value.TryGetValue("excludedModels", out string? excludedModels);
                // entrypoint would contain the entry .exe file for components that are typically downloaded as ZIP and need EasySetup to extract and run that installer
                component.Value.TryGetValue("entryPoint", out string? entryPoint);
                component.Value.TryGetValue("connectionType", out string? connectionType);
                component.Value.TryGetValue("connectionMap", out string? jsonConnectionMapping);
                // Exclusion is checked only when both values are present, so a component with
                // excludedModels is always kept when no series name is given.
                if (!string.IsNullOrEmpty(excludedModels) && !string.IsNullOrEmpty(seriesName))
                {
                    // Check series name of the model being setup against the excluded series from the component.
                    // Ignore the component if the series name starts with one of the excluded models
                    string[] excludedModelsList = excludedModels.Split(',');
                    bool isComponentExcluded = false;
                    foreach (string excludedModelName in excludedModelsList)
                    {
                        if (seriesName.StartsWith(excludedModelName))
                        {
                            isComponentExcluded = true;
                        }
                    }
                    if (isComponentExcluded)
                    {
                        return null;
                    }
                }

                // When there is no connectionMap the mapping stays empty rather than null.
                // Malformed JSON throws and skips the component.
                Dictionary<string, string> connectionMapping = new Dictionary<string, string>();
                if(jsonConnectionMapping != null)
                {
                    //Deserialize json string to dictionary
                    connectionMapping = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonConnectionMapping);
                }
                Component parsedComponent = new Component()
                {
                    Name = name,
                    Version = version,
                    Type = type,
                    EntryPoint = entryPoint,
                    IsRecommended = selected,
                    IsArmSupported = isArmSupported,
                    ConnectionType = connectionType,
                    ConnectionMap = connectionMapping,
                    IsJapanese = downloadURL.Contains("_Japanese")
                };
                // With an empty base URL, PackageUrl is left unset instead of becoming a path that
                // starts with "/".
                if (!string.IsNullOrEmpty(componentsUrl))
                {
                    parsedComponent.PackageUrl = $"{componentsUrl}/{downloadURL}";
                }
                return parsedComponent;
            }
            catch (Exception exception)
            {
                // Skip the component if any information is missing.
                Log.Warning(exception, $"Component {downloadURL} is skipped due to some error");
                return null;
            }
        }

        /// <summary>
        /// An UNKNOWN device type accepts every component. The checks run in order and the first
        /// match decides.
        /// </summary>
        public bool IsDeviceTypeSupported(Device model, Component component)
        {
            if (model.Type == DeviceType.UNKNOWN) return true;
            else if (component.Name.Contains("FAX") && model.Type == DeviceType.FOURINONE) return true;
            else if (component.Name.Contains("FAX")) return false;

            else
            {
                // Ignore duplicate installation for WIA component as it is taken care of while installing TWAIN driver
                bool isWIADriver = Regex.IsMatch(component.Name, @"(WIA Driver|WIA Driver \(USB\)|WIA Driver \(Network\))(\s#\d+)?$");
                //TWAIN Driver with GX 
                bool isTWAINDriver = Regex.IsMatch(component.Name, @"(TWAIN Driver( GX)?)(\s\(\d+\))?$"); ;
                // TWAIN and WIA drivers are kept only for THREEINONE and FOURINONE devices.
                // Everything else reaching this point is accepted.
                if ((isTWAINDriver || isWIADriver) &&
                    model.Type != DeviceType.THREEINONE &&
                    model.Type != DeviceType.FOURINONE)
                    return false;
                // Ignore QS driver for Printers    
                else if (component.Name.Contains("Quick Scan") && model.Type == DeviceType.PRINTER) return false;
            }
            return true;
        }

    }
}
