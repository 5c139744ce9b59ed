/*
 * Checks the server's health, settings and DummyPackage endpoints. Every request goes through a
 * client from the shared in-memory application factory.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PackageServer.Tests
{
    public class ServerTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string Url = "api/v1/packages/";
        private readonly HttpClient mClient;

        public ServerTests(WebApplicationFactory<Program> factory)
        {
            mClient = factory.CreateClient();
        }

        [Fact]
        public async Task AliveAnswersOk()
        {
            var response = await mClient.GetAsync(Url + "alive");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public async Task SettingsReportHostPackagePathAndVersion()
        {
            var settings = JObject.Parse(await mClient.GetStringAsync(Url + "settings"));

            // The settings are expected to report host "localhost", package path "packages" and a
            // non-empty version.
            Assert.Equal("localhost", (string)settings["host"]);
            Assert.Equal("packages", (string)settings["packagePath"]);
            Assert.False(string.IsNullOrEmpty((string)settings["version"]));
        }

        [Fact]
        public async Task DummyPackageDownloadFollowsVersionAndETag()
        {
            Assert.Equal(HttpStatusCode.NotModified, (await mClient.GetAsync(Url + "DummyPackage/1.1.1.1")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await mClient.GetAsync(Url + "DummyPackage/3.3.3.3")).StatusCode);

            var response = await mClient.GetAsync(Url + "DummyPackage/2.2.2.2");
            Assert.Equal("Some dummy text for the file.", await response.Content.ReadAsStringAsync());
            // The ETag is the quoted literal that the If-None-Match request below sends back to
            // get 304.
            Assert.Equal("\"DummyHash\"", response.Headers.ETag.Tag);

            var request = new HttpRequestMessage(HttpMethod.Get, Url + "DummyPackage/2.2.2.2");
            request.Headers.TryAddWithoutValidation("If-None-Match", "\"DummyHash\"");
            Assert.Equal(HttpStatusCode.NotModified, (await mClient.SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task DummyPackageUploadAnswersKnownVersionsOnly()
        {
            // The upload is posted with no body, and the answer carries the version and an
            // unquoted hash.
            var response = await mClient.PostAsync(Url + "DummyPackage/1.1.1.1", null);
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("1.1.1.1", (string)answer["packageVersion"]);
            Assert.Equal("DummyHash", (string)answer["fileHash"]);

            response = await mClient.PostAsync(Url + "DummyPackage/3.3.3.3", null);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
    }
}
