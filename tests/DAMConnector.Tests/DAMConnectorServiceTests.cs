using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DAMConnector;
using Xunit;

namespace DAMConnector.Tests
{
    /// <summary>
    /// The service's jobs against the DAM stand-in (stubs/DamServer) serving a temporary folder:
    /// top/S1/ModelA.png (metadata in its sidecar) and top/readme.txt (no sidecar).
    /// </summary>
    public class DAMConnectorServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and server.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("dam-").FullName;
        private readonly HttpListener _server;
        private readonly string _top;

        /// <summary>
        /// xUnit uses this constructor: no credentials, so the server asks for none.
        /// </summary>
        public DAMConnectorServiceTests() : this(null, null)
        {
        }

        private DAMConnectorServiceTests(string user, string password)
        {
            Directory.CreateDirectory(Path.Combine(_folder, "top", "S1"));
            File.WriteAllText(Path.Combine(_folder, "top", "S1", "ModelA.png"), "png");
            File.WriteAllText(Path.Combine(_folder, "top", "S1", "ModelA.png.metadata.json"),
                "{\"type\":\"PRINTER\",\"isSelected\":true,\"dc:title\":\"A\",\"xmp:y\":\"1\",\"photoshop:x\":\"2\"}");
            File.WriteAllText(Path.Combine(_folder, "top", "readme.txt"), "text");
            var port = DamServer.Server.FreePort();
            _server = DamServer.Server.Start(_folder, port, user, password);
            _top = $"http://127.0.0.1:{port}/top";
        }

        public void Dispose()
        {
            _server.Close();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public async Task ListReturnsTheChildNames()
        {
            Assert.Equal(new[] { "S1", "readme.txt" }, await new DAMConnectorService().List(_top + "/"));
            Assert.Equal(new[] { "ModelA.png" }, await new DAMConnectorService().List(_top + "/S1"));
        }

        [Fact]
        public async Task ListWithMetadataKeepsCustomKeysOnly()
        {
            var children = await new DAMConnectorService().ListWithMetadata(_top + "/S1");

            // dc:title is dropped. The boolean isSelected comes back as the string "True".
            Assert.Equal(new Dictionary<string, string> { ["type"] = "PRINTER", ["isSelected"] = "True", ["xmp:y"] = "1", ["photoshop:x"] = "2" },
                children["ModelA.png"]);
            // A folder has no sidecar, so its entry is an empty map.
            Assert.Empty((await new DAMConnectorService().ListWithMetadata(_top))["S1"]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ListRecursiveWalksFoldersAndReadsAssetMetadata(bool withMetadata)
        {
            var service = new DAMConnectorService();

            var assets = withMetadata ? await service.ListRecursiveWithMetadata(_top) : await service.ListRecursive(_top);

            Assert.Equal(new[] { "S1", "readme.txt" }, assets.Select(a => a.Name));
            var model = Assert.Single(assets[0].Children);
            Assert.Equal(("ModelA.png", "S1"), (model.Name, model.Parent));
            // Recursive listings keep only type and isSelected, whether or not the WithMetadata
            // variant is used.
            Assert.Equal(new Dictionary<string, string> { ["type"] = "PRINTER", ["isSelected"] = "True" }, model.Metadata);
            Assert.Empty(assets[1].Metadata);
        }

        [Fact]
        public async Task UploadStoresTheFileInTheFolderAfterEarlierRequests()
        {
            var service = new DAMConnectorService();
            var file = Path.Combine(_folder, "Driver.zip");
            File.WriteAllText(file, "zip");
            // The earlier request shows that Upload still works on a service that has already made
            // a call.
            await service.List(_top);

            await service.Upload(_top + "/S1", file);
            await service.Upload(_top, file);

            Assert.Equal("zip", File.ReadAllText(Path.Combine(_folder, "top", "S1", "Driver.zip")));
            Assert.Equal("zip", File.ReadAllText(Path.Combine(_folder, "top", "Driver.zip")));
        }

        [Fact]
        public async Task DeleteRemovesTheNode()
        {
            await new DAMConnectorService().Delete(_top + "/S1/ModelA.png");

            Assert.False(File.Exists(Path.Combine(_folder, "top", "S1", "ModelA.png")));
            // Once the node is gone, a second Delete fails.
            await Assert.ThrowsAsync<HttpRequestException>(() => new DAMConnectorService().Delete(_top + "/S1/ModelA.png"));
        }

        [Fact]
        public async Task UsernameAndPasswordAreSentAsBasicCredentials()
        {
            // A second server with credentials on its own port. The using block closes it and
            // deletes its folder.
            using (var secured = new DAMConnectorServiceTests("u", "p"))
            {
                var client = new HttpClient();
                var service = new DAMConnectorService(client) { Username = "u", Password = "p" };

                Assert.Equal(new[] { "S1", "readme.txt" }, await service.List(secured._top));
                // The client passed in gets exactly one Accept header, even after a request.
                Assert.Single(client.DefaultRequestHeaders.Accept);
                service.Password = "wrong";
                // The password is read for each request, so changing it after the first call takes
                // effect.
                var e = await Assert.ThrowsAsync<HttpRequestException>(() => service.List(secured._top));
                Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
            }
        }

        [Fact]
        public async Task ListsOfNoUrlAreNull()
        {
            var service = new DAMConnectorService();

            // An empty URL gives null rather than throwing.
            Assert.Null(await service.List(""));
            Assert.Null(await service.ListWithMetadata(""));
            Assert.Null(await service.ListRecursive(""));
            Assert.Null(await service.ListRecursiveWithMetadata(""));
        }

        [Fact]
        public async Task AnUnknownNodeThrows()
        {
            var e = await Assert.ThrowsAsync<HttpRequestException>(() => new DAMConnectorService().List(_top + "/missing"));

            Assert.Equal(HttpStatusCode.NotFound, e.StatusCode);
        }

        [Fact]
        public async Task UploadChecksItsArguments()
        {
            var service = new DAMConnectorService();

            await Assert.ThrowsAsync<ArgumentException>(() => service.Upload("", "a.png"));
            await Assert.ThrowsAsync<ArgumentException>(() => service.Upload(_top, null));
            // A local file that does not exist is rejected before any request is sent.
            await Assert.ThrowsAsync<FileNotFoundException>(() => service.Upload(_top, Path.Combine(_folder, "missing.png")));
            // An upload into a folder the server does not have throws HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => service.Upload(_top + "/missing", Path.Combine(_folder, "top", "readme.txt")));
        }
    }
}
