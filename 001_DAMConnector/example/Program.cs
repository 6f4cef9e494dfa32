using System;
using System.IO;
using System.Threading.Tasks;

namespace DAMConnector.Example
{
    /// <summary>
    /// Lists a repository folder, uploads a file into it, lists it again, deletes the file and lists once more.
    /// Usage: DAMConnector.Example &lt;folder url&gt; &lt;file&gt; [user password]
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var folderUrl = args[0].TrimEnd('/');
            var service = new DAMConnectorService();
            if (args.Length > 3)
            {
                service.Username = args[2];
                service.Password = args[3];
            }

            await Print(service, folderUrl);
            Console.WriteLine($"Uploading {args[1]}");
            await service.Upload(folderUrl, args[1]);
            await Print(service, folderUrl);
            var assetUrl = folderUrl + "/" + Path.GetFileName(args[1]);
            Console.WriteLine($"Deleting {assetUrl}");
            await service.Delete(assetUrl);
            await Print(service, folderUrl);
        }

        private static async Task Print(DAMConnectorService service, string url)
        {
            Console.WriteLine($"{url}:");
            foreach (var child in await service.ListWithMetadata(url))
            {
                Console.WriteLine($"  {child.Key} {string.Join(", ", child.Value)}");
            }
        }
    }
}
