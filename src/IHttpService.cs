using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Privivan.Common
{
    /// <summary>
    /// Fluent setters return the same instance and change shared state. Request methods throw
    /// UriFormatException for a bad endpoint and ArgumentNullException for a null endpoint or
    /// payload, but report HTTP errors through the response, not exceptions.
    /// </summary>
    public interface IHttpService
    {
        IHttpService SetHeaders(Dictionary<string, string> headers);
        IHttpService SetHeaders(string key, string value);
        IHttpService AddHeaders(Dictionary<string, string> headers);
        IHttpService AddHeader(string key, string value);
        IHttpService BaseAddress(string uri);
        IHttpService SetBasicAuth(string user, string password);
        /// <summary>
        /// Options only affect reading the response body.
        /// </summary>
        Task<ResponseMessage<T>> GetAsync<T>(string endpoint, JsonSerializerOptions options = null);
        Task<ResponseMessage<T>> PostJsonAsync<T>(string endpoint, object payload, JsonSerializerOptions options = null);
        /// <summary>
        /// The token cancels only the send, not reading the response body.
        /// </summary>
        Task<ResponseMessage<T>> PostJsonAsync<T>(string endpoint, object payload, CancellationToken cancellationToken, JsonSerializerOptions options = null);
        Task<ResponseMessage> PostJsonAsync(string endpoint, object payload, JsonSerializerOptions options = null);
        Task<ResponseMessage> PostJsonAsync(string endpoint, object payload, CancellationToken cancellationToken, JsonSerializerOptions options = null);
        /// <summary>
        /// Poster un fichier en multipart
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="payload"></param>
        /// <param name="fileName"></param>
        /// <param name="name"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        Task<ResponseMessage<T>> PostFormDataAsync<T>(string endpoint, Stream payload, string fileName = null, string name = null);
        /// <summary>
        /// Poster un fichier en multipart
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="payload"></param>
        /// <param name="fileName"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        Task<ResponseMessage> PostFormDataAsync(string endpoint, Stream payload, string fileName = null, string name = null);
        /// <summary>
        /// Poster plusieurs fichiers à la fois en multipart
        /// </summary>
        /// <param name="endpoint">en dev <code>"https://localhost:9801/files/add"</code> sur papà le server api <code>[FromForm]</code> va récupérer les fichiers dans une file collection.</param>
        /// <param name="payloads">sous la forme d'une collection k/v. Key de type string, Value de type Stream</param>
        /// <typeparam name="T">Le type de retour du Content dans ResponseMessage</typeparam>
        /// <returns></returns>
        Task<ResponseMessage<T>> PostFormDataAsync<T>(string endpoint, Dictionary<string, Stream> payloads);
        /// <summary>
        /// Poster plusieurs fichiers à la fois en multipart
        /// </summary>
        /// <param name="endpoint">en dev <code>"https://localhost:9801/files/add"</code> sur papà le server api <code>[FromForm]</code> va récupérer les fichiers dans une file collection.</param>
        /// <param name="payloads">sous la forme d'une collection k/v. Key de type string, Value de type Stream</param>
        /// <returns></returns>
        Task<ResponseMessage> PostFormDataAsync(string endpoint, Dictionary<string, Stream> payloads);
        /// <summary>
        /// Permet d'envoyer un byte[]. Coté API l'input est le plus simple que l'on puisse trouver.
        /// Le nom du fichier est n'est pas obligatoire.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="fileName"></param>
        /// <param name="payload"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        Task<ResponseMessage<T>> PostApplicationBinaryAsync<T>(string endpoint, string fileName, byte[] payload);
        

        /// <summary>
        /// Sends raw bytes as application/binary; the file name is accepted but not transmitted,
        /// and a null array throws ArgumentNullException.
        /// </summary>
        Task<ResponseMessage> PostApplicationBinaryAsync(string endpoint, string fileName, byte[] payload);

        /// <summary>
        /// Options affect serializing the payload and reading the response body.
        /// </summary>
        Task<ResponseMessage<T>> PutJsonAsync<T>(string endpoint, object payload, JsonSerializerOptions options = null);
        
        Task<ResponseMessage> PutJsonAsync(string endpoint, object payload, JsonSerializerOptions options = null);
        /// <summary>
        /// Without a body; the result holds the status and, on failure, the error text.
        /// </summary>
        Task<ResponseMessage> DeleteAsync(string endpoint);
        Task<ResponseMessage> DeleteAsync(string endpoint, object payload, JsonSerializerOptions options = null);
        /// <summary>
        /// Sends a JSON body with DELETE and reads the response as T with the same options; a 204
        /// leaves Content at its default value.
        /// </summary>
        Task<ResponseMessage<T>> DeleteAsync<T>(string endpoint, object payload, JsonSerializerOptions options = null);
    }
}
