/*
 * Integration tests for IHttpService that send every request to the in-process echo server, whose
 * JSON reply reports the method, path, headers, content type, body and uploaded files it received,
 * so each assertion checks what the service actually sent. The class fixture starts one server for
 * the whole class, and the constructor only copies its URL. Create builds a fresh container in
 * each test, so headers or options set in one test cannot reach another. Text and Header read
 * string properties from the echo's camel-case JSON. The server's status endpoints drive the
 * failure and no-content cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Privivan.Common.Tests
{
    public class HttpServiceTests : IClassFixture<EchoServer>
    {
        /// <summary>
        /// EchoServer appends a trailing slash, so relative endpoints such as "orders" resolve
        /// beneath it and _url + "plain" forms a full absolute URL.
        /// </summary>
        private readonly string _url;

        public HttpServiceTests(EchoServer server)
        {
            _url = server.Url;
        }

        /// <summary>
        /// With no options the parameterless AddHttpService is used, which leaves no base address,
        /// so such a service needs absolute URLs.
        /// </summary>
        private IHttpService Create(Action<HttpServiceOptions> options = null)
        {
            var services = new ServiceCollection();
            return (options == null ? services.AddHttpService() : services.AddHttpService(options))
                .BuildServiceProvider().GetRequiredService<IHttpService>();
        }

        private IHttpService CreateWithBase()
        {
            return Create(o => o.BaseAddress = new Uri(_url));
        }

        /// <summary>
        /// GetProperty throws KeyNotFoundException when the echo lacks the property, which fails
        /// the test rather than returning null.
        /// </summary>
        private static string Text(JsonElement echo, string name)
        {
            return echo.GetProperty(name).GetString();
        }

        private static string Header(JsonElement echo, string name)
        {
            // Returns null for an absent header, so tests can assert that a header was removed;
            // header names are dictionary keys and keep their original casing.
            return echo.GetProperty("headers").TryGetProperty(name, out var value) ? value.GetString() : null;
        }

        private static MemoryStream Stream(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Its Method property only matches the echo's camel-case "method" when CaseInsensitive
        /// options are passed, as the PUT and DELETE tests do.
        /// </summary>
        private class Echo
        {
            public string Method { get; set; }
        }

        private static readonly JsonSerializerOptions CaseInsensitive = new() {PropertyNameCaseInsensitive = true};

        [Fact]
        public async Task AddHttpService_RegistersOneServiceAndAppliesTheOptionsToEveryRequest()
        {
            var provider = new ServiceCollection().AddHttpService().BuildServiceProvider();
            var plain = provider.GetRequiredService<IHttpService>();
            // Two resolutions from the same provider give one instance.
            Assert.Same(plain, provider.GetRequiredService<IHttpService>());
            // A service without a base address still works when given an absolute URL.
            Assert.True((await plain.GetAsync<JsonElement>(_url + "plain")).IsSuccess);

            var http = Create(o =>
            {
                o.BaseAddress = new Uri(_url);
                o.SetHeaders(new Dictionary<string, string> {{"X-Tenant", "7"}});
                o.AddBasicAuth("a", "b");
            });
            var echo = (await http.GetAsync<JsonElement>("orders")).Content;

            Assert.Equal("/orders", Text(echo, "path"));
            Assert.Equal("7", Header(echo, "X-Tenant"));
            // The expected Basic value for user "a" and password "b".
            Assert.Equal("Basic YTpi", Header(echo, "Authorization"));
        }

        [Fact]
        public async Task FluentSetters_AreCarriedByLaterRequests()
        {
            // Each setter returns the service, so calls chain; AddHeaders and AddHeader add to the
            // set from SetHeaders without clearing it, so all three headers arrive.
            var http = Create()
                .BaseAddress(_url)
                .SetHeaders(new Dictionary<string, string> {{"X-A", "1"}})
                .AddHeaders(new Dictionary<string, string> {{"X-B", "2"}})
                .AddHeader("X-C", "3")
                .SetBasicAuth("a", "b");

            var echo = (await http.GetAsync<JsonElement>("setup")).Content;

            Assert.Equal("/setup", Text(echo, "path"));
            Assert.Equal("1", Header(echo, "X-A"));
            Assert.Equal("2", Header(echo, "X-B"));
            Assert.Equal("3", Header(echo, "X-C"));
            Assert.Equal("Basic YTpi", Header(echo, "Authorization"));
        }

        [Fact]
        public async Task GetAsync_ReadsTheBodyAsT()
        {
            var response = await CreateWithBase().GetAsync<Dictionary<string, JsonElement>>("orders/1");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(response.IsSuccess);
            Assert.Equal("GET", response.Content["method"].GetString());
            Assert.Equal("/orders/1", response.Content["path"].GetString());
        }

        [Fact]
        public async Task PostJsonAsync_SendsThePayloadAsJson()
        {
            var http = CreateWithBase();
            // Web defaults camel-case property names, so Id is sent as "id"; the call without
            // options below keeps "Id".
            var camelCase = new JsonSerializerOptions(JsonSerializerDefaults.Web);

            var typed = (await http.PostJsonAsync<JsonElement>("orders", new {Id = 2}, camelCase)).Content;
            var withToken = (await http.PostJsonAsync<JsonElement>("orders", new {Id = 3}, CancellationToken.None))
                .Content;

            Assert.Equal("POST", Text(typed, "method"));
            Assert.StartsWith("application/json", Text(typed, "contentType"));
            Assert.Equal("{\"id\":2}", Text(typed, "body"));
            Assert.Equal("{\"Id\":3}", Text(withToken, "body"));
            // The non-generic overloads still report the status, with no typed content.
            Assert.True((await http.PostJsonAsync("orders", new {Id = 4})).IsSuccess);
            Assert.True((await http.PostJsonAsync("orders", new {Id = 5}, CancellationToken.None)).IsSuccess);
        }

        [Fact]
        public async Task PostFormDataAsync_SendsOneFile()
        {
            var http = CreateWithBase();

            // Arguments are endpoint, stream, file name, then part name, as the assertions on
            // "fileName" and "name" confirm.
            var named = (await http.PostFormDataAsync<JsonElement>("files", Stream("abc"), "report.txt", "file"))
                .Content.GetProperty("files")[0];
            var unnamed = (await http.PostFormDataAsync<JsonElement>("files", Stream("def"))).Content
                .GetProperty("files")[0];

            Assert.Equal("file", Text(named, "name"));
            Assert.Equal("report.txt", Text(named, "fileName"));
            Assert.Equal("abc", Text(named, "content"));
            // With neither name given, the service is expected to use fichier.dat for both the
            // part name and the file name.
            Assert.Equal("fichier.dat", Text(unnamed, "name"));
            Assert.Equal("fichier.dat", Text(unnamed, "fileName"));
            Assert.True((await http.PostFormDataAsync("files", Stream("ghi"), "a.txt", "file")).IsSuccess);
        }

        [Fact]
        public async Task PostFormDataAsync_SendsOnePartForEachFile()
        {
            var http = CreateWithBase();

            var files = (await http.PostFormDataAsync<JsonElement>("files/add",
                new Dictionary<string, Stream> {{"a.txt", Stream("first")}, {"b.txt", Stream("second")}}))
                .Content.GetProperty("files");

            // One part per dictionary entry, checked here in insertion order.
            Assert.Equal(2, files.GetArrayLength());
            Assert.Equal("a.txt", Text(files[0], "name"));
            Assert.Equal("a.txt", Text(files[0], "fileName"));
            Assert.Equal("first", Text(files[0], "content"));
            Assert.Equal("b.txt", Text(files[1], "name"));
            Assert.Equal("second", Text(files[1], "content"));
            Assert.True((await http.PostFormDataAsync("files/add",
                new Dictionary<string, Stream> {{"c.txt", Stream("third")}})).IsSuccess);
        }

        [Fact]
        public async Task PostApplicationBinaryAsync_SendsTheBytes()
        {
            var http = CreateWithBase();

            var echo = (await http.PostApplicationBinaryAsync<JsonElement>("blobs", "b.bin",
                Encoding.ASCII.GetBytes("raw"))).Content;

            Assert.Equal("POST", Text(echo, "method"));
            // The bytes are sent raw with an application/binary content type, not as JSON or a
            // form.
            Assert.Equal("application/binary", Text(echo, "contentType"));
            Assert.Equal("raw", Text(echo, "body"));
            // A null file name is accepted.
            Assert.True((await http.PostApplicationBinaryAsync("blobs", null, new byte[] {1})).IsSuccess);
        }

        [Fact]
        public async Task PutJsonAsync_SendsThePayloadAsJsonWithPut()
        {
            var http = CreateWithBase();

            var echo = (await http.PutJsonAsync<JsonElement>("orders/2", new {Id = 2})).Content;

            Assert.Equal("PUT", Text(echo, "method"));
            Assert.Equal("{\"Id\":2}", Text(echo, "body"));
            // The same PUT read as the Echo type, which needs the case-insensitive options to fill
            // Method.
            Assert.Equal("PUT",
                (await http.PutJsonAsync<Echo>("orders/2", new {Id = 2}, CaseInsensitive)).Content.Method);
            Assert.True((await http.PutJsonAsync("orders/2", new {Id = 2})).IsSuccess);
        }

        [Fact]
        public async Task DeleteAsync_SendsDeleteWithTheJsonPayload()
        {
            var http = CreateWithBase();

            // The DELETE carries the payload as a JSON body, as the content type and body
            // assertions check.
            var echo = (await http.DeleteAsync<JsonElement>("orders/2", new {Id = 2})).Content;

            Assert.Equal("DELETE", Text(echo, "method"));
            Assert.StartsWith("application/json", Text(echo, "contentType"));
            Assert.Equal("{\"Id\":2}", Text(echo, "body"));
            Assert.Equal("DELETE",
                (await http.DeleteAsync<Echo>("orders/2", new {Id = 2}, CaseInsensitive)).Content.Method);
            // The payload is optional; without it the DELETE still succeeds.
            Assert.True((await http.DeleteAsync("orders/2")).IsSuccess);
            Assert.True((await http.DeleteAsync("orders/2", new {Id = 2})).IsSuccess);
        }

        [Fact]
        public async Task HttpClientSetHeaders_AddsToTheClientDefaults()
        {
            var provider = new ServiceCollection().AddHttpService().BuildServiceProvider();
            // The header set on the container's HttpClient reaches the server, so the service
            // sends through that same client.
            provider.GetRequiredService<HttpClient>().SetHeaders(new Dictionary<string, string> {{"X-Trace", "abc"}});

            var echo = (await provider.GetRequiredService<IHttpService>().GetAsync<JsonElement>(_url + "trace"))
                .Content;

            Assert.Equal("abc", Header(echo, "X-Trace"));
        }

        [Fact]
        public async Task ResponseMessage_FailedStatusGivesTheErrorText_NoContentGivesDefaultContent()
        {
            var http = CreateWithBase();

            // The stub answers status/{code} with that code and a "code reason" text body, or an
            // empty 204.
            var notFound = await http.GetAsync<JsonElement>("status/404");
            var failed = await http.DeleteAsync("status/500");
            var noContent = await http.GetAsync<JsonElement>("status/204");

            Assert.False(notFound.IsSuccess);
            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
            // On failure ErrorMessage carries the response body text, while Content stays
            // default(JsonElement), whose ValueKind is Undefined.
            Assert.Equal("404 Not Found", notFound.ErrorMessage);
            Assert.Equal(JsonValueKind.Undefined, notFound.Content.ValueKind);
            Assert.False(failed.IsSuccess);
            Assert.Equal("500 Internal Server Error", failed.ErrorMessage);
            Assert.True(noContent.IsSuccess);
            // A 204 has no body, so it counts as success but Content is left at its default.
            Assert.Equal(JsonValueKind.Undefined, noContent.Content.ValueKind);
        }

        [Fact]
        public async Task Endpoint_NullOrOfTheWrongKindThrows()
        {
            // A null endpoint gives ArgumentNullException. A relative endpoint without a base
            // address, or an absolute one with a base address, gives UriFormatException. So an
            // endpoint must be relative exactly when a base address is set.
            await Assert.ThrowsAsync<ArgumentNullException>(() => CreateWithBase().GetAsync<JsonElement>(null));
            await Assert.ThrowsAsync<UriFormatException>(() => Create().GetAsync<JsonElement>("orders"));
            await Assert.ThrowsAsync<UriFormatException>(() => CreateWithBase().GetAsync<JsonElement>(_url + "orders"));
        }

        [Fact]
        public async Task SetHeaders_ClearsEarlierHeadersButNotForANullOrEmptyDictionary()
        {
            var http = Create(o =>
            {
                o.BaseAddress = new Uri(_url);
                o.SetHeaders(new Dictionary<string, string> {{"X-Old", "1"}});
                o.AddBasicAuth("a", "b");
            });

            // A null or empty dictionary is ignored, so X-Old and the Authorization header from
            // AddBasicAuth survive.
            http.SetHeaders(null).SetHeaders(new Dictionary<string, string>());
            var kept = (await http.GetAsync<JsonElement>("headers")).Content;
            // A non-empty dictionary replaces every earlier header, including Authorization.
            http.SetHeaders(new Dictionary<string, string> {{"X-New", "2"}});
            var replaced = (await http.GetAsync<JsonElement>("headers")).Content;
            // The single name-and-value overload also replaces all earlier headers, so X-New is
            // gone afterwards.
            http.SetHeaders("X-Last", "3");
            var last = (await http.GetAsync<JsonElement>("headers")).Content;

            Assert.Equal("1", Header(kept, "X-Old"));
            Assert.Equal("Basic YTpi", Header(kept, "Authorization"));
            Assert.Null(Header(replaced, "X-Old"));
            Assert.Null(Header(replaced, "Authorization"));
            Assert.Equal("2", Header(replaced, "X-New"));
            Assert.Null(Header(last, "X-New"));
            Assert.Equal("3", Header(last, "X-Last"));
        }

        [Fact]
        public async Task Dispose_DisposesTheClient()
        {
            var http = CreateWithBase();

            ((IDisposable) http).Dispose();

            // Disposing the service disposes the client it sends with, so a later request throws
            // ObjectDisposedException.
            await Assert.ThrowsAsync<ObjectDisposedException>(() => http.GetAsync<JsonElement>("orders"));
        }
    }
}
