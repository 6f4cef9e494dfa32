/*
 * Fetches device models and their components from a remote asset store through
 * DAMConnectorService. RetrieveModels lists the images folder recursively and turns each child
 * asset that has an easySetupSupport metadata entry into a Device. RetrieveComponents first checks
 * for a usable network interface. It then resolves the model name to a Device through
 * RetrieveModel, lists that series' components folder, and keeps each entry that
 * ParseComponentData turns into a non-null Component. Both remote listings run inside Retry.Do. On
 * an HTTP failure they show a connection message and reset the proxy before rethrowing to
 * Retry.Do.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EasySetup.Utils;
using DAMConnector;
using System.Net.Http;
using System.Security;
using System.Security.Authentication;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using EasySetup.Exceptions;
using EasySetup.Localization;
using EasySetup.Models;

namespace EasySetup.Services;

public class DAMService : BaseDataService
{
    public override async Task<List<Component>> RetrieveComponents(string model)
    {
        // When no usable interface is found, it throws a bare HttpRequestException before any
        // remote call, the same exception type the listing reports on connection failure.
        if (!IsNetworkAvailable())
        {
            throw new HttpRequestException();
        }
        
        List<Component> supportedComponents = new List<Component>();
        // Step 1. Get the corresponding series of the given model.
        Device deviceModel = await RetrieveModel(model) ?? throw new ModelNotFoundException($"{model} is not found in DAM.");
        
        // Step 2. Get the components of the corresponding series.
        string componentsUrl = $"{Server.ComponentsFolder}/{deviceModel.Series}";
        // The listing maps each component name to its metadata dictionary, and the zero delay
        // given to Retry.Do differs from the three seconds used when listing models.
        IDictionary<string, IDictionary<string, string>> components = await Retry.Do(async () =>
        {
            try
            {
                // An HttpClient is requested for the components URL on every attempt, after any
                // proxy reset done by an earlier failed attempt.
                DAMConnectorService damConnector = new(await NetworkService.GetHttpClient(componentsUrl));
                return await damConnector.ListWithMetadata(componentsUrl);
            }
            catch (HttpRequestException)
            {
                MessagingUtil.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
                NetworkService.TryResetProxy();
                // Rethrowing hands the failure back to Retry.Do after the user has been told and
                // the proxy reset was tried.
                throw;
            }
        }, TimeSpan.FromMilliseconds(0));

        foreach (var component in components)
        {
            Component parsedComponent = ParseComponentData(component, componentsUrl, deviceModel.Series);

            // Entries that ParseComponentData rejects with null are dropped, so the returned list
            // may be empty.
            if (parsedComponent == null)
            {
                continue;
            }
            supportedComponents.Add(parsedComponent);
        }

        return supportedComponents;
    }

    public override async Task<List<Device>> RetrieveModels()
    {
        List<Device> supportedModels = new List<Device>();
        // Each top-level asset is treated as a series whose Children are the model image files.
        IList<Asset> serieses = await Retry.Do(async () =>
        {
            try
            {
                DAMConnectorService damConnector = new(await NetworkService.GetHttpClient(Server.ImagesFolder));
                return await damConnector.ListRecursiveWithMetadata(Server.ImagesFolder);
            }
            catch (HttpRequestException)
            {
                MessagingUtil.ShowMessage(Resource.CANNOT_CONNECT_INTERNET);
                NetworkService.TryResetProxy();
                throw;
            }
        }, TimeSpan.FromSeconds(3));

        // Step 2. Return the models
        // modelPath is in the form of Hydro/AS/ImageFile/image.png
        // imageLocation is imagesFolder/series/image.png
        foreach (var series in serieses)
        {
            foreach (Asset model in series.Children)
            {
                // For example, seriesName "AS" and model name "image.png" give
                // ImagesFolder/AS/image.png.
                string imageLocation = $"{Server.ImagesFolder}/{model.Metadata["seriesName"]}/{model.Name}";

                // Only assets carrying an easySetupSupport entry become models, though its value
                // may still be false.
                if (!model.Metadata.ContainsKey("easySetupSupport"))
                {
                    continue;
                }
                DeviceType type = DeviceType.UNKNOWN;
                Enum.TryParse(model.Metadata["type"], out type);
                // The name drops the extension, so "image.png" becomes "image". rwaSupport
                // defaults to false when absent, and Convert.ToBoolean throws FormatException for
                // text other than true or false.
                supportedModels.Add(new()
                {
                    Name = Path.GetFileNameWithoutExtension(model.Name),
                    HardwareId = model.Metadata["hardwareId"],
                    Image = imageLocation,
                    Series = model.Metadata["seriesName"],
                    IsEasySetupSupported = Convert.ToBoolean(model.Metadata["easySetupSupport"]),
                    IsRWASupported = (model.Metadata.ContainsKey("rwaSupport")) ? Convert.ToBoolean(model.Metadata["rwaSupport"]) : false,
                    Type = type
                });
            }
        }

        return supportedModels;
    }
    
    /// <summary>
    /// Returns true only when some interface is up, is neither tunnel nor loopback, passes the
    /// virtual-name filter, and has both received and sent IPv4 bytes.
    /// </summary>
    private bool IsNetworkAvailable()
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {

            return false;
        }
        else
        {
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            return interfaces.Where(face => face.OperationalStatus == OperationalStatus.Up)
                .Where(face =>
                    face.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                    face.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(face => !(face.Name.ToLower().Contains("virtual")
                                 || face.Description.ToLower().Contains("virtual"))
                               || face.Description.ToLower()
                                   .Contains("hyper-v")) // Must be connected to the internet, filter out VPNs and your computers virtual interfaces, include hyper-v
                .Select(face => face.GetIPv4Statistics())
                .Any(statistics =>
                        statistics.BytesReceived > 0 &&
                        statistics.BytesSent > 0);
        }
    }
}
