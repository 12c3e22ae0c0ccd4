/*
 * Holds a response's status and error text, with the typed variant adding deserialized Content;
 * IsSuccess means status 200–299.
 */
using System.Net;

namespace Privivan.Common
{
    public class ResponseMessage
    {
        public bool IsSuccess => (int) StatusCode >= 200 && (int) StatusCode <= 299;
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ResponseMessage<T> : ResponseMessage
    {
        public T Content { get; set; }
    }
}
