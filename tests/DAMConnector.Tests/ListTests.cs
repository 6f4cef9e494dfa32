using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DAMConnector;
using Xunit;

namespace DAMConnector.Tests
{
    public class ListTests
    {
        private class OneListingHandler : HttpMessageHandler
        {
            public string RequestedUrl;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                RequestedUrl = request.RequestUri.ToString();
                var json = "{\"jcr:primaryType\":\"x:Folder\",\"S1\":{\"jcr:primaryType\":\"x:Folder\"},\"a.png\":{\"jcr:primaryType\":\"dam:Asset\"}}";
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
            }
        }

        [Fact]
        public async Task ListReturnsTheChildrenOfTheFolder()
        {
            var handler = new OneListingHandler();
            var service = new DAMConnectorService(new HttpClient(handler));

            var names = await service.List("http://dam.test/top/");

            Assert.Equal("http://dam.test/top.infinity.json", handler.RequestedUrl);
            Assert.Equal(new[] { "S1", "a.png" }, names);
        }
    }
}
