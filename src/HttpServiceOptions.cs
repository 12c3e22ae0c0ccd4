/*
 * Carries a base address, extra headers and a ready-made Authorization value, which HttpService's
 * options constructor applies to its client.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Privivan.Common
{
    public class HttpServiceOptions
    {
        public Uri BaseAddress { get; set; }
        public Dictionary<string, string> Headers { get; private set; } = new();
        public string Authentication { get; set; }

        public void SetHeaders(Dictionary<string, string> headers)
        {
            if (headers is null) return;
            foreach (var header in headers)
            {
                // Dictionary.Add throws on a key already present, so a repeated name fails instead
                // of overwriting.
                Headers.Add(header.Key, header.Value);
            }
        }

        public void AddBasicAuth(string user, string password)
        {
            var authenticationString = $"{user}:{password}";
            var encoded64 = Encoding.ASCII.GetBytes(authenticationString);

            // Stores the complete header value, for example Basic YTpi for user a and password b.
            Authentication = "Basic " + Convert.ToBase64String(encoded64);
        }
    }
}
