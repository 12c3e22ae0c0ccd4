/*
 * Adds each dictionary entry to the client's default request headers and keeps the existing ones;
 * a null client or a null or empty dictionary does nothing.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Privivan.Common
{
    public static class HttpClientExtensions
    {
        public static void SetHeaders(this HttpClient http, Dictionary<string, string> headers)
        {
            if (http == null || headers == null || headers.Count == 0) return;
            foreach (var header in headers)
            {
                http.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }
    }
}
