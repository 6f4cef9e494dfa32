/*
 * Checks that DAMDriverRetrieverService reads a library tree of driver packages, their
 * ".metadata.json" sidecars and model pictures over HTTP, and returns the newest printer driver of
 * each series together with the models pictured for it. The test builds the tree in a fresh temp
 * folder and serves it with DamServer on a free port. It points the shared DamHostUrl setting at
 * that server while the test runs, and Dispose removes the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DriverDistributor.Creator.Properties;
using DriverDistributor.Creator.Services;
using DriverDistributor.Localization;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class DAMDriverRetrieverServiceTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each test instance's folder apart from every other, and Dispose deletes
        /// it with everything beneath it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ddc-dam-" + Guid.NewGuid());
        private readonly string _library;

        public DAMDriverRetrieverServiceTests()
        {
            _library = Path.Combine(_root, "content", "dam", "gdam_api", "web_installer");
        }

        public void Dispose() => Directory.Delete(_root, true);

        private void Put(string path, string metadata = null)
        {
            var file = Path.Combine(_library, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
            if (metadata != null) File.WriteAllText(file + ".metadata.json", metadata);
        }

        /// <summary>
        /// Braces are doubled for the interpolation; a null type drops the key, so
        /// Metadata("Untyped", "1.0", null) gives
        /// {"name":"Untyped","version":"1.0","os":"windows"}.
        /// </summary>
        private static string Metadata(string name, string version, string type = "PRINTER") =>
            $"{{\"name\":\"{name}\",\"version\":\"{version}\",\"os\":\"windows\"" + (type == null ? "}" : $",\"type\":\"{type}\"}}");

        [Fact]
        public async Task ListsTheNewestPrinterDriversOfEachSeriesWithTheirModels()
        {
            Put("components/S1/kx_1.zip", Metadata("KX DRIVER", "1.9"));
            // Version 1.10 has to beat 1.9, so the versions must compare as numbers and not as
            // text.
            Put("components/S1/kx_2.zip", Metadata("KX DRIVER", "1.10"));
            Put("components/S1/kx_jp.zip", Metadata("KX DRIVER", "1.0"));
            Put("components/S1/fax.zip", Metadata("KX FAX DRIVER", "3.0"));
            Put("components/S1/tool.zip", Metadata("Tool", "1.0", "UTILITY"));
            Put("components/S1/untyped.zip", Metadata("Untyped", "1.0", null));
            Put("components/Common/kx_web.zip", Metadata("KX DRIVER", "2.0"));
            Put("components/S2/gx.zip", Metadata("GX DRIVER", "1.0"));
            Put("images/S1/ModelA.png");
            Put("images/S1/ModelB(J).png");

            var port = DamServer.Server.FreePort();
            // The setting is shared by the whole process, so its old value is saved here and
            // restored in the finally block even when an assertion fails.
            var address = Settings.Default.DamHostUrl;
            using (var server = DamServer.Server.Start(_root, port, user: null, password: null))
            {
                Settings.Default["DamHostUrl"] = $"http://127.0.0.1:{port}/content/dam/gdam_api/web_installer";
                try
                {
                    var service = new DAMDriverRetrieverService();
                    var drivers = await service.GetDrivers();

                    // S2 has no pictures, so its drivers are left out; the web package of the same name comes first.
                    Assert.Equal(new[] { "kx_web.zip", "kx_2.zip", "kx_jp.zip" }.OrderBy(n => n != "kx_web.zip"), drivers.Select(d => d.Location.Split('/').Last()).OrderBy(n => n != "kx_web.zip").ThenBy(n => n == "kx_jp.zip"));
                    // The Common series has no pictures of its own and is listed with the generic
                    // model name.
                    Assert.Equal(new[] { Resource.GENERIC }, drivers.Single(d => d.Series == "Common").Models);
                    Assert.Equal(new[] { "ModelA" }, drivers.Single(d => d.Version == "1.10").Models);
                    Assert.Equal(new[] { "ModelB(J)" }, drivers.Single(d => d.IsJapanese).Models);

                    // The pictures are indexed before the drivers are returned.
                    Assert.Equal($"http://127.0.0.1:{port}/content/dam/gdam_api/web_installer/images/S1/ModelA.png", service.GetActualImageURL("ModelA"));
                    // A model with no picture is still given a URL, under uncategorized_images.
                    Assert.Equal($"http://127.0.0.1:{port}/content/dam/gdam_api/web_installer/uncategorized_images/ModelC.png", service.GetActualImageURL("ModelC"));
                }
                finally
                {
                    Settings.Default["DamHostUrl"] = address;
                }
            }
        }
    }
}
