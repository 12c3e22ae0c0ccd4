/*
 * Builds a dependency-injection container with one HTTP service, configured from the first
 * command-line argument as base address plus a fixed caller header and basic credentials. It then
 * sends a GET, a JSON POST and a two-file form POST in that order, with each endpoint relative to
 * that base address. For each call it prints the numeric and named status, then the body on
 * success or the error text on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Privivan.Common.Example
{
    /// <summary>
    /// The caller's part, as a back end does it: usage is "dotnet run --project example -- BASE_ADDRESS".
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Disposing the provider when Main ends disposes the disposable services it created.
            using var provider = new ServiceCollection()
                .AddHttpService(o =>
                {
                    // Running without an argument throws IndexOutOfRangeException here, and a
                    // malformed address throws UriFormatException, both before any request is
                    // sent.
                    o.BaseAddress = new Uri(args[0]);
                    o.SetHeaders(new Dictionary<string, string> {{"X-Caller", "example"}});
                    o.AddBasicAuth("user", "password");
                })
                .BuildServiceProvider();
            var http = provider.GetRequiredService<IHttpService>();

            Print("GET", await http.GetAsync<JsonElement>("orders/1").ConfigureAwait(false));
            Print("POST JSON", await http.PostJsonAsync<JsonElement>("orders", new {Id = 2, Label = "pens"})
                .ConfigureAwait(false));
            var files = new Dictionary<string, Stream>
            {
                {"a.txt", new MemoryStream(Encoding.UTF8.GetBytes("first file"))},
                {"b.txt", new MemoryStream(Encoding.UTF8.GetBytes("second file"))}
            };
            // Each dictionary entry becomes one form part, and the tests expect its key as both
            // the part name and the file name.
            Print("POST files", await http.PostFormDataAsync<JsonElement>("files/add", files).ConfigureAwait(false));
        }

        private static void Print(string call, ResponseMessage<JsonElement> response)
        {
            Console.WriteLine($"{call}: {(int) response.StatusCode} {response.StatusCode}");
            Console.WriteLine(response.IsSuccess ? response.Content.ToString() : response.ErrorMessage);
        }
    }
}
