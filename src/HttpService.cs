/*
 * Wraps one HttpClient behind a fluent API. The header, base-address and Basic-auth setters change
 * the client's defaults and return the same instance, so they affect every later request. Each
 * send method checks the endpoint with ValidEndpoint and builds a JSON, multipart or raw-byte
 * body. It resolves the target with GetEndpointUri, then passes the response either to
 * ProcessResponse, which also turns a JSON body into T, or to GetResponseMessage, which keeps only
 * the status and error text. A non-success status never throws; it comes back as a status code,
 * with the body text in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Privivan.Common
{
    public class HttpService : IDisposable, IHttpService
    {
        /// <summary>
        /// The service holds this client for its whole lifetime; every setter changes the client's
        /// defaults, and Dispose disposes it.
        /// </summary>
        private readonly HttpClient _http;
        private bool disposedValue;

        /// <summary>
        /// Uses the client as given, with no null check and no defaults applied.
        /// </summary>
        public HttpService(HttpClient httpClient)
        {
            _http = httpClient;
        }

        
        /// <summary>
        /// Applies the options in order: extra headers, then base address, then the Authorization
        /// header. An Authentication value therefore replaces any Authorization entry that came in
        /// through Headers.
        /// </summary>
        public HttpService(HttpClient httpClient, HttpServiceOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            _http = httpClient;
            if (options.Headers is {Count: > 0})
            {
                _http.SetHeaders(options.Headers);
            }

            if (options.BaseAddress is not null)
            {
                _http.BaseAddress = options.BaseAddress;
            }

            if (!string.IsNullOrEmpty(options.Authentication))
            {
                // Parse splits the value into scheme and parameter, so "Basic YTpi" becomes scheme
                // Basic with parameter YTpi; a value it cannot parse throws FormatException.
                _http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(options.Authentication);
            }
        }

        /// <summary>
        /// Replaces rather than adds: every default header, Authorization included, is cleared
        /// before the new ones go in, so call SetBasicAuth afterwards. A null or empty dictionary
        /// returns early and clears nothing.
        /// </summary>
        public IHttpService SetHeaders(Dictionary<string, string> headers)
        {
            if (headers == null || headers.Count == 0) return this;
            _http.DefaultRequestHeaders.Clear();
            return AddHeaders(headers);
        }

        public IHttpService AddHeaders(Dictionary<string, string> headers)
        {
            if (headers == null || headers.Count == 0) return this;
            foreach (KeyValuePair<string, string> header in headers)
            {
                // Add appends to any values already stored under the same name, and it throws if
                // HttpClient rejects the name or value as a request header.
                _http.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            return this;
        }

        /// <summary>
        /// Clears and adds like the dictionary overload, but for a single header; an empty key or
        /// value is ignored and nothing is cleared.
        /// </summary>
        public IHttpService SetHeaders(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) return this;
            _http.DefaultRequestHeaders.Clear();
            return AddHeader(key, value);
        }

        public IHttpService AddHeader(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) return this;
            _http.DefaultRequestHeaders.Add(key, value);
            return this;
        }

        /// <summary>
        /// Whitespace-only input is also reported as ArgumentNullException. A relative string makes
        /// the Uri constructor throw UriFormatException, and HttpClient refuses a new BaseAddress
        /// once it has sent its first request.
        /// </summary>
        public IHttpService BaseAddress(string baseAddress)
        {
            if (string.IsNullOrWhiteSpace(baseAddress)) throw new ArgumentNullException(nameof(baseAddress));
            _http.BaseAddress = new Uri(baseAddress);
            return this;
        }

        /// <summary>
        /// Builds the Basic credential as "user:password" in ASCII, then Base64: user a and
        /// password b give a:b, which encodes to YTpi and is sent as Basic YTpi. Characters outside
        /// ASCII become '?' before encoding.
        /// </summary>
        public IHttpService SetBasicAuth(string user, string password)
        {
            var authenticationString = $"{user}:{password}";
            var base64String = Convert.ToBase64String(Encoding.ASCII.GetBytes(authenticationString));
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", base64String);
            return this;
        }

        public async Task<ResponseMessage<T>> GetAsync<T>(string endpoint,
            JsonSerializerOptions options = null)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            // The response is disposed when the method returns, after ProcessResponse has read its
            // body.
            using var response = await _http.GetAsync(GetEndpointUri(endpoint)).ConfigureAwait(false);
            return await ProcessResponse<T>(response, options).ConfigureAwait(false);
        }

        public async Task<ResponseMessage<T>> PostJsonAsync<T>(string endpoint, object payload,
            JsonSerializerOptions options = null)
        {
            // The same options serialize the payload and later deserialize the response, so a
            // naming policy applies both ways.
            using var content = CreatePostJsonAsyncContent(endpoint, payload, options);
            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await ProcessResponse<T>(response, options).ConfigureAwait(false);
        }


        /// <summary>
        /// Only PostAsync receives the token, and by default it also buffers the response body; the
        /// deserialization in ProcessResponse that follows does not observe the token.
        /// </summary>
        public async Task<ResponseMessage<T>> PostJsonAsync<T>(string endpoint, object payload,
            CancellationToken cancellationToken, JsonSerializerOptions options = null)
        {
            using var content = CreatePostJsonAsyncContent(endpoint, payload, options);
            using var response =
                await _http.PostAsync(GetEndpointUri(endpoint), content, cancellationToken).ConfigureAwait(false);
            return await ProcessResponse<T>(response, options).ConfigureAwait(false);
        }

        /// <summary>
        /// The untyped variant reads the response body only on failure, into ErrorMessage, so here
        /// options shape only the request JSON.
        /// </summary>
        public async Task<ResponseMessage> PostJsonAsync(string endpoint, object payload,
            JsonSerializerOptions options = null)
        {
            using var content = CreatePostJsonAsyncContent(endpoint, payload, options);
            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        public async Task<ResponseMessage> PostJsonAsync(string endpoint, object payload,
            CancellationToken cancellationToken, JsonSerializerOptions options = null)
        {
            using var content = CreatePostJsonAsyncContent(endpoint, payload, options);
            using var response
                = await _http.PostAsync(GetEndpointUri(endpoint), content, cancellationToken).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// All four PostJsonAsync overloads share this helper. It validates the endpoint first, so
        /// an invalid URL throws before anything is serialized. A null payload serializes to the
        /// JSON literal null, and an object-typed payload is written using its runtime type.
        /// </summary>
        private StringContent CreatePostJsonAsyncContent(string endpoint, object payload, JsonSerializerOptions options)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            var json = JsonSerializer.Serialize(payload, options);
            // StringContent sets the Content-Type to application/json with charset utf-8.
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Poster un fichier en multipart
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="payload"></param>
        /// <param name="fileName"></param>
        /// <param name="name"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<ResponseMessage<T>> PostFormDataAsync<T>(string endpoint, Stream payload,
            string fileName,
            string name)
        {
            // The checks run in order: endpoint first, then a null stream. An empty fileName
            // becomes "fichier.dat", and an empty name then takes the file name, so with neither
            // given both are "fichier.dat".
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "fichier.dat";
            }

            if (string.IsNullOrEmpty(name))
            {
                name = fileName;
            }

            using var content = new MultipartFormDataContent();
            // Changes only the media type and keeps the boundary parameter that
            // MultipartFormDataContent generated.
            content.Headers.ContentType.MediaType = "multipart/form-data";
            // Disposing StreamContent also disposes the caller's stream, so that stream cannot be
            // reused after the call; it is read from its current position.
            using var streamContent = new StreamContent(payload);
            // Adds one part whose form field is name and whose Content-Disposition filename is
            // fileName.
            content.Add(streamContent, name, fileName);
            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await ProcessResponse<T>(response, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Poster un file en multipart
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="payload"></param>
        /// <param name="fileName"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public async Task<ResponseMessage> PostFormDataAsync(string endpoint, Stream payload, string fileName,
            string name)
        {
            // Sends the same multipart request as the generic overload; only the response handling
            // differs.
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "fichier.dat";
            }

            if (string.IsNullOrEmpty(name))
            {
                name = fileName;
            }

            using var content = new MultipartFormDataContent();
            content.Headers.ContentType.MediaType = "multipart/form-data";
            using var streamContent = new StreamContent(payload);
            content.Add(streamContent, name, fileName);
            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Poster plusieurs fichiers à la fois en multipart
        /// </summary>
        /// <param name="endpoint">en dev <code>"https://localhost:9801/files/add"</code> sur papà le server api <code>[FromForm]</code> va récupérer les fichiers dans une file collection.</param>
        /// <param name="payloads">sous la forme d'une collection k/v. Key de type string, Value de type Stream</param>
        /// <typeparam name="T">Le type de retour du Content dans ResponseMessage</typeparam>
        /// <returns></returns>
        public async Task<ResponseMessage<T>> PostFormDataAsync<T>(string endpoint,
            Dictionary<string, Stream> payloads)
        {
            // An empty dictionary is accepted and sends a multipart body with no parts; a null
            // stream value throws inside the loop when its StreamContent is constructed.
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            if (payloads == null) throw new ArgumentNullException(nameof(payloads));
            using var content = new MultipartFormDataContent();
            content.Headers.ContentType.MediaType = "multipart/form-data";
            foreach (var element in payloads)
            {
                // The parts are not disposed one by one; disposing the multipart content at the
                // end disposes them, and with them the caller's streams.
                var streamContent = new StreamContent(element.Value);
                // The key serves as both field name and file name, so the server finds each file
                // under its own key.
                content.Add(streamContent, element.Key, element.Key);
            }

            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await ProcessResponse<T>(response, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Poster plusieurs fichiers à la fois en multipart
        /// </summary>
        /// <param name="endpoint">en dev <code>"https://localhost:9801/files/add"</code> sur papà le server api <code>[FromForm]</code> va récupérer les fichiers dans une file collection.</param>
        /// <param name="payloads">sous la forme d'une collection k/v. Key de type string, Value de type Stream</param>
        /// <returns></returns>
        public async Task<ResponseMessage> PostFormDataAsync(string endpoint, Dictionary<string, Stream> payloads)
        {
            // Sends the same body as the generic overload; the response is reduced to status and
            // error text.
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            if (payloads == null) throw new ArgumentNullException(nameof(payloads));
            using var content = new MultipartFormDataContent();
            content.Headers.ContentType.MediaType = "multipart/form-data";
            foreach (var element in payloads)
            {
                var streamContent = new StreamContent(element.Value);
                content.Add(streamContent, element.Key, element.Key);
            }

            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Permet d'envoyer un byte[]. Coté API l'input est le plus simple que l'on puisse trouver.
        /// Le nom du fichier est n'est pas obligatoire.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="fileName"></param>
        /// <param name="payload"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<ResponseMessage<T>> PostApplicationBinaryAsync<T>(string endpoint,
            string fileName, byte[] payload)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            // The bytes go out as the raw body, with no multipart wrapping or encoding.
            using var content = new ByteArrayContent(payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/binary");
            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await ProcessResponse<T>(response, null).ConfigureAwait(false);
        }


        /// <summary>
        /// Permet d'envoyer un byte[]. Coté API l'input est le plus simple que l'on puisse trouver.
        /// Le nom du fichier est n'est pas obligatoire.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="fileName"></param>
        /// <param name="payload"></param>
        public async Task<ResponseMessage> PostApplicationBinaryAsync(string endpoint,
            string fileName, byte[] payload)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using var content = new ByteArrayContent(payload);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/binary");
            using var response = await _http.PostAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// Follows the same flow as PostJsonAsync&lt;T&gt; but with PUT; the body is built inline,
        /// again only after the endpoint has been validated.
        /// </summary>
        public async Task<ResponseMessage<T>> PutJsonAsync<T>(string endpoint, object payload,
            JsonSerializerOptions options = null)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            var json = JsonSerializer.Serialize(payload, options);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.PutAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await ProcessResponse<T>(response, options).ConfigureAwait(false);
        }

        public async Task<ResponseMessage> PutJsonAsync(string endpoint, object payload,
            JsonSerializerOptions options = null)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            var json = JsonSerializer.Serialize(payload, options);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http.PutAsync(GetEndpointUri(endpoint), content).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// A DELETE with no body; only the status and error text are kept.
        /// </summary>
        public async Task<ResponseMessage> DeleteAsync(string endpoint)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            using var response = await _http.DeleteAsync(GetEndpointUri(endpoint)).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// HttpClient.DeleteAsync takes no content, so a DELETE that carries a body needs an
        /// explicit HttpRequestMessage sent through SendAsync.
        /// </summary>
        public async Task<ResponseMessage> DeleteAsync(string endpoint, object payload,
            JsonSerializerOptions options = null)
        {
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            var json = JsonSerializer.Serialize(payload, options);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage
            {
                Method = HttpMethod.Delete, RequestUri = GetEndpointUri(endpoint), Content = content
            };
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            return await GetResponseMessage(response).ConfigureAwait(false);
        }

        /// <summary>
        /// DELETE avec payload et retour utile !
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="payload"></param>
        /// <param name="options"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<ResponseMessage<T>> DeleteAsync<T>(string endpoint, object payload,
            JsonSerializerOptions options = null)
        {
            // Sends the same request as the untyped overload, then reads the response body into T
            // with the same options.
            if (!ValidEndpoint(endpoint)) ThrowUriException(endpoint);
            var json = JsonSerializer.Serialize(payload, options);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage
            {
                Method = HttpMethod.Delete, RequestUri = GetEndpointUri(endpoint), Content = content
            };
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            return await ProcessResponse<T>(response, options).ConfigureAwait(false);
        }

        private static void ThrowUriException(string endpoint)
        {
            // Always throws UriFormatException, with the rejected endpoint text in its message.
            throw new UriFormatException($"Url invalide : {endpoint}");
        }

        /// <summary>
        /// Passes only if the endpoint, combined with any base address, forms an absolute http or
        /// https URL. Other schemes such as ftp, and strings that do not parse, return false, which
        /// callers turn into UriFormatException. A null endpoint throws ArgumentNullException
        /// instead.
        /// </summary>
        private bool ValidEndpoint(string endpoint)
        {
            if (endpoint == null) throw new ArgumentNullException(nameof(endpoint));
            // With a base address the check joins plain text: a base ending in /api/ plus the
            // endpoint /users/ is tested as .../api/users. Without a base address, the endpoint
            // itself must be absolute.
            var uri = _http.BaseAddress == null ? endpoint : $"{_http.BaseAddress}{endpoint.Trim('/')}";
            return Uri.TryCreate(uri, UriKind.Absolute, out var uriResult) &&
                   (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Builds the Uri that HttpClient actually receives and assumes ValidEndpoint has already
        /// passed. With a base address it returns a relative Uri, which HttpClient resolves against
        /// BaseAddress.
        /// </summary>
        private Uri GetEndpointUri(string endpoint)
        {
            var uriKind = _http.BaseAddress == null ? UriKind.Absolute : UriKind.Relative;
            // Trimming the leading slash keeps the base path: a relative "/users" would resolve
            // from the host root and drop any path in BaseAddress. Trailing slashes are trimmed as
            // well.
            return new Uri(endpoint.Trim('/'), uriKind);
        }


        /// <summary>
        /// Builds ResponseMessage&lt;TOut&gt; from the response; the caller still owns and disposes
        /// the response.
        /// </summary>
        private static async Task<ResponseMessage<TOut>> ProcessResponse<TOut>(
            HttpResponseMessage response,
            JsonSerializerOptions options = null)
        {
            var result = new ResponseMessage<TOut>
            {
                StatusCode = response.StatusCode
            };
            // On failure, Content stays default and the raw body text, possibly empty, becomes
            // ErrorMessage; a 4xx or 5xx status raises no exception here.
            if (!response.IsSuccessStatusCode)
            {
                result.Content = default;
                result.ErrorMessage = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return result;
            }

            // A 204 has no body to parse, so Content stays default. Any other success status with
            // an empty body makes DeserializeAsync throw JsonException.
            if (result.StatusCode == System.Net.HttpStatusCode.NoContent) return result;
            // Null options means the System.Text.Json defaults, where property names are matched
            // case-sensitively.
            if (options != null)
            {
                result.Content = await JsonSerializer.DeserializeAsync<TOut>(
                        await response.Content.ReadAsStreamAsync().ConfigureAwait(false), options)
                    .ConfigureAwait(false);
            }
            else
            {
                result.Content = await JsonSerializer.DeserializeAsync<TOut>(
                        await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    .ConfigureAwait(false);
            }

            return result;
        }


        /// <summary>
        /// Works like ProcessResponse without the typed content: a successful body is never read,
        /// and ErrorMessage stays null on success.
        /// </summary>
        private async Task<ResponseMessage> GetResponseMessage(HttpResponseMessage response)
        {
            var result = new ResponseMessage {StatusCode = response.StatusCode};
            if (!response.IsSuccessStatusCode)
            {
                result.ErrorMessage = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Follows the standard dispose pattern: disposedValue turns repeated calls into no-ops,
        /// and only the explicit path, with disposing true, releases the client.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposes the client passed to the constructor, so any other code holding
                    // that same instance can no longer use it.
                    _http.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Ne changez pas ce code. Placez le code de nettoyage dans la méthode 'Dispose(bool disposing)'
            Dispose(disposing: true);
            // The class declares no finalizer, so this call matters only for a derived class that
            // adds one.
            GC.SuppressFinalize(this);
        }
    }
}
