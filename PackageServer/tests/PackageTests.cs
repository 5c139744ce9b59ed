/*
 * Runs the package HTTP endpoints end to end against an in-memory server shared through the class
 * fixture. xUnit creates a new class instance for each test, so each test gets its own package id
 * and sees no other test's versions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PackageServer.Tests
{
    public class PackageTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private const string Url = "api/v1/packages/";
        private readonly HttpClient mClient;
        /// <summary>
        /// A new id per test instance keeps tests apart on the shared server's disk.
        /// </summary>
        private readonly string mPackageId = Guid.NewGuid().ToString("N");

        public PackageTests(WebApplicationFactory<Program> factory)
        {
            mClient = factory.CreateClient();
        }

        private Task<HttpResponseMessage> Upload(string packageId, string version, params string[] fileNames)
        {
            var form = new MultipartFormDataContent();
            foreach (var fileName in fileNames)
            {
                // Each file's content is "<name/>", so downloads can be checked against the name
                // they were uploaded with.
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("<" + fileName + "/>")), "file", fileName);
            }

            return mClient.PostAsync(Url + packageId + "/" + version, form);
        }

        private async Task<T> GetJson<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(await mClient.GetStringAsync(Url + path));
        }

        [Fact]
        public async Task UploadStoresPackageAndRefusesBadPayloads()
        {
            var response = await Upload(mPackageId, "1.0", "app.raltarix", "app.config", "manifest.xml");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The hash comes back quoted, ready for use as an ETag.
            Assert.StartsWith("\"", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["fileHash"]);

            // A second upload of the same version is refused with 422 and the "already exists"
            // reason.
            response = await Upload(mPackageId, "1.0", "app.raltarix");
            Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
            Assert.Contains("already exists", await response.Content.ReadAsStringAsync());

            // An upload holding only a config and no package file is refused, as is an id with an
            // encoded slash.
            Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Upload(mPackageId, "2.0", "app.config")).StatusCode);
            Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Upload("a%2Fb", "1.0", "app.raltarix")).StatusCode);
        }

        [Fact]
        public async Task StoredPackageIsListedAndDownloaded()
        {
            var upload = JObject.Parse(await (await Upload(mPackageId, "1.0", "app.raltarix", "app.config", "manifest.xml")).Content.ReadAsStringAsync());

            Assert.Contains(mPackageId, await GetJson<string[]>(""));
            // The id is fresh, so exactly one version is expected.
            Assert.Equal(new[] { "1.0" }, await GetJson<string[]>(mPackageId));
            Assert.Equal("app.raltarix", (await GetJson<Dictionary<string, string>>(mPackageId + "/PackagesByName"))["1.0"]);

            var response = await mClient.GetAsync(Url + mPackageId + "/1.0");
            Assert.Equal("<app.raltarix/>", await response.Content.ReadAsStringAsync());
            // The download's ETag must equal the hash returned by the upload, since both come from
            // the same bytes.
            Assert.Equal((string)upload["fileHash"], response.Headers.ETag.Tag);

            var request = new HttpRequestMessage(HttpMethod.Get, Url + mPackageId + "/1.0");
            request.Headers.TryAddWithoutValidation("If-None-Match", (string)upload["fileHash"]);
            // Sending that hash back in If-None-Match yields 304 instead of the body.
            Assert.Equal(HttpStatusCode.NotModified, (await mClient.SendAsync(request)).StatusCode);

            // The uploaded manifest.xml is read back through the manifest route.
            Assert.Equal("<manifest.xml/>", await mClient.GetStringAsync(Url + mPackageId + "/1.0/manifest"));
        }

        [Fact]
        public async Task ConfigsAreListedReadAndWritten()
        {
            await Upload(mPackageId, "1.0", "app.raltarix", "app.config");

            // The uploaded app.config is listed by its id without the extension.
            Assert.Equal(new[] { "app" }, await GetJson<string[]>(mPackageId + "/1.0/configs"));
            Assert.Equal("<app.config/>", await mClient.GetStringAsync(Url + mPackageId + "/1.0/app"));

            var response = await mClient.PostAsync(Url + mPackageId + "/1.0/web", new StringContent("<web/>"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("<web/>", await mClient.GetStringAsync(Url + mPackageId + "/1.0/web"));

            // A config of about one megabyte must survive a round trip unchanged.
            var largeConfig = "<web>" + new string('x', 1000000) + "</web>";
            await mClient.PostAsync(Url + mPackageId + "/1.0/web", new StringContent(largeConfig));
            Assert.Equal(largeConfig, await mClient.GetStringAsync(Url + mPackageId + "/1.0/web"));

            // Writing a config for a version that was never uploaded is refused with 422.
            response = await mClient.PostAsync(Url + mPackageId + "/9.9/web", new StringContent("<web/>"));
            Assert.Equal(HttpStatusCode.UnprocessableEntity, response.StatusCode);
        }

        [Fact]
        public async Task DeleteRemovesVersionThenPackage()
        {
            await Upload(mPackageId, "1.0", "app.raltarix");
            await Upload(mPackageId, "2.0", "app.raltarix");

            Assert.Equal(HttpStatusCode.OK, (await mClient.DeleteAsync(Url + mPackageId + "/1.0")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await mClient.GetAsync(Url + mPackageId + "/1.0")).StatusCode);
            // A second delete of the same version or package answers 404, because the folder is
            // already gone.
            Assert.Equal(HttpStatusCode.NotFound, (await mClient.DeleteAsync(Url + mPackageId + "/1.0")).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await mClient.DeleteAsync(Url + mPackageId)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await mClient.GetAsync(Url + mPackageId)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await mClient.DeleteAsync(Url + mPackageId)).StatusCode);
        }

        [Fact]
        public async Task ReadLogReturnsEarlierLines()
        {
            // This request targets a package folder that does not exist, which is expected to
            // write the log line searched for below.
            await mClient.GetAsync(Url + mPackageId);

            var lines = await GetJson<string[]>("readLog");
            Assert.Contains(lines, line => line.Contains("Package folder not found for package " + mPackageId));
        }
    }
}
